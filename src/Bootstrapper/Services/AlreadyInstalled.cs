/*
 * Works out which version of an application or runtime prerequisite is already present, returning
 * a version string, or null when it is absent or unreadable. InstalledVersion dispatches on a
 * product code. The two applications are found through a Start-menu shortcut whose working
 * directory holds the main DLL, optionally matched against a signing-certificate thumbprint.
 * ucrtbase.dll and the VC runtime are looked for in system locations first and then in
 * AppPaths.UserQsProgramDir, while .NET is found through DOTNET_ROOT or the output of dotnet
 * --list-runtimes. Most failures are logged or mapped to null rather than thrown.
 */
using DaltaDor.Models;
using DaltaDor.Models.Enumerations;
using DaltaDor.Models.Extensions;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;


namespace DaltaDor.Bootstrapper.Services
{
    public static class AlreadyInstalled
    {
        /// <summary>
        /// File names whose version stands for an installed product: the applications' main DLLs,
        /// the runtime DLLs and the .NET host.
        /// </summary>
        const string qsMainDll = "itrwqs.dll";
        const string agMainDll = "itrwsvc.dll";
        const string ucrtMainDll = "ucrtbase.dll";
        const string vcRuntime140Dll = "vcruntime140.dll";
        const string dotnetRuntimeExe = "dotnet.exe";

        

        /// <summary>
        /// The shortcut is looked for in the machine-wide Start menu, then in the user's, and the
        /// DLL is taken from the shortcut's working directory. When signFingerprint is set, the
        /// DLL's certificate thumbprint must equal it after spaces are removed and both are
        /// upper-cased, so "ab 12" matches "AB12". A mismatch, an unsigned file or a read error
        /// gives null.
        /// </summary>
        public static string AppInstalledVersion(string productCode, string shortcutFilename, string dllFilename, string signFingerprint = null)
        {
            var shortcutFullPath = Shortcuts.GetShortcutFullPath(shortcutFilename);
            if (string.IsNullOrWhiteSpace(shortcutFullPath) || !File.Exists(shortcutFullPath))
            {
                Log.Debug($"[{productCode}] Shortcut '{shortcutFullPath}' not found.");
                return null;
            }

            var dllFullPath = Shortcuts.GetInstalledFile(shortcutFullPath, dllFilename);
            if (string.IsNullOrWhiteSpace(dllFullPath) || !File.Exists(dllFullPath))
            {
                Log.Debug($"[{productCode}] Exe file '{dllFullPath}' not found.");
                return null;
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(signFingerprint))
                {
                    X509Certificate2 signCert = null;
                    try
                    {
                        signCert = new X509Certificate2(X509Certificate.CreateFromSignedFile(dllFullPath));
                    }
                    catch
                    {
                        // if no certificate is found, it means the file is not signed or cannot be read -> not installed here
                        return null;
                    }

                    // A null thumbprint stays null and so never equals expected, which is
                    // non-empty here.
                    var thumbPrint = signCert.Thumbprint?.Replace(" ", "").ToUpperInvariant();
                    var expected = signFingerprint.Replace(" ", "").ToUpperInvariant();
                    if (thumbPrint != expected)
                    {
                        return null; // Different certificate -> app in PATH was not this one
                    }
                }

                return FileVersionInfo.GetVersionInfo(dllFullPath).ToVersionString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// architecture is used only for "vcr" and asAdmin only for "net", and an unknown code
        /// gives null. Both applications are checked here without a signature fingerprint.
        /// </summary>
        internal static string InstalledVersion(string productCode, Architecture architecture, string shortcutFilename, bool asAdmin)
        {
            return productCode switch
            {
                "ucrt" => UcrtVersionInstalled(),
                "vcr" => VcrVersionInstalled(architecture),
                "net" => DotnetVersionInstalled(asAdmin),
                "qs" => AppInstalledVersion(productCode, shortcutFilename, qsMainDll),
                "ag" => AppInstalledVersion(productCode, shortcutFilename, agMainDll),
                _ => null,
            };
        }

        /// <summary>
        /// For non-admins, DOTNET_ROOT\dotnet.exe is tried first and its file version is returned.
        /// If the variable is unset or the file is missing, and always for admins, the method falls
        /// back to running dotnet.exe found through the search path.
        /// </summary>
        private static string DotnetVersionInstalled(bool isUserAdmin)
        {
            if (!isUserAdmin)
            {
                var dotnetRootEnv = Environment.GetEnvironmentVariable("DOTNET_ROOT");
                if (!string.IsNullOrWhiteSpace(dotnetRootEnv))
                {
                    var dotnetExePath = Path.Combine(dotnetRootEnv, dotnetRuntimeExe);
                    if (File.Exists(dotnetExePath))
                    {
                        return FileVersionInfo.GetVersionInfo(dotnetExePath).ToVersionString();
                    }
                    Log.Debug($"Dotnet.exe file not found : '{dotnetExePath}'");
                }
                else
                {
                    Log.Debug("No DOTNET_ROOT env variable");
                }
            }

            try
            {
                // Shell execute must be off for output to be redirected. A host that cannot be
                // started throws, and the catch below turns that into a warning and null.
                var psi = new ProcessStartInfo
                {
                    FileName = dotnetRuntimeExe,
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var proc = Process.Start(psi))
                {
                    // Reading to the end before WaitForExit keeps a full output pipe from blocking
                    // the child process.
                    var output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    if (string.IsNullOrWhiteSpace(output))
                    {
                        return null;
                    }

                    // Each line has the form "name version [path]". The second space-separated
                    // token is parsed as a Version, and tokens that fail to parse are dropped. The
                    // maximum is taken across every runtime family in numeric order, so versions
                    // 2.1.0 and 10.0.0 yield "10.0.0" where string order would pick 2.1.0.
                    var versionsInstalled = output
                        .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split(' '))
                        .Where(parts => parts.Length >= 2)
                        .Select(parts => parts[1])
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Select(v => Version.TryParse(v, out var parsed) ? parsed : null)
                        .Where(v => v != null)
                        .ToList();

                    if (versionsInstalled.Count == 0)
                    {
                        return null;
                    }

                    return versionsInstalled.Max().ToString();
                }
            }
            catch
            {
                Log.Warning("Not any .NET seems to be installed (error while trying command 'dotnet --list-runtimes')");
                return null;
            }
        }

