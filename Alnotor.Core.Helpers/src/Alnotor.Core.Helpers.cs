/*
 * Gives the local Users group Modify rights on an existing file or directory, and opens Explorer
 * with a given file selected. GrantAccess reads the object's access control and has
 * CanonicalizeDacl put its access list into canonical order if needed. It then adds the rule from
 * GetGrantFileSystemAccessRule and writes the result back. The rule is added only after
 * reordering, because .NET refuses to modify an access list that is not in canonical form.
 */
namespace Alnotor.Core.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Principal;

    /// <summary>
    /// The IO helper.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// The grant access.
        /// </summary>
        /// <param name="fullPath">
        /// The full path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool GrantAccess(string fullPath)
        {
            // Any exception, such as lacking the right to read or write the security descriptor,
            // ends as false, so a caller cannot tell a failure from a missing path.
            try
            {
                // A file is checked before a directory; a path that is neither returns false with
                // nothing changed.
                if (File.Exists(fullPath))
                {
                    var info = new FileInfo(fullPath);
                    var fileSecurity = info.GetAccessControl();
                    CanonicalizeDacl(fileSecurity);
                    var fileSystemAccessRule = GetGrantFileSystemAccessRule();
                    fileSecurity.AddAccessRule(fileSystemAccessRule);
                    // Changes to fileSecurity exist only in memory until this call writes them to
                    // disk; the directory branch below does the same.
                    info.SetAccessControl(fileSecurity);
                    return true;
                }

                if (Directory.Exists(fullPath))
                {
                    var dirInfo = new DirectoryInfo(fullPath);
                    var directorySecurity = dirInfo.GetAccessControl();
                    CanonicalizeDacl(directorySecurity);
                    var accessRule = GetGrantFileSystemAccessRule();
                    directorySecurity.AddAccessRule(accessRule);
                    dirInfo.SetAccessControl(directorySecurity);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // ignored
                return false;
            }
        }

        /// <summary>
        /// Canonicalizes the DACL by reordering the ACEs, so that "deny" entries are first
        /// </summary>
        /// <param name="objectSecurity"> The object security. </param>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            if (objectSecurity == null)
            {
                throw new ArgumentNullException("objectSecurity");
            }

            // An already canonical list needs no rewrite.
            if (objectSecurity.AreAccessRulesCanonical)
            {
                return;
            }

            // Only the Access section (the DACL) goes through SDDL, so owner, group and audit
            // settings are neither read nor rewritten here.
            var rawdescriptor =
                new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
            var explicitDenyAces = new List<CommonAce>();
            var explicitDenyObjectAces = new List<CommonAce>();
            var inheritedAces = new List<CommonAce>();
            var explicitAllowAces = new List<CommonAce>();
            var explicitAllowObjectAces = new List<CommonAce>();
            // Inherited entries go into one bucket whatever their type, keeping their relative
            // order; explicit entries of any other type fall into no bucket.
            foreach (CommonAce commonAce2 in rawdescriptor.DiscretionaryAcl)
            {
                if ((commonAce2.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                {
                    inheritedAces.Add(commonAce2);
                }
                else
                {
                    switch (commonAce2.AceType)
                    {
                        case AceType.AccessAllowed:
                            explicitAllowAces.Add(commonAce2);
                            break;
                        case AceType.AccessAllowedObject:
                            explicitAllowObjectAces.Add(commonAce2);
                            break;
                        case AceType.AccessDenied:
                            explicitDenyAces.Add(commonAce2);
                            break;
                        case AceType.AccessDeniedObject:
                            explicitDenyObjectAces.Add(commonAce2);
                            break;
                    }
                }
            }

            var index = 0;
            // The new list keeps the old revision and starts with capacity for every original
            // entry.
            var newDacl = new RawAcl(rawdescriptor.DiscretionaryAcl.Revision, rawdescriptor.DiscretionaryAcl.Count);
            // Canonical order: explicit deny, explicit object deny, explicit allow, explicit
            // object allow, then inherited. For example, [inherited allow A, explicit deny B,
            // explicit allow C] becomes [B, C, A], and index ends at 3.
            explicitDenyAces.ForEach(x => newDacl.InsertAce(index++, x));
            explicitDenyObjectAces.ForEach(x => newDacl.InsertAce(index++, x));
            explicitAllowAces.ForEach(x => newDacl.InsertAce(index++, x));
            explicitAllowObjectAces.ForEach(x => newDacl.InsertAce(index++, x));
            inheritedAces.ForEach(x => newDacl.InsertAce(index++, x));

            // A shortfall means some entry was in no bucket. The object is then left unchanged;
            // Debug.Fail only reports in debug builds. Any later failure in AddAccessRule is
            // caught by GrantAccess, which returns false.
            if (index != rawdescriptor.DiscretionaryAcl.Count)
            {
                Debug.Fail(
                    "The DACL cannot be canonicalized since it would potentially result in a loss of information");
            }
            else
            {
                // Writes the reordered list back into the in-memory security object through SDDL,
                // ready for AddAccessRule.
                rawdescriptor.DiscretionaryAcl = newDacl;
                objectSecurity.SetSecurityDescriptorSddlForm(
                    rawdescriptor.GetSddlForm(AccessControlSections.Access),
                    AccessControlSections.Access);
            }
        }

        /// <summary>
        /// The get grant file system access rule.
        /// </summary>
        /// <returns>
        /// The <see cref="FileSystemAccessRule"/>.
        /// </returns>
        private static FileSystemAccessRule GetGrantFileSystemAccessRule()
        {
            // BuiltinUsersSid is the local Users group; a null domain is accepted for this well-known
            // SID. Modify lets them read, write and delete, but not change permissions or owner.
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // No inheritance flags are given, so on a directory the rule covers only the directory
            // itself, not its contents.
            return new FileSystemAccessRule(sid, FileSystemRights.Modify, AccessControlType.Allow);
        }

        /// <summary>
        /// The start explorer and select file.
        /// </summary>
        /// <param name="pathToFile">
        /// The path to file.
        /// </param>
        public static void StartExplorerAndSelectFile(string pathToFile)
        {
            // Only files qualify: a directory or missing path does nothing, since File.Exists is
            // false for both.
            if (!File.Exists(pathToFile))
            {
                return;
            }

            // The quotes keep paths with spaces intact, e.g. C:\a b\x.txt becomes /select, "C:\a
            // b\x.txt", which opens C:\a b with x.txt highlighted.
            string args = "/select, \"" + pathToFile + "\"";
            Process.Start("explorer.exe", args);
        }
    }
}
