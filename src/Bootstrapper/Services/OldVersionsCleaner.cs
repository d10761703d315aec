using Serilog;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DaltaDor.Bootstrapper.Services
{
    public static class OldVersionsCleaner
    {
        /// <summary>
        /// Only a desktop DaltaDor.lnk whose target path contains a version-number folder is deleted,
        /// and any other is kept. Errors are logged, never thrown.
        /// </summary>
        public static void RemoveOldDesktopShortcut()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string shortcutPath = Path.Combine(desktopPath, "DaltaDor.lnk");

                if (File.Exists(shortcutPath))
                {
                    var shortcutTarget = Shortcuts.ReadShortcutTarget(shortcutPath);
                    if (!string.IsNullOrEmpty(shortcutTarget) && ContainsVersionFolder(shortcutTarget))
                    {
                        File.Delete(shortcutPath);
                        Log.Information($"Shortcut removed: {shortcutPath} (target: {shortcutTarget})");
                    }
                    else
                    {
                        Log.Information($"Shortcut not removed - no version folder found in path: {shortcutTarget}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "While removing shortcut");
            }
        }

        private static bool ContainsVersionFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            // The removal is case-sensitive, so a segment like "2.1.0preview" still counts as a
            // version, while "2.1.0-preview" does not.
            path = path.Replace("preview", string.Empty); // pas forcément de version dans le chemin

            // Pattern pour identifier un dossier de version (format x.y.z.t)
            var versionPattern = new Regex(@"^\d+(\.\d+)+$");

            // Découpe le chemin en segments
            string[] pathSegments = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });

            // Vérifie chaque segment
            foreach (var segment in pathSegments)
            {
                if (versionPattern.IsMatch(segment))
                {
                    Log.Debug("Version folder found: " + segment);
                    return true; // Format de version trouvé
                }
            }

            return false; // Aucun dossier de version trouvé
        }
    }

}
