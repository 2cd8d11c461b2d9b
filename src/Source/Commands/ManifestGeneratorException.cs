/*
 * Failure with a message; Main prints it after an ERROR prefix and returns 1.
 */
using System;

namespace SecureBootManifestTool.Commands
{
    [Serializable]
    public class ManifestGeneratorException : Exception
    {
        public ManifestGeneratorException(string message) : base(message)
        {

        }
    }
}
