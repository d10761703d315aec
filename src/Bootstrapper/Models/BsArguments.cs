/*
 * Bootstrapper command-line options parsed by the CommandLine library. They add auto-start, quiet,
 * uninstall, company id and group ids to the access and elevation options inherited from
 * QsArguments.
 */
using CommandLine;
using DaltaDor.Quicksupport;
using System;

namespace DaltaDor.Bootstrapper.Models
{
    public class BsArguments : QsArguments
    {
        [Option('s', "start", Required = false, HelpText = "Ignore welcome screen an directly start the process")]
        public bool AutoStart { get; set; }

        [Option('q', "quiet", Required = false, HelpText = "No UI - this activates auto-starting")]
        public bool Quiet { get; set; }

        [Option('u', "uninstall", Required = false, HelpText = "Execute uninstalling instead of installing")]
        public bool IsAnUninstall { get; set; }

        [Option('c', "cid", Required = false, HelpText = "CompanyId")]
        public Guid? CompanyId { get; set; }

        [Option('g', "gid", Required = false, HelpText = "GroupsId")]
        public string GroupsIds { get; set; }
    }
}
