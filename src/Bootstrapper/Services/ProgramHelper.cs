using System.Reflection;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class ProgramHelper
    {
        /// <summary>
        /// The running bootstrapper exe: the entry assembly's file, since under Mono the process's
        /// main module is mono itself.
        /// </summary>
        internal static string FullExecutablePath => Assembly.GetEntryAssembly().Location;
    }
}
