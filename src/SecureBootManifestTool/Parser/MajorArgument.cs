/*
 * Implements a second, subclass-based command-line parser. CLParser holds a read-only set of
 * commands (MajorArguemnt) and matches the first token against them case-insensitively. The
 * matched command reads its argument list (MinorArgument): mandatory values come positionally, and
 * optional ones come as "-name value" or a bare "-name". Parsed results are stored on the argument
 * objects in Value and Present. Help text and every usage error are delivered by throwing
 * CLException, whose message is meant to be shown to the user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;


namespace SecureBootManifestTool.Parser
{
    [Serializable]
    public class CLException : Exception
    {
        public CLException(string message)
            : base(message)
        { }
    }

    public abstract class MinorArgument
    {
        /// <summary>
        /// Value is filled by MajorArguemnt.Parse, positionally for mandatory arguments and from
        /// the token after "-Text" for optional ones. Present marks that an optional switch
        /// appeared.
        /// </summary>
        public string Value  { get; internal set; }
        public bool Present  { get; internal set; }

        public abstract string Text     { get; }
        public abstract bool IsMandatory { get; }
        public abstract string ShortDesc { get; }
        public abstract string LongDesc { get; }
        /// <summary>
        /// Parameterless switches consume no value token; parsing only sets Present.
        /// </summary>
        public virtual bool Parameterless
        {
            get { return false; }
        }
    }

    abstract public class MajorArguemnt : IEnumerable<MinorArgument>
    {
        public abstract string Text { get; }
        public abstract string Description { get; }
        protected IList<MinorArgument> _args = new List<MinorArgument>();
        /// <summary>
        /// Count of mandatory arguments added, used for the token-count check in Parse.
        /// </summary>
        protected int _numMandatory;

        /// <summary>
        /// Arguments keep their add order. Mandatory ones must be added before any optional one.
        /// Parse fills mandatory values positionally and stops at the first optional entry, while
        /// optional matching skips mandatory entries.
        /// </summary>
        protected void AddArgument(MinorArgument arg)
        {
            _args.Add(arg);
            if (arg.IsMandatory)
            {
                _numMandatory++;
            }
        }

        /// <summary>
        /// Parses args starting at index, the first token after the command name. Take mandatory
        /// arguments in and out plus optional key: ["sign","a","b","-key","k"] at index 1 sets in=a
        /// and out=b, then consumes "-key k" and stops at 5. A missing token or a help token throws
        /// CLException carrying the usage text.
        /// </summary>
        public void Parse(string[] args, int index)
        {
            if (args.Length == index)
            {
                throw new CLException(getMinorArgHelp());
            }
            if (args.Length > index && CLParser.isHelp(args[index]))
            {
                throw new CLException(getMinorArgHelp());
            }
            if (args.Length - index < _numMandatory)
            {
                throw new CLException("not enough arguments for command " + Text + "\nSee " + CLParser.getExe() + " " + Text +
                                      " help for help");
            }
            foreach (var arg in _args)
            {
                if (!arg.IsMandatory)
                {
                    break;
                }
                arg.Value = args[index];
                index++;
            }
            while (args.Length > index)
            {
                index = parseNextOptionalArgument(args, index);
            }

        }

        /// <summary>
        /// Matches args[index] case-insensitively against "-" plus each optional argument's Text.
        /// It returns the index after the consumed tokens: one more for a parameterless switch, two
        /// more otherwise. A non-empty Value counts as an earlier use of the switch. An unmatched
        /// token, or a switch with no following value, throws.
        /// </summary>
        private int parseNextOptionalArgument(string[] args, int index)
        {
            bool valid_swtich = false;
            foreach (var arg in _args)
            {
                if (arg.IsMandatory)
                {
                    continue;
                }
                if (args[index].Equals("-" + arg.Text, StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                    if (!String.IsNullOrEmpty(arg.Value))
                    {
                        throw new CLException("Switch " + arg.Text + " was used twice");
                    }
                    valid_swtich = true;
                    arg.Present = true;
                    if (arg.Parameterless)
                    {
                        break;
                    }
                    if (args.Length <= index)
                    {
                        throw new CLException("Switch " + arg.Text + " found, but no value was given");
                    }
                    arg.Value = args[index];
                    index++;
                    break;
                }
            }
            if (!valid_swtich)
            {
                throw new CLException("Switch not recognized " + args[index]);
            }
            return index;
        }

        /// <summary>
        /// The usage line lists mandatory arguments bare and optional ones as [-name short]. A
        /// parameter table of every argument's long description follows.
        /// </summary>
        private string getMinorArgHelp()
        {
            var text = new StringBuilder();
            text.Append("Usage: " + CLParser.getExe() + " " + Text + " ");
            foreach (var arg in _args)
            {
                if (arg.IsMandatory)
                {
                    text.Append(arg.Text + " ");
                }
                else
                {
                    text.Append("[-" + arg.Text + " " + arg.ShortDesc + "] ");
                }
            }
            text.AppendLine("\n\nParameters:");
            {
                var left = new List<string>();
                var right = new List<string>();
                foreach (var arg in _args)
                {
                    left.Add("\t" + arg.Text);
                    right.Add(arg.LongDesc);
                }
                text.Append(CLParser.getTwoColumnsTable(left, right));
            }
            return text.ToString();
        }
        #region IEnumerable<MinorArgument> Members

        public IEnumerator<MinorArgument> GetEnumerator()
        {
            return _args.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// Read-only to callers because Add, Clear and Remove throw; derived classes must fill the
    /// protected _args list themselves.
    /// </summary>
    public class MajorArgumentCollection : ICollection<MajorArguemnt>
    {
        protected IList<MajorArguemnt> _args = new List<MajorArguemnt>();
        public int Count
        {
            get { return _args.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public void Add(MajorArguemnt item)
        {
            throw new NotSupportedException("The collection is read only");
        }

        public void Clear()
        {
            throw new NotSupportedException("The collection is read only");
        }

        public bool Contains(MajorArguemnt item)
        {
            return _args.Contains(item);
        }

        public void CopyTo(MajorArguemnt[] array, int arrayIndex)
        {
            _args.CopyTo(array, arrayIndex);
        }

        public bool Remove(MajorArguemnt item)
        {
            throw new NotSupportedException("The collection is read only");
        }

        #region IEnumerable<MajorArgument> Members

        public IEnumerator<MajorArguemnt> GetEnumerator()
        {
            return _args.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }


    /// <summary>
    /// Dispatches on the first token to one of the configured commands and lets that command parse
    /// the remaining tokens.
    /// </summary>
    class CLParser
    {
        // ReSharper disable once InconsistentNaming
        private static readonly string[] helpStr = { "help", "?", "-?", "--?", "/?" };
        private MajorArgumentCollection _majArgs;
        internal static bool isHelp(string s)
        {
            foreach (var h in helpStr)
            {
                if (h.Equals(s, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the executable name for usage text: the last segment of the entry assembly's
        /// CodeBase, or the process name when there is no entry assembly.
        /// </summary>
        internal static string getExe()
        {
            if (Assembly.GetEntryAssembly() == null)
            {
                return Process.GetCurrentProcess().ProcessName;
            }
            // ReSharper disable once AssignNullToNotNullAttribute
            return Path.GetFileName(Assembly.GetEntryAssembly().GetName().CodeBase);
        }

        /// <summary>
        /// Rejects a null or empty command set, and any command whose Text equals a help token such
        /// as "?". Parse checks help tokens first, so such a command could never be selected.
        /// </summary>
        public CLParser(MajorArgumentCollection args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            if (args.Count == 0)
            {
                throw new ArgumentException("args count cannot be zero");
            }
            foreach (var mja in args)
            {
                if (isHelp(mja.Text))
                {
                    // ReSharper disable once ExceptionNotDocumented
                    throw new Exception("Major argument cannot have name \"help\"");
                }
            }
            _majArgs = args;

        }

        /// <summary>
        /// Pads the left column to the widest entry plus two spaces; entries of length 3 and 4 get
        /// three and two spaces before "- ". Lists of unequal length throw.
        /// </summary>
        internal static string getTwoColumnsTable(List<string> left, List<string> right)
        {
            if (left.Count != right.Count)
            {
                throw new Exception("Both columns must have the same length");
            }
            var text = new StringBuilder();
            int maxlength = 0;
            foreach (var s in left)
            {
                if (s.Length > maxlength)
                {
                    maxlength = s.Length;
                }
            }
            for (int i = 0; i < left.Count; i++)
            {
                text.Append(left[i] + "  ");
                for (int j = 0; maxlength > left[i].Length + j; j++)
                {
                    text.Append(" ");
                }
                text.AppendLine("- " + right[i]);
            }
            return text.ToString();
        }
        private string getMajorArgHelp()
        {
            var text = new StringBuilder();
            text.AppendLine("The following commands are available:");
            var left = new List<string>();
            var right = new List<string>();
            foreach (var arg in _majArgs)
            {
                left.Add(arg.Text);
                right.Add(arg.Description);
            }
            text.Append(getTwoColumnsTable(left, right));
            text.Append("\nTo view help for a command, type the command, followed by a space, and then type ?");

            return text.ToString();
        }
        // ReSharper disable once UnusedMethodReturnValue.Global
        public MajorArguemnt Parse(string[] args)
        {
            // No arguments, or a leading help token, throws CLException with the command list as
            // its message.
            if (args.Length == 0)
            {
                throw new CLException(getMajorArgHelp());
            }
            if (isHelp(args[0]))
            {
                throw new CLException(getMajorArgHelp());
            }
            MajorArguemnt majorArg = null;
            foreach (var mja in _majArgs)
            {
                // The matched command parses from index 1, and its CLException propagates
                // unchanged. The returned command's arguments hold the parsed values.
                if (args[0].Equals(mja.Text, StringComparison.OrdinalIgnoreCase))
                {
                    mja.Parse(args, 1);
                    majorArg = mja;
                    break;
                }
            }
            if (majorArg == null)
            {
                throw new CLException("Unknown command \"" + args[0] + "\"");
            }
            return majorArg;
        }
    }
}
