using Serilog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class Launcher
    {
        /// <summary>
        /// Short enough for the product to be started before AppLogic ends the program.
        /// </summary>
        private static readonly TimeSpan launchDelay = TimeSpan.FromMilliseconds(200);

        internal static ProcessStartInfo PrepareExeInstall(string installerFile, string args)
        {
            return new ProcessStartInfo(installerFile, args ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Opens the shortcut's target in its working directory with the arguments.
        /// </summary>
        internal static void LaunchShortcut(string shortcutPath, bool isElevated, string args)
        {
            var shortcut = (IWshRuntimeLibrary.IWshShortcut)new IWshRuntimeLibrary.WshShell().CreateShortcut(shortcutPath);
            Log.Information($"Opening '{shortcut.TargetPath}' with '{args}' (elevated: {isElevated})");
            var startInfo = new ProcessStartInfo(shortcut.TargetPath, args ?? string.Empty)
            {
                WorkingDirectory = shortcut.WorkingDirectory,
                UseShellExecute = false
            };
            Process.Start(startInfo)?.Dispose();
        }

        /// <summary>
        /// Opens it after a short pause, without holding the caller. Failures are logged.
        /// </summary>
        internal static void LaunchShortcutWithDelay(string shortcutPath, bool isElevated, string args)
        {
            Task.Run(async () =>
            {
                await Task.Delay(launchDelay);
                try
                {
                    LaunchShortcut(shortcutPath, isElevated, args);
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Opening shortcut '{shortcutPath}'");
                }
            });
        }
    }
}
