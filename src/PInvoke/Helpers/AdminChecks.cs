using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DaltaDor.PInvoke.Helpers
{
    /// <summary>
    /// Two checks: whether the current token matches a member of the local Administrators group,
    /// and whether the process runs elevated.
    /// </summary>
    public static class AdminChecks
    {
        #region Enum & structs
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LOCALGROUP_MEMBERS_INFO_2
        {
            public IntPtr lgrmi2_sid;
            public int lgrmi2_sidusage;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lgrmi2_domainandname;
        }

        #endregion

        #region DllImports
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupGetMembers(
        string servername,
        string localgroupname,
        int level,
        out IntPtr bufptr,
        int prefmaxlen,
        out int entriesread,
        out int totalentries,
        IntPtr resumehandle);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        #endregion

        /// <summary>
        /// Vérifie si le token courant (utilisateur courant, incluant groupes imbriqués)
        /// est membre (direct ou transitif) du groupe local Administrateurs.
        /// </summary>
        public static bool IsCurrentUserLocalAdministrator()
        {
            // Any failure, or an unreadable or empty group, gives false.
            try
            {
                // Récupère le nom localisé du groupe
                string adminGroupName = GetBuiltinAdministratorsLocalizedName();
                // The group name is localized, so it is looked up from the well-known SID instead
                // of being hard-coded.
                if (string.IsNullOrEmpty(adminGroupName))
                    return false;

                // Récupère les SIDs des membres (incluant membres via NetLocalGroupGetMembers which returns direct members including nested groups as entries)
                var groupSids = GetLocalGroupMemberSids(adminGroupName);
                if (groupSids == null || groupSids.Count == 0)
                    return false;

                // Récupère les SIDs du token courant (user + tous groupes du token)
                var tokenSids = GetCurrentTokenSids();

                // Intersection: si l'un des SIDs membres est dans le token => admin
                return groupSids.Overlaps(tokenSids);
            }
            catch
            {
                return false;
            }
        }

        private static string GetBuiltinAdministratorsLocalizedName()
        {
            try
            {
                var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var account = (NTAccount)adminSid.Translate(typeof(NTAccount));
                var parts = account.Value.Split('\\');
                // NetLocalGroupGetMembers wants the bare group name, so "BUILTIN\Administrators"
                // becomes "Administrators".
                return parts.Length == 2 ? parts[1] : account.Value;
            }
            catch
            {
                return null;
            }
        }

        private static HashSet<string> GetLocalGroupMemberSids(string localAdminsName)
        {
            const int NERR_Success = 0;
            IntPtr buf = IntPtr.Zero;
            var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Level 2 returns SID, usage and domain\name for each member. prefmaxlen -1 asks
                // for all entries in one buffer, so no resume handle is needed.
                var res = NetLocalGroupGetMembers(null, localAdminsName, level: 2, out buf, prefmaxlen: -1, out int entriesRead, out int totalEntries, resumehandle: IntPtr.Zero);
                // Any non-zero status becomes an exception and then an empty set.
                if (res != NERR_Success)
                    throw new Win32Exception(res);

                var dataSize = Marshal.SizeOf(typeof(LOCALGROUP_MEMBERS_INFO_2));
                long current = buf.ToInt64();

                for (int i = 0; i < entriesRead; i++)
                {
                    // Entries are contiguous structs, and offsets use 64-bit arithmetic so
                    // pointers are not truncated.
                    var itemPtr = new IntPtr(current + (long)i * dataSize);
                    var member = (LOCALGROUP_MEMBERS_INFO_2)Marshal.PtrToStructure(itemPtr, typeof(LOCALGROUP_MEMBERS_INFO_2));

                    // Convert IntPtr SID -> SecurityIdentifier string
                    var psid = new SecurityIdentifier(member.lgrmi2_sid);
                    // Each SID points into buf, so it is copied to a string before the buffer is
                    // freed in finally.
                    sids.Add(psid.Value);
                }

                return sids;
            }
            catch
            {
                return new HashSet<string>();
            }
            finally
            {
                if (buf != IntPtr.Zero)
                    NetApiBufferFree(buf);
            }
        }

        /// <summary>
        /// The user SID is included, so a direct member of the group matches even without the group
        /// SID among the token groups. Groups that fail to translate are skipped.
        /// </summary>
        private static HashSet<string> GetCurrentTokenSids()
        {
            // SIDs are compared as strings, ignoring case.
            var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var id = WindowsIdentity.GetCurrent())
            {
                // Ajoute le user SID
                if (id.User != null)
                    sids.Add(id.User.Value);

                // id.Groups contient les SIDs des groupes (incluant groupes via token, y compris nested selon comportement)
                if (id.Groups != null)
                {
                    foreach (IdentityReference gr in id.Groups)
                    {
                        // gr peut être SecurityIdentifier ou NTAccount; convertir systematiquement en SID string
                        try
                        {
                            var sid = gr as SecurityIdentifier ?? (SecurityIdentifier)gr.Translate(typeof(SecurityIdentifier));
                            if (sid != null)
                                sids.Add(sid.Value);
                        }
                        catch
                        {
                            // ignorer erreurs de traduction
                        }
                    }
                }
            }
            return sids;
        }

        /// <summary>
        /// Renvoie true si le processus courant est élevé (UAC elevated).
        /// </summary>
        public static bool IsProcessElevated()
        {
            // For a UAC-filtered token the Administrators group is deny-only, so this is false
            // until the process is elevated.
            using (var id = WindowsIdentity.GetCurrent())
            {
                var principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
