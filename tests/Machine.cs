/*
 * Runs the package server that the bootstrapper talks to, and builds a separate machine around it
 * for each run. Machine starts SoftwareApiServer.exe under mono and blocks until the server prints
 * its first line. xUnit creates one Machine for the whole collection and disposes it, which kills
 * the server, after the collection's tests. Serving copies the server into a folder of its own so
 * that another server can run with its own catalog. Home gives each run a root folder under the
 * temp folder with home, tmp, app and bin, and Run starts the copied bootstrapper there with HOME,
 * TMPDIR, PATH and XAUTHORITY pointing into that root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DaltaDor.Tests
{
    /// <summary>
    /// The stand-in software API server, on the port App.config names.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        /// <summary>
        /// A Home's config points SoftwareApiUrl at this port unless it is given another. JobTests
        /// uses Port + 1 for a second server.
        /// </summary>
        public const int Port = 5081;
        /// <summary>
        /// The test build folder. The bootstrapper, the server and their files are copied from
        /// here.
        /// </summary>
        public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process server;

        public Machine() : this(Built, Port)
        {
        }

        private Machine(string dir, int port)
        {
            // The port is the server's only argument. The server runs in dir, so a copy made by
            // Serving runs beside the packages folder written for it.
            server = Process.Start(new ProcessStartInfo("mono", $"SoftwareApiServer.exe {port}")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Its first line comes once it listens.
            server.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Another server on its own port, a copy of the built one in dir, serving the catalog given.
        /// </summary>
        public static Machine Serving(int port, string dir, string catalog)
        {
            // File.Copy throws if a target file already exists, so each call needs a folder no
            // earlier call has used.
            Directory.CreateDirectory(Path.Combine(dir, "packages"));
            foreach (var file in new[] { "SoftwareApiServer.exe", "StandIn.exe", "DaltaDor.Models.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(Built, file), Path.Combine(dir, file));
            }
            // The catalog text is written exactly as given, with no checking.
            File.WriteAllText(Path.Combine(dir, "packages", "catalog.json"), catalog);
            return new Machine(dir, port);
        }

        /// <summary>
        /// A dotnet.exe first on PATH that lists these runtimes.
        /// </summary>
        public static void WriteDotnet(string binDir, params string[] runtimes)
        {
            // Each runtime becomes one echo line. For example, "Microsoft.NETCore.App 6.0.36"
            // makes the script print "Microsoft.NETCore.App 6.0.36 [/usr/share/dotnet]".
            var lines = string.Concat(Array.ConvertAll(runtimes, runtime => $"echo '{runtime} [/usr/share/dotnet]'\n"));
            // A shell script named dotnet.exe. Run puts Bin first on PATH, so this script is found
            // before any real dotnet.
            File.WriteAllText(Path.Combine(binDir, "dotnet.exe"), $"#!/bin/sh\n{lines}");
            // Waits for chmod to finish, so the script is executable before anything calls it.
            Process.Start("chmod", $"+x \"{binDir}/dotnet.exe\"").WaitForExit();
        }

        public void Dispose()
        {
            server.Kill();
            server.Dispose();
        }
    }

    /// <summary>
    /// Binds the Machine fixture to the collection name both test classes use, so all their tests
    /// share one server.
    /// </summary>
    [CollectionDefinition(nameof(Machine))]
    public class MachineCollection : ICollectionFixture<Machine>
    {
    }

    /// <summary>
    /// One user's machine for a run of the built Bootstrapper.exe: its own HOME and temp folder,
    /// the exe copied alone with its config, the Windows-named stand-ins first on PATH, all
    /// open to the unprivileged user.
    /// </summary>
    internal sealed class Home : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so every Home gets its own folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), $"daltador-{Guid.NewGuid():N}");

        /// <summary>
        /// Set by each Run to that run's stderr followed by its stdout. It is null before the first
        /// Run.
        /// </summary>
        public string Output { get; private set; }

        public string Bin => Path.Combine(root, "bin");

        public string InstallDir => At(".local/share/DaltaDor/QuickSupport");

        public string StandInsLog => Read(At("daltador-standins.log"));

        /// <summary>
        /// The bootstrapper's log is found in root/tmp, the folder Run passes as TMPDIR.
        /// </summary>
        public string BootstrapperLog => Read(Path.Combine(root, "tmp", "DaltaDor.Bootstrapper.log"));

        public Home(string productCode = "qs", int port = Machine.Port)
        {
            foreach (var dir in new[] { "home", "tmp", "app", "bin" })
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
            }
            File.Copy(Path.Combine(Machine.Built, "Bootstrapper.exe"), Path.Combine(root, "app", "Bootstrapper.exe"));
            // The config is named after the exe so the copied bootstrapper reads it. It supplies
            // the product code and the server URL for the given port.
            File.WriteAllText(Path.Combine(root, "app", "Bootstrapper.exe.config"),
                $"<configuration><appSettings><add key=\"ProductCode\" value=\"{productCode}\" /><add key=\"SoftwareApiUrl\" value=\"http://127.0.0.1:{port}/\" /></appSettings></configuration>");
            foreach (var stub in Directory.GetFiles(Path.Combine(Machine.Built, "..", "..", "..", "..", "stubs", "bin")))
            {
                File.Copy(stub, Path.Combine(Bin, Path.GetFileName(stub)));
            }
        }

        public string At(string inHome)
        {
            // At("") is the home folder itself, which Run uses as HOME.
            return Path.Combine(root, "home", inHome);
        }

        /// <summary>
        /// Runs the bootstrapper, as the unprivileged user "nobody" when asUser and this runs as root.
        /// </summary>
        public int Run(string args, bool asUser = false)
        {
            var xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
            if (xauthority != null)
            {
                // Copies the X authority file into the Home, overwriting any earlier copy, so that
                // the chmod below also opens it to nobody.
                File.Copy(xauthority, At(".Xauthority"), true);
            }
            // Runs again before every Run, so files made by an earlier run are open to nobody as
            // well.
            Process.Start("chmod", $"-R a+rwx \"{root}\"").WaitForExit();

            // Asking for a user has no effect unless the tests run as root. Otherwise mono is
            // started as the current user.
            var asNobody = asUser && Environment.UserName == "root";
            // Under root with asUser, the command becomes "setpriv --reuid=nobody --regid=nogroup
            // --clear-groups mono app/Bootstrapper.exe -q". Otherwise it is mono with the same
            // arguments.
            var startInfo = new ProcessStartInfo(asNobody ? "setpriv" : "mono", $"{(asNobody ? "--reuid=nobody --regid=nogroup --clear-groups mono " : "")}app/Bootstrapper.exe {args}")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["HOME"] = At("");
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "tmp");
            startInfo.EnvironmentVariables["PATH"] = $"{Bin}:{Environment.GetEnvironmentVariable("PATH")}";
            startInfo.EnvironmentVariables["XAUTHORITY"] = At(".Xauthority");
            using (var process = Process.Start(startInfo))
            {
                Output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Read(string file)
        {
            // A missing log reads as empty, so Contains, Length and Substring work before anything
            // has been written.
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        public void Dispose()
        {
            // Removes the whole root, including the home, tmp and app folders.
            Directory.Delete(root, true);
        }
    }
}
