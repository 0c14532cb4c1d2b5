// Stand-in for QuietGuard's installer and release tooling; the real installer is not rebuilt here.
//   layout <build folder> <install folder>  lays out a signed install folder from the build output
//   release <version> <folder>               writes a signed release.json and the installer file it describes
//   --manage "<folder>", --apply-update <pid> "<folder>"
//                                            run as the downloaded installer: records its arguments in
//                                            <folder>/updates/setup-runs.txt
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Setup
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static int Main(string[] args)
    {
        if (args.Length >= 2 && (args[0] == "--manage" || args[0] == "--apply-update"))
        {
            string updates = Path.Combine(args[args.Length - 1], "updates");
            Directory.CreateDirectory(updates);
            File.AppendAllText(Path.Combine(updates, "setup-runs.txt"), string.Join(" ", args) + "\n");
            return 0;
        }
        if (args.Length == 3 && args[0] == "layout") { Layout(args[1], args[2]); return 0; }
        if (args.Length == 3 && args[0] == "release") { Release(args[1], args[2]); return 0; }
        Console.Error.WriteLine("usage: QuietGuard-Setup.exe layout <build> <install> | release <version> <folder> | --manage <folder> | --apply-update <pid> <folder>");
        return 2;
    }

    static string Sign(string canonical)
    {
        using (Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("Release.Key"))
        using (StreamReader reader = new StreamReader(key))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            string xml = reader.ReadToEnd();
            rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue", StringComparison.Ordinal)));
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), "SHA256"));
        }
    }

    static void Layout(string build, string target)
    {
        Directory.CreateDirectory(Path.Combine(target, "media"));
        foreach (string name in new[] { "QuietGuard.exe", "QuietGuard.ico", "FONT-LICENSE.txt", "QuietGuard.Remote.dll", "libqgwin32.so" })
            if (File.Exists(Path.Combine(build, name))) File.Copy(Path.Combine(build, name), Path.Combine(target, name), true);
        foreach (string name in new[] { "media/qgmedia.dll", "media/datachannel.dll", "media/THIRD-PARTY-NOTICES.txt" })
            File.WriteAllText(Path.Combine(target, name), "Placeholder for the remote module's media engine (" + name + ").\n");
        using (Stream config = Assembly.GetExecutingAssembly().GetManifestResourceStream("Mono.Config"))
        using (FileStream file = File.Create(Path.Combine(target, "QuietGuard.exe.config")))
            config.CopyTo(file);
        string receipt = Path.Combine(target, "installation.json");
        if (!File.Exists(receipt))
            File.WriteAllText(receipt, Json.Serialize(new Dictionary<string, object> { { "installationId", Guid.NewGuid().ToString() }, { "generation", 1 }, { "product", "remote" }, { "modules", new[] { "remote" } } }));
        var catalog = new SignedCatalog
        {
            schema = 2, product = "remote", platform = "windows", arch = "x64",
            version = AssemblyName.GetAssemblyName(Path.Combine(target, "QuietGuard.exe")).Version.ToString(3),
            files = SignedCatalog.Owned.Where(p => File.Exists(Path.Combine(target, p)))
                .Select(p => new CatalogFile { path = p, module = SignedCatalog.Owner(p), size = new FileInfo(Path.Combine(target, p)).Length, sha256 = SignedCatalog.Hash(Path.Combine(target, p)) }).ToArray()
        };
        catalog.signature = Sign(catalog.Canonical());
        File.WriteAllText(Path.Combine(target, "module-catalog.json"), Json.Serialize(catalog));
    }

    static void Release(string version, string folder)
    {
        Directory.CreateDirectory(folder);
        string installer = Path.Combine(folder, "QuietGuard-Remote.exe");
        File.Copy(Assembly.GetExecutingAssembly().Location, installer, true);
        var release = new BootstrapRelease { schema = 2, product = "remote", version = version, platform = "windows", arch = "x64", size = new FileInfo(installer).Length, sha256 = SignedCatalog.Hash(installer) };
        release.signature = Sign(release.Canonical());
        File.WriteAllText(Path.Combine(folder, "release.json"), Json.Serialize(release));
    }
}
