using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Ixdalin.CertificateTool.Application.Helper
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class FileSystemHelper
    {
        /// <summary>
        /// Replaces the folder's access list so only local Administrators keep access, with full
        /// control passed down to files and subfolders.
        /// </summary>
        public static void SetAdminOnlyFolderPermission(string folderPath)
        {
            DirectorySecurity dirSecurity = new();

            SecurityIdentifier sid = new("S-1-5-32-544"); // S-1-5-32-544 == BUILTIN\Administrators 
            var administrators = sid.Translate(typeof(NTAccount)).Value; // returns the localized name of BUILTIN\Administrators

            FileSystemAccessRule fsar = new(administrators,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, // Only inherited by Objects, and container in this case means files and folders. again all depends on how you like to control inheritance on nested folders
                PropagationFlags.None, // This is off because I do not want to override any inheritance because I have disabled it at the rootfolder, but this is usually on in other cases
                AccessControlType.Allow);

            dirSecurity.AddAccessRule(fsar);
            dirSecurity.SetAccessRuleProtection(true, false); // Disables inheritance for this folder and its children

            DirectoryInfo di = new(folderPath);
            // The security object started with no rules, so the list written here holds only the
            // Administrators rule added above.
            di.SetAccessControl(dirSecurity);
        }
    }
}
