/*
 * Builds the installer command line from bootstrapper options. /norestart and /quiet always come
 * first. CID is added for "ag" and "qs" when a non-empty company id is set, and GID is added only
 * for "ag".
 */
using DaltaDor.Bootstrapper.Models;
using System.Collections.Generic;

namespace DaltaDor.Bootstrapper.Extensions
{
    internal static class ArgsExtensions
    {
        internal static string ToArgs(this BsOptions options, string productCode)
        {
            var args = new List<string>(2) {
                "/norestart", // explode more if so
                "/quiet"
            };

            if (options.CompanyId != null && options.CompanyId != System.Guid.Empty)
            {
                if (productCode == "ag" || productCode == "qs")
                {
                    args.Add($"CID={options.CompanyId.Value}");
                }
            }

            if (!string.IsNullOrWhiteSpace(options.GroupsIds) && productCode == "ag")
            {
                // The value is wrapped in quotes and any inner quotes are doubled, so a"b becomes
                // GID="a""b".
                args.Add($"GID=\"{options.GroupsIds.Replace("\"", "\"\"")}\"");
            }

            // Join encore la null si count est 0 => pas d'arguments
            return args.Count <= 0 ? null : string.Join(" ", args);
        }
    }
}
