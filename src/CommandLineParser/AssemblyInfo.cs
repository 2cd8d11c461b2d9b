using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace CommandLineParser
{
    class AssemblyInfo
    {
        internal static string getExe()
        {
            if (Assembly.GetEntryAssembly() == null)
            {
                return Process.GetCurrentProcess().ProcessName;
            }
            return Path.GetFileName(Assembly.GetEntryAssembly().GetName().CodeBase);
        }
    }
}
