static class AppVersion { public static string Current { get { return "1.1.4"; } } }
