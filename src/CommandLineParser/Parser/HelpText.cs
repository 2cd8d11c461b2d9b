/*
 * Formats console help for the reflection-based parser: a usage line and parameter table for one
 * command, or a table of all commands. IsHelp decides which tokens count as help requests. Both
 * layouts share one two-column formatter that aligns descriptions after the widest left entry.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CommandLineParser.Parser
{
    class HelpText
    {
        static readonly string[] helpStr = { "help", "?", "-?", "--?", "/?" };
        /// <summary>
        /// Builds a usage line from the switches, then a parameter table of long descriptions. A
        /// mandatory string switch file with short description &lt;path&gt; renders as "--file
        /// &lt;path&gt; ". An optional bool switch v renders as "[--v] ". Only string switches show
        /// the short description, based on the Type that Parser records.
        /// </summary>
        public static string GetHelpText(CommandSwitch command, IEnumerable<Switch> switches)
        {
            var helpText = new StringBuilder();
            helpText.Append("Usage: " + AssemblyInfo.getExe() + " " + command.Name + " ");
            foreach (var sw in switches)
            {
                string sTmp = "--" + sw.Name;
                if (sw.Type == typeof(string))
                {
                    sTmp = sTmp + " " + sw.ShortDescription;
                }
                if (!sw.Mandatory)
                {
                    sTmp = "[" + sTmp + "]";
                }
                sTmp += " ";
                helpText.Append(sTmp);
            }
            helpText.AppendLine("\n\nParameters:");
            {
                var left = new List<string>();
                var right = new List<string>();
                foreach (var sw in switches)
                {
                    left.Add("\t" + sw.Name);
                    right.Add(sw.LongDescription);
                }
                helpText.Append(getTwoColumnsTable(left, right));
            }
            return helpText.ToString();
        }

        public static string GetHelpText(IEnumerable<CommandSwitch> commands)
        {
            var helpText = new StringBuilder();
            helpText.AppendLine("The following commands are available:");
            var left = new List<string>();
            var right = new List<string>();
            foreach (var cm in commands)
            {
                left.Add(cm.Name);
                right.Add(cm.Description);
            }
            helpText.Append(getTwoColumnsTable(left, right));
            helpText.Append("\nTo view help for a command, type the command, followed by a space, and then type ?");
            
            return helpText.ToString();
        }

        /// <summary>
        /// Comparison is ordinal and case-insensitive, so "HELP" and "/?" both count as help.
        /// </summary>
        public static bool IsHelp(string s)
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
        /// Pads the left column to the widest entry plus two spaces, so the dashes line up. For
        /// example, entries of length 3 and 4 get three and two spaces before "- ". Lists of
        /// unequal length throw.
        /// </summary>
        static string getTwoColumnsTable(List<string> left, List<string> right)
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
    }
}
