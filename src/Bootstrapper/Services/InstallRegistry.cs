/*
 * Keeps a product's entry under the Windows Uninstall registry key, in a hive the caller picks;
 * that entry is what lists it among installed programs. RegisterInstalledApp creates or updates
 * the entry, ReadUninstallString reads back the command stored there, and UnregisterInstalledApp
 * removes it. GetSize totals the install folder for the size value.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.IO;

namespace DaltaDor.Bootstrapper.Services
{
    internal static class InstallRegistry
    {
        private const string uninstallKeyPathBase = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{0}";

        internal static void RegisterInstalledApp(string productName, string installDir, string uninstallerFullPath, string iconFullPath, RegistryKey hive, string version)
        {
            var uninstallKeyPath = string.Format(uninstallKeyPathBase, productName);

            // The key is opened writable if it exists and created otherwise, so a repeat install
            // overwrites the values in place.
            using (var key = hive.OpenSubKey(uninstallKeyPath, true) ?? hive.CreateSubKey(uninstallKeyPath))
            {
                if (key == null)
                {
                    Log.Error($"Impossible de créer ou d'accéder à la clé de registre.");
                    return;
                }

                var displayName = $"DaltaDor {productName}";
                key.SetValue("DisplayName", displayName);
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "DaltaDor");
                key.SetValue("InstallLocation", installDir);
                // The quoted path gets --uninstall, the long name of the uninstall option in
                // BsArguments.
                key.SetValue("UninstallString", $"\"{uninstallerFullPath}\" --uninstall");
                key.SetValue("DisplayIcon", $"\"{iconFullPath}\"");

                // Calcul de la taille (optionnel)
                long size = new DirectoryInfo(installDir).GetSize();
                if (size > 0)
                {
                    // EstimatedSize is stored in kilobytes as a DWORD, so a 5,242,880-byte folder
                    // is recorded as 5120.
                    key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
                }
            }
        }

        internal static string ReadUninstallString(string productName, RegistryKey hive)
        {
            using (var key = hive.OpenSubKey(string.Format(uninstallKeyPathBase, productName)))
            {
                return key?.GetValue("UninstallString") as string;
            }
        }

        internal static void UnregisterInstalledApp(string productName, RegistryKey hive)
        {
            var uninstallKeyPath = string.Format(uninstallKeyPathBase, productName);
            try
            {
                // DeleteSubKey throws when the key is missing or has subkeys; either case is only
                // logged as a warning.
                hive.DeleteSubKey(uninstallKeyPath);
            }
            catch (Exception e)
            {
                Log.Warning(e, "Deleting install ref in the registry");
            }
        }

        /// <summary>
        /// Sums file lengths recursively. An error stops counting in the current folder but keeps
        /// what was already added, so the total can come out low, and GetSize itself never throws.
        /// </summary>
        public static long GetSize(this DirectoryInfo directory)
        {
            long size = 0;
            try
            {
                foreach (FileInfo file in directory.GetFiles())
                {
                    size += file.Length;
                }

                foreach (DirectoryInfo subDir in directory.GetDirectories())
                {
                    size += subDir.GetSize();
                }
            }
            catch { }

            return size;
        }
    }
}
