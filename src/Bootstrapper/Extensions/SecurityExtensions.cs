using System;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;

namespace DaltaDor.Bootstrapper.Extensions
{
    /// <summary>
    /// Extension methods for checking administrator privileges across Windows identities and principals.
    /// </summary>
    internal static class SecurityExtensions
    {
        /// <summary>
        /// Determines whether the current Windows identity has administrator privileges.
        /// </summary>
        /// <param name="identity">The Windows identity to check.</param>
        /// <returns>True if the identity has administrator privileges; otherwise, false.</returns>
        internal static bool IsAdministrator(this WindowsIdentity identity)
        {
            // Wraps the identity in a principal and applies the claim check below.
            var principal = new WindowsPrincipal(identity);
            return IsAdministrator(principal);
        }

        /// <summary>
        /// Determines whether the current Windows principal has administrator privileges.
        /// </summary>
        /// <param name="principal">The Windows principal to check.</param>
        /// <returns>True if the principal has administrator privileges; otherwise, false.</returns>
        internal static bool IsAdministrator(this WindowsPrincipal principal)
        {
            // Only group SID claims are compared against the built-in Administrators SID, ignoring
            // case, so a deny-only one does not count. A SecurityException while reading claims
            // yields false, and other exceptions propagate.
            try
            {
                // Construit le SID d'administrateur local
                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, domainSid: null);

                // Vérifie si des claims contiennent le SID d'admin (y compris via groupes imbriqués)
                return principal.UserClaims.Any(c => c.Type == ClaimTypes.GroupSid && c.Value.Equals(adminSid.Value, StringComparison.InvariantCultureIgnoreCase));
            }
            catch (SecurityException)
            {
                return false;
            }
        }


    }
}
