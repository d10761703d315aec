/*
 * Plain mutable settings for one bootstrapper run; ArgsExtensions.ToArgs reads CompanyId and
 * GroupsIds from it to build installer arguments.
 */
using DaltaDor.Bootstrapper.Services;
using System;

namespace DaltaDor.Bootstrapper.Models
{
    public class BsOptions
    {
        public bool IsRunningElevated { get; set; }

        public bool IsAnUninstall { get; set; }

        public bool OpenAfterInstall { get; set; }

        public bool AutoStart { get; set; }

        public uint AccessId { get; set; }
        public bool IsElevating { get; set; }

        public Guid? CompanyId { get; set; }

        public string GroupsIds { get; set; }

        public bool Quiet { get; set; }
    }
}
