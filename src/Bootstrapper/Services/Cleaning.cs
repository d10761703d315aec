using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;

namespace DaltaDor.Bootstrapper.Services
{
    /// <summary>
    /// Removes what a per-user install left: running product, shortcuts, files, per-user .NET and
    /// the HKCU Add/Remove Programs entry. What cannot be removed is logged.
    /// </summary>
    internal static class Cleaning
    {
        private static readonly string[] userShortcutDirs = [Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppPaths.UserStartMenuShortcutsDir];

        /// <summary>
        /// Ends the running copies of the product started from exeFullPath.
        /// </summary>
        internal static void KillAll(string exeFullPath, string exeFilename)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFilename)))
            {
                try
                {
                    if (string.Equals(process.MainModule.FileName, exeFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Information($"Ending '{exeFullPath}' ({process.Id})");
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, $"Ending '{exeFullPath}'");
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Ends the product, deletes its shortcuts and everything inside the folder but the
        /// running bootstrapper.
        /// </summary>
        internal static void RemoveUserInstallExceptFolder(string userInstallDir, string exeFilename, string shortcutFilename)
        {
            KillAll(Path.Combine(userInstallDir, exeFilename), exeFilename);
            foreach (var shortcutDir in userShortcutDirs)
            {
                Shortcuts.Delete(Path.Combine(shortcutDir, shortcutFilename));
            }

            if (!Directory.Exists(userInstallDir))
            {
                return;
            }

            foreach (var entry in new DirectoryInfo(userInstallDir).GetFileSystemInfos())
            {
                if (string.Equals(entry.FullName, ProgramHelper.FullExecutablePath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    if (entry is DirectoryInfo directory)
                    {
                        directory.Delete(true);
                    }
                    else
                    {
                        entry.Delete();
                    }
                }
                catch (Exception e)
                {
                    Log.Warning(e, $"Deleting '{entry.FullName}'");
                }
            }
        }

        internal static void RemoveUserInstallFolder(string userInstallDir)
        {
            try
            {
                if (Directory.Exists(userInstallDir))
                {
                    Directory.Delete(userInstallDir, true);
                }
            }
            catch (Exception e)
            {
                Log.Warning(e, $"Deleting '{userInstallDir}'");
            }
        }

        /// <summary>
        /// Deletes the .NET at DOTNET_ROOT only when it lies inside the user's profile, then clears
        /// that variable for the user.
        /// </summary>
        internal static void RemoveUserDotnet()
        {
            var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (string.IsNullOrWhiteSpace(dotnetRoot) || !IsInside(Path.GetDirectoryName(dotnetRoot.TrimEnd(Path.DirectorySeparatorChar)), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))
            {
                Log.Information($"No per-user .NET to remove (DOTNET_ROOT '{dotnetRoot}')");
                return;
            }

            RemoveUserInstallFolder(dotnetRoot);
            Environment.SetEnvironmentVariable("DOTNET_ROOT", null, EnvironmentVariableTarget.User);
        }

        internal static void RemoveUserRegistryEntries(string productName)
        {
            InstallRegistry.UnregisterInstalledApp(productName, Registry.CurrentUser);
        }

        /// <summary>
        /// Deletes the user's desktop and start-menu shortcuts of that name whose working directory
        /// is inside the per-user install folder.
        /// </summary>
        internal static void RemoveUserShortcutsPointingToInstallDir(string shortcutFilename, string userInstallDir)
        {
            foreach (var shortcutDir in userShortcutDirs)
            {
                var shortcutPath = Path.Combine(shortcutDir, shortcutFilename);
                if (File.Exists(shortcutPath) && IsInside(Shortcuts.ResolveExeInstallDir(shortcutPath), userInstallDir))
                {
                    Log.Information($"Deleting per-user shortcut '{shortcutPath}'");
                    Shortcuts.Delete(shortcutPath);
                }
            }
        }

        /// <summary>
        /// True when path is the folder or lies under it.
        /// </summary>
        private static bool IsInside(string path, string folder)
        {
            var separator = Path.DirectorySeparatorChar;
            return !string.IsNullOrWhiteSpace(path)
                && (Path.GetFullPath(path).TrimEnd(separator) + separator).StartsWith(Path.GetFullPath(folder).TrimEnd(separator) + separator, StringComparison.OrdinalIgnoreCase);
        }
    }
}
