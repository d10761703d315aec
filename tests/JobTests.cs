using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using CommandLine;
using DaltaDor.Bootstrapper.Models;
using DaltaDor.PInvoke.Helpers;
using Xunit;

namespace DaltaDor.Tests
{
    /// <summary>
    /// One test a job, each running the built Bootstrapper.exe under mono against the stand-ins.
    /// </summary>
    [Collection(nameof(Machine))]
    public class JobTests
    {
        /// <summary>
        /// Mono keeps registry keys as folders holding a values.xml file under HOME. The per-user
        /// Uninstall entry can therefore be read, and its removal checked, as a plain file inside
        /// the Home.
        /// </summary>
        private const string uninstallKey = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/quicksupport/values.xml";
        private const string shortcut = "DaltaDor QuickSupport.lnk";

        [Fact]
        public void PerUserInstallFromTheWindowOpensQuickSupport()
        {
            // With asUser, Run drops to the user nobody whenever the tests run as root, so the
            // bootstrapper sees an unelevated user.
            using var home = new Home();

            // The -a and -e switches are expected to reach the product unchanged when it is
            // opened, as the last assertion of this test checks.
            Assert.Equal(0, home.Run("-s -a 123456 -e", asUser: true));

            // Bootstrapper.exe has to be among the installed files, because the uninstall string
            // checked below points at this copy.
            foreach (var file in new[] { "itrwqs.exe", "itrwqs.dll", "daltador.ico", "ucrtbase.dll", "vcruntime140.dll", "Bootstrapper.exe" })
            {
                Assert.True(File.Exists(Path.Combine(home.InstallDir, file)), file);
            }
            // The shortcut files are read as text and searched for their target and working-folder
            // entries.
            Assert.Contains($"TargetPath={home.InstallDir}/itrwqs.exe", File.ReadAllText(home.At($"Desktop/{shortcut}")));
            Assert.Contains($"WorkingDirectory={home.InstallDir}", File.ReadAllText(home.At($".config/Microsoft/Windows/Start Menu/Programs/{shortcut}")));
            // Single throws if the UninstallString value is missing or appears twice, so this also
            // checks that there is exactly one.
            var uninstall = XDocument.Load(home.At(uninstallKey)).Root.Elements().Single(value => (string)value.Attribute("name") == "UninstallString").Value;
            var uninstaller = $"\"{home.InstallDir}/Bootstrapper.exe\"";
            Assert.StartsWith(uninstaller, uninstall);
            // Everything after the quoted exe path is split on spaces and parsed into BsArguments.
            // The test fails unless the result parses with IsAnUninstall set, so renaming a switch
            // in the uninstall string breaks it.
            Parser.Default.ParseArguments<BsArguments>(uninstall.Substring(uninstaller.Length).Split([' '], StringSplitOptions.RemoveEmptyEntries))
                .WithParsed(arguments => Assert.True(arguments.IsAnUninstall))
                .WithNotParsed(errors => Assert.Fail("The uninstall command does not parse"));
            Assert.Matches(@"powershell\.exe -ExecutionPolicy Bypass -File \S+\.ps1", home.StandInsLog);
            // The product is opened after a pause, by a process of its own.
            for (var wait = 0; wait < 50 && !home.StandInsLog.Contains("itrwqs.exe"); wait++)
            {
                Thread.Sleep(100);
            }
            // The poll above waits at most 50 × 100 ms, that is 5 seconds, for the product's line
            // before this assertion can fail.
            Assert.Contains("itrwqs.exe -a 123456 -e", home.StandInsLog);

            // A package that needs no runtime installs too.
            using var bare = new Home(port: Machine.Port + 1);
            // A second server on Machine.Port + 1 (5082) serves a catalog whose one product has an
            // empty Deps map. The bare Home's config points at that port.
            using var server = Machine.Serving(Machine.Port + 1, bare.At("server"),
                @"{ ""Products"": { ""qs"": { ""Name"": ""qs"", ""Version"": ""2.1.0"", ""Deps"": {} } }, ""Files"": { ""qs-2.1.0.zip"": [ ""itrwqs.exe"" ] } }");
            Assert.Equal(0, bare.Run("-q", asUser: true));
            Assert.True(File.Exists(Path.Combine(bare.InstallDir, "itrwqs.exe")));
        }

