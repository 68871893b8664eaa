/*
 * Grants a file system access rule on a directory by reading its ACL, adding the rule and writing
 * the whole ACL back; SiteCreation uses the Network Service SID defined here for App_Data.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IisConfigurationTool.Logic
{
    public class NTFSPermissions
    {
        public const string SID_NetworkService = "S-1-5-20";
        public static void AddPermissionsToDirectory(string directory, IdentityReference user, FileSystemRights rights, InheritanceFlags inherit, PropagationFlags propagation, AccessControlType accesscontrol)
        {
            var dInfo = new DirectoryInfo(directory);
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(user, rights, inherit, propagation, accesscontrol));
            dInfo.SetAccessControl(dSecurity);
        }
    }
}
