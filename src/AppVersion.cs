/// <summary>
/// Holds the fixed three-part version string the app reports as current.
/// </summary>
internal static class AppVersion
{
    internal static string Current
    {
        get { return "1.1.4"; }
    }
}