        [Fact]
        public void MachineWideInstallUsesInstallersAndUninstallsThePerUserQuickSupport()
        {
            using var home = new Home();
            Assert.Equal(0, home.Run("-q", asUser: true));
            // A lower .NET than the one needed is installed again.
            Machine.WriteDotnet(home.Bin, "Microsoft.NETCore.App 6.0.36");
            // The log's length before the second run marks where that run's lines begin, so the
            // checks on log below see only the machine-wide run.
            var perUserLog = home.BootstrapperLog.Length;

            Assert.Equal(0, home.Run("-q"));

            var log = home.BootstrapperLog.Substring(perUserLog);

            // Exactly two exe installers ran from temp file names with the quiet switches,
            // matching the two "Deploying format 'exe'" lines checked next.
            Assert.Equal(2, Regex.Matches(home.StandInsLog, @"^tmp\w+\.exe /norestart /quiet$", RegexOptions.Multiline).Count);
            Assert.Contains("[Visual Studio C Runtime] Deploying format 'exe'", log);
            Assert.Contains("[.Net Core runtime] Deploying format 'exe'", log);
            Assert.DoesNotContain("Downloading ucrt", log);
            Assert.Matches(@"msiexec\.exe /i \S+\.msi /norestart /quiet\n$", home.StandInsLog);
            // The per-user install, its desktop shortcut and its Uninstall key from the first run
            // are all gone.
            Assert.False(Directory.Exists(home.InstallDir));
            Assert.False(File.Exists(home.At($"Desktop/{shortcut}")));
            Assert.False(File.Exists(home.At(uninstallKey)));
        }

        [Fact]
        public void AgentInstallerReceivesCompanyAndGroups()
        {
            // The Home writes "ag" as the ProductCode in the copied config.
            using var home = new Home("ag");
            // A .NET above the one needed: it is not installed again.
            Machine.WriteDotnet(home.Bin, "Microsoft.NETCore.App 9.0.1");
            var companyId = Guid.NewGuid();

            // The single quotes keep the double quote inside the group value, and the bootstrapper
            // log below shows it received a"b.
            Assert.Equal(0, home.Run($"-q --cid {companyId} --gid 'a\"b'"));

            // Only the vcr and ag installers ran; on Linux the stand-in sees GID's quotes parsed.
            var installers = Regex.Matches(home.StandInsLog, @"^tmp\w+\.exe (.*)$", RegexOptions.Multiline).Cast<Match>().Select(match => match.Groups[1].Value).ToList();
            // List equality also fixes the order: the plain quiet installer first, then the one
            // carrying CID and GID. Any third installer line fails the test.
            Assert.Equal(["/norestart /quiet", $"/norestart /quiet CID={companyId} GID=ab"], installers);
            // The bootstrapper's log keeps the command line as it was built, with GID quoted and
            // its inner quote doubled, the same form RuleTests expects from ToArgs.
            Assert.Contains($"with arguments '/norestart /quiet CID={companyId} GID=\"a\"\"b\"'", home.BootstrapperLog);

            // As a user there is no Agent package without its installer: the run fails.
            using var user = new Home("ag");
            Assert.NotEqual(0, user.Run("-q", asUser: true));
        }

        [Fact]
        public void UninstallRemovesThePerUserInstall()
        {
            using var home = new Home();
            Assert.Equal(0, home.Run("-q", asUser: true));
            // The key must exist first, so that its absence after the uninstall means something.
            Assert.True(File.Exists(home.At(uninstallKey)));

            // Runs -u on the same Home, acting on the files, shortcuts and key the install left
            // there.
            Assert.Equal(0, home.Run("-q -u", asUser: true));

            Assert.False(Directory.Exists(home.InstallDir));
            Assert.False(File.Exists(home.At($"Desktop/{shortcut}")));
            Assert.False(File.Exists(home.At($".config/Microsoft/Windows/Start Menu/Programs/{shortcut}")));
            Assert.False(File.Exists(home.At(uninstallKey)));
        }

        [Fact]
        public void QuietRunReportsFailureByItsExitCode()
        {
            // No server listens on port 1 here, so a run that needs the package server cannot
            // reach it.
            using var home = new Home(port: 1);

            Assert.NotEqual(0, home.Run("-q"));
            // A --cid value that is not a Guid is rejected at argument parsing. Output holds
            // stderr followed by stdout, so the message is found in either stream.
            Assert.NotEqual(0, home.Run("--cid x"));
            Assert.Contains("Option 'c, cid' is defined with a bad format.", home.Output);
        }

        [Fact]
        public void AdminChecksAnswerForTheCurrentUser()
        {
            // Under Mono root counts as elevated; Netapi32 is Windows-only, so the group check fails to false.
            Assert.Equal(Environment.UserName == "root", AdminChecks.IsProcessElevated());
            Assert.False(AdminChecks.IsCurrentUserLocalAdministrator());
        }
    }
}
