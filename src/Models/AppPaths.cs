using System;
using System.IO;

namespace DaltaDor
{
    /// <summary>
    /// Folders the bootstrapper installs to and looks in. In the DaltaDor namespace, where every
    /// DaltaDor file sees it.
    /// </summary>
    public static class AppPaths
    {
        private static readonly string startMenuPrograms = Path.Combine("Microsoft", "Windows", "Start Menu", "Programs");

        /// <summary>
        /// QuickSupport's per-user install folder, where app-local runtimes are deployed too.
        /// </summary>
        public static string UserQsProgramDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaDor", "QuickSupport");

        public static string UserStartMenuShortcutsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), startMenuPrograms);

        public static string MachineStartMenuShortcutsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), startMenuPrograms);
    }
}
