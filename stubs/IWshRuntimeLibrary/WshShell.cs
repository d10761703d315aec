// Stand-in for the Windows Script Host object model interop (IWshRuntimeLibrary), whose COM
// shell does not exist here: a shortcut is a text file of its properties, one "Name=Value" a line.
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        string IconLocation { get; set; }

        void Save();
    }

    public class WshShell
    {
        /// <summary>
        /// The shortcut at that path, loaded from its file when it exists.
        /// </summary>
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string path;

        public string TargetPath { get; set; }

        public string WorkingDirectory { get; set; }

        public string IconLocation { get; set; }

        internal WshShortcut(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                var values = File.ReadAllLines(path).Select(line => line.Split(['='], 2)).ToDictionary(pair => pair[0], pair => pair[1]);
                TargetPath = values[nameof(TargetPath)];
                WorkingDirectory = values[nameof(WorkingDirectory)];
                IconLocation = values[nameof(IconLocation)];
            }
        }

        /// <summary>
        /// Creates the folder too, as the Windows shell folders always exist.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, [$"{nameof(TargetPath)}={TargetPath}", $"{nameof(WorkingDirectory)}={WorkingDirectory}", $"{nameof(IconLocation)}={IconLocation}"]);
        }
    }
}