        /// <summary>
        /// Reads the VisualStudio 14.0 VC runtime key under HKLM, in the subkey named by the
        /// architecture value. It is accepted only when Installed is an integer equal to 1 and
        /// Version exists, with every "v" removed, so "v14.1" becomes "14.1". Otherwise, or after a
        /// logged registry error, the method returns the version of vcruntime140.dll in
        /// AppPaths.UserQsProgramDir, or null if that folder or file is missing.
        /// </summary>
        private static string VcrVersionInstalled(Architecture arch)
        {
            string regKeyPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes";

            try
            {
                using (var vcrReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"{regKeyPath}\{arch}"))
                {
                    if (vcrReg != null)
                    {
                        object versionVal = vcrReg.GetValue("Version");
                        object installedVal = vcrReg.GetValue("Installed");
                        if (versionVal != null && installedVal is int validVal)
                        {
                            if (validVal == 1)
                            {
                                return versionVal.ToString().Replace("v", string.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Detecting vcredist version");
            }

            var productCode = "vcr";
            var installedDir = AppPaths.UserQsProgramDir;
            if (string.IsNullOrWhiteSpace(installedDir) || !Directory.Exists(installedDir))
            {
                Log.Debug($"[{productCode}] Not any installed path found.");
                return null;
            }

            var filepath = Path.Combine(installedDir, vcRuntime140Dll);
            if (!File.Exists(filepath)) return null;

            return FileVersionInfo.GetVersionInfo(filepath).ToVersionString();
        }

        /// <summary>
        /// ucrtbase.dll in the System folder wins. The copy in AppPaths.UserQsProgramDir is read
        /// only when the first gives no version, and null means neither did.
        /// </summary>
        private static string UcrtVersionInstalled()
        {
            string ucrtVersion = UcrtReadVersion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), ucrtMainDll));

            if (!string.IsNullOrWhiteSpace(ucrtVersion))
            {
                return ucrtVersion;
            }

            var productCode = "ucrt";
            var installedDir = AppPaths.UserQsProgramDir;
            if (string.IsNullOrWhiteSpace(installedDir) || !Directory.Exists(installedDir))
            {
                Log.Debug($"[{productCode}] Not any installed path found.");
                return null;
            }

            ucrtVersion = UcrtReadVersion(Path.Combine(installedDir, ucrtMainDll));

            if (!string.IsNullOrWhiteSpace(ucrtVersion))
            {
                return ucrtVersion;
            }

            return null;
        }

        private static bool IsInPathVariable(string targetPath)
        {
            var pathContent = Environment.GetEnvironmentVariable("PATH");
            return !string.IsNullOrWhiteSpace(pathContent) && pathContent.ToLower().Contains(targetPath.ToLower());
        }

        private static string UcrtReadVersion(string ucrtFullFilePath)
        {
            if (string.IsNullOrWhiteSpace(ucrtFullFilePath) || !File.Exists(ucrtFullFilePath))
            {
                Log.Debug($"[ucrt] UCRT file not found !! '{ucrtFullFilePath}'");
                return null;
            }

            return FileVersionInfo.GetVersionInfo(ucrtFullFilePath).ToVersionString();
        }
    }
}
