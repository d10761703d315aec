/*
 * Checks, inside the test process, the rules the job tests depend on: version comparison,
 * installer arguments, detection of installed runtimes from the registry and from a dotnet on
 * PATH, installer exit codes, the Add/Remove Programs entry and the downloader. The class joins
 * the Machine collection, so the package server is up and its tests never run alongside the job
 * tests. Tests that change the registry or PATH undo the change in finally blocks.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DaltaDor.Bootstrapper.Extensions;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.Bootstrapper.Services;
using DaltaDor.Bootstrapper.ViewModels;
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using Microsoft.Win32;
using Xunit;

namespace DaltaDor.Tests
{
    /// <summary>
    /// The rules the jobs rest on, in-process.
    /// </summary>
    [Collection(nameof(Machine))]
    public class RuleTests
    {
        [Fact]
        public void SamVerComparesPartByPartWithALabelBelow()
        {
            // A trailing .00 part changes nothing here: 14.38.33130.00 is at least 14.38.33130.
            Assert.True(new SamVer("14.38.33130.00") >= new SamVer("14.38.33130"));
            // Parts compare as numbers, so a second part of 10 beats 9 whatever follows it.
            Assert.True(new SamVer("2.10") >= new SamVer("2.9.9.9"));
            Assert.False(new SamVer("2.9.9.9") >= new SamVer("2.10"));
            // A label makes a version lower than the same version without one, but 2.1.1-preview
            // still passes 2.1.0 on its numbers.
            Assert.False(new SamVer("2.1.0-preview") >= new SamVer("2.1.0"));
            Assert.True(new SamVer("2.1.1-preview") >= new SamVer("2.1.0"));
            // ToString drops the label unless it is passed true.
            Assert.Equal("2.1.0", new SamVer("2.1.0-preview").ToString());
            Assert.Equal("2.1.0-preview", new SamVer("2.1.0-preview").ToString(true));
            // A single part is not a version and throws FormatException.
            Assert.Throws<FormatException>(() => new SamVer("2"));
        }

        [Fact]
        public void InstallerArgumentsCarryCompanyAndGroupsOnlyWhereTheyBelong()
        {
            var companyId = Guid.NewGuid();
            var options = new BsOptions { CompanyId = companyId, GroupsIds = "a\"b" };

            // Only ag gets GID, wrapped in quotes with its inner quote doubled. qs gets only CID,
            // and vcr gets neither.
            Assert.Equal($"/norestart /quiet CID={companyId} GID=\"a\"\"b\"", options.ToArgs("ag"));
            Assert.Equal($"/norestart /quiet CID={companyId}", options.ToArgs("qs"));
            Assert.Equal("/norestart /quiet", options.ToArgs("vcr"));
            // Guid.Empty counts as no company, so not even ag gets a CID.
            Assert.Equal("/norestart /quiet", new BsOptions { CompanyId = Guid.Empty }.ToArgs("ag"));
        }

        [Fact]
        public void VcrCountsFromTheRegistryOnlyWhenInstalledIsDwordOne()
        {
            const string runtimes = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(runtimes))
                {
                    key.SetValue("Version", "v14.40.33810.00");
                    // An int is stored as a DWORD. The leading v of the version string is dropped
                    // in the result.
                    key.SetValue("Installed", 1);
                    Assert.Equal("14.40.33810.00", AlreadyInstalled.InstalledVersion("vcr", Architecture.x86, null, true));
                    key.SetValue("Installed", "1");
                    // The same value stored as the string "1" is not a DWORD, so no version is
                    // reported.
                    Assert.Null(AlreadyInstalled.InstalledVersion("vcr", Architecture.x86, null, true));
                }
            }
            finally
            {
                // Runs even after a failed assertion, so no key is left behind for later tests.
                Registry.LocalMachine.DeleteSubKeyTree(runtimes);
            }
        }

        [Fact]
        public void DotnetRuntimesGiveTheHighestVersionWithoutPreviews()
        {
            var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"daltador-{Guid.NewGuid():N}")).FullName;
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                Machine.WriteDotnet(bin, "Microsoft.NETCore.App 6.0.25", "Microsoft.AspNetCore.App 8.0.1", "Microsoft.NETCore.App 9.0.0-preview.1");
                Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");

                // The result is 8.0.1: the AspNetCore runtime counts, it beats 6.0.25, and the
                // 9.0.0 preview is skipped.
                Assert.Equal("8.0.1", AlreadyInstalled.InstalledVersion("net", Architecture.x64, null, true));
            }
            finally
            {
                // Restores the PATH read before the test, whether the assertion passed or not.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public async Task InstallerExitCodesTimeOutAndCancelDecideTheDeployment()
        {
            var deployer = new Deployer();
            // A task that never completes, for the timeout and cancel cases.
            var never = new TaskCompletionSource<int>().Task;

            await deployer.ExecuteWithTimeoutAsync(Task.FromResult(0), CancellationToken.None, TimeSpan.FromSeconds(5));
            // Exit codes 0 and -1 both complete without throwing, while 1603 throws
            // InvalidOperationException.
            await deployer.ExecuteWithTimeoutAsync(Task.FromResult(-1), CancellationToken.None, TimeSpan.FromSeconds(5));
            await Assert.ThrowsAsync<InvalidOperationException>(() => deployer.ExecuteWithTimeoutAsync(Task.FromResult(1603), CancellationToken.None, TimeSpan.FromSeconds(5)));
            await Assert.ThrowsAsync<TimeoutException>(() => deployer.ExecuteWithTimeoutAsync(never, CancellationToken.None, TimeSpan.FromMilliseconds(50)));
            // An already-cancelled token throws OperationCanceledException, even with the 5-second
            // limit.
            await Assert.ThrowsAsync<OperationCanceledException>(() => deployer.ExecuteWithTimeoutAsync(never, new CancellationToken(true), TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void AddRemoveProgramsEntryHoldsTheSizeInKibAndIsRemoved()
        {
            const string product = "DaltaDorTestProduct";
            var installDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"daltador-{Guid.NewGuid():N}")).FullName;
            // 10 × 1024 bytes is 10 KiB, which is why EstimatedSize must read "10".
            File.WriteAllBytes(Path.Combine(installDir, "itrwqs.dll"), new byte[10 * 1024]);
            try
            {
                InstallRegistry.RegisterInstalledApp(product, installDir, "/x/Bootstrapper.exe", "/x/daltador.ico", Registry.CurrentUser, "2.1.0");
                using (var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{product}"))
                {
                    Assert.Equal("10", key.GetValue("EstimatedSize").ToString());
                }

                InstallRegistry.UnregisterInstalledApp(product, Registry.CurrentUser);

                // After the entry is removed, reading its uninstall string gives null.
                Assert.Null(InstallRegistry.ReadUninstallString(product, Registry.CurrentUser));
            }
            finally
            {
                Directory.Delete(installDir, true);
            }
        }

        [Fact]
        public async Task DownloaderLocatesThenDownloadsReportingProgressTo100()
        {
            var file = Path.GetTempFileName();
            using var downloader = new Downloader(new Download { ProductCode = "vcr", Version = "14.0", AvoidInstaller = true });
            byte progress = 0;
            // The handler keeps the last percent reported, so the assertion below checks that
            // reporting ended at 100.
            downloader.DownloadProgress += percent => progress = percent;

            // Downloading before LocateAsync throws ArgumentNullException, so the locate call must
            // come first.
            await Assert.ThrowsAsync<ArgumentNullException>(() => downloader.DownloadAsync(file, CancellationToken.None));
            await downloader.LocateAsync(CancellationToken.None);
            await downloader.DownloadAsync(file, CancellationToken.None);

            // Once located, the download reports the zip format.
            Assert.Equal("zip", downloader.Download.Format);
            Assert.Equal(100, progress);
            Assert.True(new FileInfo(file).Length > 0);
            File.Delete(file);
        }
    }
}
