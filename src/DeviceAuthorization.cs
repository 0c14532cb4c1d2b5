internal static class DeviceAuthorization {
    static readonly object Gate = new object();
    static bool required;
    static bool permitted;

    internal static bool Allowed {
        get { lock (Gate) return !required || permitted; }
    }

    internal static void Require() {
        lock (Gate) {
            required = true;
            permitted = false;
        }
    }

    internal static void Permit() {
        bool changed;
        lock (Gate) { changed = !permitted; permitted = true; }
        if (changed) FeatureSettings.Notify();
    }

    internal static void Deny() {
        bool changed;
        lock (Gate) { changed = permitted; permitted = false; }
        if (changed) FeatureSettings.Notify();
    }
}
