using DaltaDor.Bootstrapper.ViewModels;
using Microsoft.Win32;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class Uninstaller
    {
        /// <summary>
        /// After a machine-wide install, runs quietly the uninstall command registered under HKCU
        /// for the per-user QuickSupport that deployed it. Never throws: failures and time-outs are
        /// logged.
        /// </summary>
        internal static async Task TryUninstallDeployingToolsAsync(TimeSpan timeout, CancellationToken token)
        {
            try
            {
                var command = InstallRegistry.ReadUninstallString(QsConstants.ProductName, Registry.CurrentUser);
                if (string.IsNullOrWhiteSpace(command))
                {
                    Log.Information("No per-user QuickSupport to uninstall");
                    return;
                }

                // The command is "<exe>" followed by its arguments.
                var closingQuote = command.IndexOf('"', 1);
                var startInfo = Launcher.PrepareExeInstall(command.Substring(1, closingQuote - 1), $"{command.Substring(closingQuote + 1).Trim()} --quiet");
                Log.Information($"Uninstalling the per-user QuickSupport: {command}");
                await new Deployer().ExecuteWithTimeoutAsync(ExeLauncher.StartAndWaitAsync(startInfo), token, timeout);
            }
            catch (Exception e)
            {
                Log.Error(e, "Uninstalling the per-user QuickSupport");
            }
        }
    }
}
