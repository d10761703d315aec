/*
 * Creates, finds, reads and deletes Windows .lnk shortcuts through the Windows Script Host COM
 * object. An installed product is located by its Start-menu shortcut: GetShortcutFullPath looks in
 * the machine-wide folder and then the user's, and GetInstalledDir takes that shortcut's working
 * directory as the install folder. This works because Create sets the working directory to the
 * target's folder. ReadShortcutTarget returns the target path, corrected for a 32-bit process on
 * 64-bit Windows.
 */
using Serilog;
using System;
using System.IO;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class Shortcuts
    {
        /// <summary>
        /// The working directory is the target's folder, and the icon must be daltador.ico in that
        /// same folder. GetInstalledDir relies on this working directory.
        /// </summary>
        internal static void Create(string targetPath, string shortcutDirectory, string shortcutFilename)
        {
            var fullPathShortcut = Path.Combine(shortcutDirectory, shortcutFilename);
            var shell = new IWshRuntimeLibrary.WshShell();
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(fullPathShortcut);
            var workingDir = Path.GetDirectoryName(targetPath);
            shortcut.TargetPath = targetPath;
            shortcut.WorkingDirectory = workingDir;
            shortcut.IconLocation = Path.Combine(workingDir, "daltador.ico");
            shortcut.Save();
        }

        /// <summary>
        /// shortcutFullPath can be a full path because Path.Combine keeps a rooted second argument,
        /// so combining the Start-menu folder with "C:\x\a.lnk" yields "C:\x\a.lnk". If no shortcut
        /// is found, GetInstalledDir returns null and Path.Combine throws ArgumentNullException.
        /// </summary>
        internal static string GetInstalledFile(string shortcutFullPath, string filename)
        {
            return Path.Combine(GetInstalledDir(shortcutFullPath), filename);
        }

        /// <summary>
        /// Returns the shortcut's working directory as the install folder, or null when neither
        /// Start-menu folder has the shortcut.
        /// </summary>
        internal static string GetInstalledDir(string shortcutFilename, bool searchMachineWideFirst = true)
        {
            var shortcutFullPath = GetShortcutFullPath(shortcutFilename, searchMachineWideFirst);
            if (File.Exists(shortcutFullPath))
            {
                return ResolveExeInstallDir(shortcutFullPath);
            }

            return null;
        }

        /// <summary>
        /// When searchMachineWideFirst is false, the machine-wide folder is skipped entirely rather
        /// than searched second. Null means the file is in neither folder.
        /// </summary>
        internal static string GetShortcutFullPath(string shortcutFilename, bool searchMachineWideFirst = true)
        {

            var shortcutFullPath = Path.Combine(AppPaths.MachineStartMenuShortcutsDir, shortcutFilename);
            if (searchMachineWideFirst && File.Exists(shortcutFullPath))
            {
                return shortcutFullPath;
            }

            // search in user session
            shortcutFullPath = Path.Combine(AppPaths.UserStartMenuShortcutsDir, shortcutFilename);
            if (File.Exists(shortcutFullPath))
            {
                return shortcutFullPath;
            }

            return null;
        }

        /// <summary>
        /// Uses late-bound COM through the WScript.Shell ProgID and releases both COM objects in
        /// finally blocks even when reading fails. A missing shortcut throws FileNotFoundException
        /// before any COM object is created.
        /// </summary>
        public static string ReadShortcutTarget(string shortcutPath)
        {
            if (!File.Exists(shortcutPath))
                throw new FileNotFoundException("Shortcut not found", shortcutPath);

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                try
                {
                    string target = (string)shortcut.TargetPath;
                    return FixFileSystemRedirection(target);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(shortcut);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }

        private static string FixFileSystemRedirection(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            // Log diagnostic information
            Log.Information("Is64BitOperatingSystem = {x64os} | Is64BitProcess = {x64process}", Environment.Is64BitOperatingSystem, Environment.Is64BitProcess);

            // If the operating system is 64-bit but the process is 32-bit (WOW64), fix the path
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // ProgramW6432 names the 64-bit Program Files folder even inside a 32-bit process,
                // where ProgramFiles(x86) names the redirected one.
                string pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)")?.ToLower();
                string pf64 = Environment.GetEnvironmentVariable("ProgramW6432")?.ToLower();

                // If the path points to Program Files (x86), convert it to Program Files (x64)
                if (!string.IsNullOrEmpty(pf86) && !string.IsNullOrEmpty(pf64))
                {
                    // Matching is made case-insensitive by lowercasing, so a corrected path comes
                    // back lowercase, e.g. "C:\Program Files (x86)\DaltaDor\a.exe" becomes
                    // "c:\program files\daltador\a.exe". It is used only if that file exists.
                    // Otherwise the original is returned.
                    string correctedPath = path.ToLower().Replace(pf86, pf64);

                    if (File.Exists(correctedPath))
                    {
                        Log.Information("Corrected path from {Original} to {Corrected}", path, correctedPath);
                        return correctedPath;
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// The result is the shortcut's working directory, not its target folder; the two are equal
        /// for shortcuts made by Create.
        /// </summary>
        internal static string ResolveExeInstallDir(string shortcutPath)
        {
            var shell = new IWshRuntimeLibrary.WshShell();
            var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutPath);
            return link.WorkingDirectory;
        }

        /// <summary>
        /// Does nothing when the file is absent, so deleting twice is harmless.
        /// </summary>
        internal static void Delete(string shortcutFullPath)
        {
            if (File.Exists(shortcutFullPath))
            {
                File.Delete(shortcutFullPath);
            }
        }
    }
}
