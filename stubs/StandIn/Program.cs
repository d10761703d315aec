// Stand-in for every Windows program the bootstrapper starts that can't be had here (the
// downloaded exe installers, the installed QuickSupport and Agent): it appends its own file name
// and its command line to the stand-ins' log, $HOME/daltador-standins.log, and exits 0.
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main(string[] args)
    {
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "daltador-standins.log");
        File.AppendAllText(log, $"{Path.GetFileName(Assembly.GetEntryAssembly().Location)} {string.Join(" ", args)}\n");
    }
}
