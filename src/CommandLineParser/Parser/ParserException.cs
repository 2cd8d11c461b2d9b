/*
 * Exception the reflection-based parser throws for usage errors and help output.
 */
using System;

namespace CommandLineParser.Parser
{
    [Serializable]
    public class ParserException : Exception
    {
        public ParserException(string message) :base(message)
        {

        }
    }
}
