/*
 * Builds the banner printed before tool output from attributes of the assembly that contains this
 * class. Each getter returns an empty string when its attribute is absent, so the banner still
 * renders with blank parts.
 */
using System.Reflection;
using System.Text;

namespace CommandLineParser
{
    class Header
    {
        static string getVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        /// <summary>
        /// Uses the first AssemblyTitleAttribute on the executing assembly; the false argument
        /// skips inherited attributes.
        /// </summary>
        static string getTitle()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyTitleAttribute)attributes[0]).Title;

        }
        static string getProduct()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyProductAttribute)attributes[0]).Product;
        }
        static string getCopyrights()
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if (attributes.Length == 0)
            {
                return "";
            }
            return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
        }
        public static string GetHeader()
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            // ReSharper disable once UseStringInterpolation
            sb.AppendLine(getProduct() + " v" + getVersion() + " - " + getTitle());
            sb.AppendLine(getCopyrights());
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
