using DaltaDor.Bootstrapper.Models;
using System;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class MsiLauncher
    {
        /// <summary>
        /// msiexec's exit code, or -1 when it has not ended within the timeout.
        /// </summary>
        internal static Task<int> StartAndWaitAsync(string msiFile, BsOptions options, TimeSpan timeout)
        {
            var display = options.Quiet ? "/quiet" : "/passive";
            var startInfo = Launcher.PrepareExeInstall("msiexec.exe", $"/i \"{msiFile}\" /norestart {display}");
            return ExeLauncher.StartAndWaitAsync(startInfo, (int)timeout.TotalMilliseconds);
        }
    }
}
