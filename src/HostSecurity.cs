using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

internal static class HostSecurity
{
    static readonly string[] Trusted = { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" };
    const FileSystemRights Write = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteAttributes | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>
    /// The current user's SID. Mono has no Windows SID; there the account is named by its uid
    /// (WindowsIdentity.Token holds it) in the form Windows gives Unix users.
    /// </summary>
    internal static string Sid
    {
        get
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                try { return identity.User.Value; }
                catch (NotImplementedException) { return "S-1-22-1-" + identity.Token.ToInt64().ToString(CultureInfo.InvariantCulture); }
            }
        }
    }

    internal static bool Elevated
    {
        get { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); }
    }

    /// <summary>
    /// Short stable name of a user's host: the first 16 hex digits of the SID's SHA-256.
    /// </summary>
    internal static string Id(string sid)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sid.ToUpperInvariant()))).Replace("-", "").Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// The protected folder a user's administrator host runs from.
    /// </summary>
    internal static string Root(string sid)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "QuietGuard", "Hosts", Id(sid));
    }

    internal static string ServiceName(string sid)
    {
        return "QuietGuardHost" + Id(sid);
    }

    /// <summary>
    /// The folder, and with files every file below it, must be owned by SYSTEM, Administrators or
    /// TrustedInstaller and give write access to no one else.
    /// </summary>
    internal static void VerifyProtected(string folder, bool files)
    {
        NoLinks(folder);
        Check(new DirectoryInfo(folder).GetAccessControl());
        if (!files) return;
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("관리자 호스트에 연결된 파일이 있습니다.");
            Check(File.GetAccessControl(file));
        }
    }

    static void Check(FileSystemSecurity security)
    {
        if (Array.IndexOf(Trusted, security.GetOwner(typeof(SecurityIdentifier)).Value) < 0) throw new UnauthorizedAccessException("관리자 호스트 소유자가 올바르지 않습니다.");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & Write) != 0 && Array.IndexOf(Trusted, rule.IdentityReference.Value) < 0)
                throw new UnauthorizedAccessException("관리자 호스트에 다른 사용자의 쓰기 권한이 있습니다.");
    }

    internal static void NoLinks(string folder)
    {
        ComponentTransaction.SafeRoot(folder);
    }
}
