using System.Security.AccessControl;
using System.Security.Principal;
using LanteLin.Core.Tamper;

namespace LanteLin.Service.Tamper;

/// <summary>
/// Whether non-administrators may write to a path: on Windows an allow ACE granting write to
/// Everyone, Authenticated Users, Users or Interactive; elsewhere the "other" write bit.
/// </summary>
public sealed class WindowsAclInspector : IAclInspector
{
    private const FileSystemRights WriteRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions
        | FileSystemRights.TakeOwnership;

    internal static readonly SecurityIdentifier[] BroadPrincipals =
    {
        new(WellKnownSidType.WorldSid, null),
        new(WellKnownSidType.AuthenticatedUserSid, null),
        new(WellKnownSidType.BuiltinUsersSid, null),
        new(WellKnownSidType.InteractiveSid, null),
    };

    public TamperAclStatus Inspect(string path)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return TamperAclStatus.Unknown;
            if (!OperatingSystem.IsWindows())
                return (File.GetUnixFileMode(path) & UnixFileMode.OtherWrite) != 0 ? TamperAclStatus.WorldWritable : TamperAclStatus.Restricted;
            return BroadWriteAllowed(Rules(path)) ? TamperAclStatus.WorldWritable : TamperAclStatus.Restricted;
        }
        catch
        {
            return TamperAclStatus.Unknown;
        }
    }

    internal static AuthorizationRuleCollection Rules(string path) =>
        (Directory.Exists(path)
            ? (FileSystemSecurity)new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl())
        .GetAccessRules(true, true, typeof(SecurityIdentifier));

    internal static bool BroadWriteAllowed(AuthorizationRuleCollection rules) =>
        rules.OfType<FileSystemAccessRule>().Any(r =>
            r.AccessControlType == AccessControlType.Allow
            && (r.FileSystemRights & WriteRights) != 0
            && BroadPrincipals.Contains(r.IdentityReference as SecurityIdentifier));
}
