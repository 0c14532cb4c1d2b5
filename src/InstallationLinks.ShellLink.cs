using System.Runtime.InteropServices;

internal static partial class InstallationLinks
{
    /// <summary>
    /// The shell's ShellLink coclass; an instance answers to IShellLinkW and IPersistFile.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
