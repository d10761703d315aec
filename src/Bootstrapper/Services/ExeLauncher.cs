using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class ExeLauncher
    {
        /// <summary>
        /// The exit code, or -1 when the process has not ended within the timeout.
        /// </summary>
        internal static Task<int> StartAndWaitAsync(ProcessStartInfo startInfo, int timeoutMilliseconds = Timeout.Infinite)
        {
            return Task.Run(() =>
            {
                using (var process = Process.Start(startInfo))
                {
                    return process.WaitForExit(timeoutMilliseconds) ? process.ExitCode : -1;
                }
            });
        }
    }
}
