/// <summary>
/// Holds the release version string as one compile-time constant.
/// </summary>
internal static class ModularVersion {
    internal const string Release = "1.1.4";
}
