/*
 * Holds two parsing flags, both defaulting to false; Parser's own constructor defaults
 * DoubleHyphen to true.
 */
namespace CommandLineParser
{
    class ParserOptions
    {
        public ParserOptions()
        {
            DoubleHyphen = false;
            CaseSensitive = false;
        }
        public bool DoubleHyphen { get; set; }
        public bool CaseSensitive { get; set; }
    }
}
