/*
 * Fixed identifiers for the "ag" product: its display name, shortcut filename, and the base name
 * to which the DLL and EXE extensions are appended.
 */
namespace DaltaDor.Bootstrapper
{
    public static class AgConstants
    {
        public const string ProductCode = "ag";
        public const string ProductName = "Agent";
        public const string ShortcutFilename = "DaltaDor Agent.lnk";
        public const string FilenameWithoutExtension = "itrwag";
        public const string DllFilename = FilenameWithoutExtension + ".dll";
        public const string ExeFilename = FilenameWithoutExtension + ".exe";
    }
}
