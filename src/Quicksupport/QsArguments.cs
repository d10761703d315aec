/*
 * Command-line options parsed by the CommandLine library and inherited by the bootstrapper: an
 * attended-access id and an elevation flag.
 */
using CommandLine;

namespace DaltaDor.Quicksupport
{
    public class QsArguments
    {
        [Option('a', "access", Required = false, HelpText = "Attended access to authorize")]
        public uint AccessId { get; set; }

        [Option('e', "elevating", Required = false, HelpText = "Elevating app with admin credential")]
        public bool IsElevating { get; set; }
    }
}
