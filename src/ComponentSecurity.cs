/*
 * Parses and checks signed JSON release descriptions for a Windows x64 install: a catalog listing
 * each installable file with its owning module, size and SHA-256, and a single-file bootstrap
 * release record. Each Parse deserializes the text and rejects any field outside fixed allowed
 * values. It then rebuilds a canonical newline-separated string and verifies its RSA SHA-256
 * signature against a public key embedded as a manifest resource. Owner maps each fixed relative
 * path to its module, and the catalog rules use it to demand every file of a listed module. After
 * parsing, VerifyFile, VerifyModule and Verify compare files on disk by length and lowercase hex
 * hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

/// <summary>
/// One catalog entry; the public field names are the JSON keys JavaScriptSerializer fills, so
/// renaming a field stops it being read.
/// </summary>
internal sealed class CatalogFile
{
    public string path;
    public string module;
    public string sha256;
    public long size;
}

internal sealed class SignedCatalog
{
    public int schema;
    public string product;
    public string version;
    public string platform;
    public string arch;
    public string signature;
    public CatalogFile[] files;

    /// <summary>
    /// Builds the exact text the signature covers: a header line, the five header fields one per
    /// line, then one tab-separated line per file. Files are sorted by path with ordinal
    /// comparison, so the order of entries in the JSON does not change the signed bytes. Any change
    /// to this layout makes previously made signatures fail to verify.
    /// </summary>
    internal string Canonical()
    {
        StringBuilder builder = new StringBuilder("QuietGuard-catalog-v2\n");
        builder.Append(schema + "\n" + product + "\n" + version + "\n" + platform + "\n" + arch + "\n");
        foreach (CatalogFile file in files.OrderBy(f => f.path, StringComparer.Ordinal))
        {
            // Size is formatted with the invariant culture so the signed digits do not depend on
            // the machine's regional settings; every line ends in the same literal last field
            // whatever the entry's module.
            builder.Append(file.module + "\t" + file.path + "\t" + file.size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + file.sha256 + "\tcore\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Owner derives each module's DLL name from these names, and Parse walks them to require
    /// complete modules.
    /// </summary>
    internal static readonly string[] Modules = { "remote", "pc", "printer", "network", "files", "maintenance" };
    /// <summary>
    /// Every path a catalog may list; its length (13) also caps how many entries a catalog may
    /// have.
    /// </summary>
    internal static readonly string[] Owned = new string[] { "QuietGuard.exe", "QuietGuard.HostService.exe", "QuietGuard.ico", "FONT-LICENSE.txt", "QuietGuard.Remote.dll", "media/qgmedia.dll", "media/datachannel.dll", "media/THIRD-PARTY-NOTICES.txt", "QuietGuard.Pc.dll", "QuietGuard.Printer.dll", "QuietGuard.Network.dll", "QuietGuard.Files.dll", "QuietGuard.Maintenance.dll" };

    internal static SignedCatalog Read(string path, string product)
    {
        // Size is checked on disk before reading so an oversized file is never loaded; Parse
        // repeats the 65536 limit on the text.
        if (new FileInfo(path).Length > 65536) throw new IOException("설치 목록이 너무 큽니다.");
        return Parse(File.ReadAllText(path), product);
    }

    internal static SignedCatalog Parse(string text, string product)
    {
        if (text.Length > 65536) throw new IOException("설치 목록이 너무 큽니다.");
        SignedCatalog catalog = new JavaScriptSerializer().Deserialize<SignedCatalog>(text);
        Version version;
        if (catalog == null || catalog.schema != 2 || catalog.product != product || !(new[] { "remote", "multi" }.Contains(catalog.product)) ||
            !Version.TryParse(catalog.version, out version) || version.ToString(3) != catalog.version || catalog.platform != "windows" || catalog.arch != "x64" ||
            catalog.files == null || catalog.files.Length < 3 || catalog.files.Length > Owned.Length)
            throw new IOException("서명된 설치 목록 형식 오류");
        // Case-insensitive, so two entries differing only in letter case count as duplicates and
        // are rejected.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (CatalogFile file in catalog.files)
        {
            // Each entry must name a listed path once, be 1 byte to 64 MiB (67108864), carry a
            // 64-character lowercase hex hash, and claim the module Owner gives its path; a remote
            // product may hold only core and remote files.
            if (file == null || !Owned.Contains(file.path) || !seen.Add(file.path) || file.size < 1 || file.size > 67108864 ||
                !Regex.IsMatch(file.sha256 ?? "", @"\A[a-f0-9]{64}\z") || Owner(file.path) != file.module || ((catalog.product == "remote") && file.module != "core" && file.module != "remote"))
                throw new IOException("설치 파일 소유권 오류");
        }
        // These three core files are mandatory; the host service executable is core-owned but may
        // be absent.
        foreach (string core in new[] { "QuietGuard.exe", "QuietGuard.ico", "FONT-LICENSE.txt" })
            if (!seen.Contains(core)) throw new IOException("코어 파일 누락");
        // For each module that has at least one entry, every path Owner assigns to it must be
        // present; listing the remote DLL, for instance, also requires both media DLLs and the
        // notices file. Core is not in Modules, so it is not checked here.
        foreach (string module in Modules)
        {
            if (!catalog.files.Any(f => f.module == module)) continue;
            foreach (string owned in Owned.Where(p => Owner(p) == module))
                if (!seen.Contains(owned)) throw new IOException("모듈 파일 누락");
        }
        if (catalog.product == "remote" && !catalog.files.Any(f => f.module == "remote")) throw new IOException("원격 모듈 누락");
        // The signature is checked last, after the cheaper structural checks; the public key is
        // read as RSA XML from the embedded resource.
        using (Stream key = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuietGuard.Update.PublicKey"))
        {
            if (key == null) throw new IOException("검증 공개키가 없습니다.");
            using (StreamReader reader = new StreamReader(key))
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being stored in a key container.
                provider.PersistKeyInCsp = false;
                provider.FromXmlString(reader.ReadToEnd());
                // The signature covers only the UTF-8 bytes of Canonical() hashed with SHA-256, so
                // fields left out of Canonical are not protected by it.
                if (!provider.VerifyData(Encoding.UTF8.GetBytes(catalog.Canonical()), "SHA256", Convert.FromBase64String(catalog.signature)))
                    throw new IOException("배포 서명이 일치하지 않습니다.");
            }
        }
        return catalog;
    }

    /// <summary>
    /// Fixed paths map to core or remote; for the other modules the DLL name is the module name
    /// with its first letter upper-cased, e.g. "printer" gives "QuietGuard.Printer.dll". Unknown
    /// paths return null.
    /// </summary>
    internal static string Owner(string path)
    {
        if (path == "QuietGuard.exe" || path == "QuietGuard.HostService.exe" || path == "QuietGuard.ico" || path == "FONT-LICENSE.txt") return "core";
        if (path == "QuietGuard.Remote.dll" || path == "media/qgmedia.dll" || path == "media/datachannel.dll" || path == "media/THIRD-PARTY-NOTICES.txt") return "remote";
        foreach (string module in Modules)
        {
            string suffix = module == "pc" ? "Pc" : char.ToUpperInvariant(module[0]) + module.Substring(1);
            if (path == "QuietGuard." + suffix + ".dll") return module;
        }
        return null;
    }

    /// <summary>
    /// Produces lowercase hex without dashes, the same form the catalog's sha256 regex demands, so
    /// values compare with plain string equality.
    /// </summary>
    internal static string Hash(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Rejects a missing file, a reparse point, a length mismatch or a hash mismatch; the || order
    /// means the file is hashed only after its length matches.
    /// </summary>
    internal void VerifyFile(string folder, CatalogFile file)
    {
        string full = Path.Combine(folder, file.path);
        if (!File.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0 ||
            new FileInfo(full).Length != file.size || Hash(full) != file.sha256)
            throw new IOException("설치 파일 검증 실패: " + file.path);
    }

    internal void VerifyModule(string folder, string module)
    {
        CatalogFile[] owned = files.Where(f => f.module == module).ToArray();
        // A module with no catalog entries is an error rather than a vacuous success.
        if (owned.Length == 0) throw new IOException("서명 목록에 모듈이 없습니다.");
        foreach (CatalogFile file in owned) VerifyFile(folder, file);
    }
}

/// <summary>
/// Signed description of a single downloadable file, checked the same way as the catalog.
/// </summary>
internal sealed class BootstrapRelease
{
    public int schema;
    public string product;
    public string version;
    public string platform;
    public string arch;
    public string sha256;
    public string signature;
    public long size;

    internal string Canonical()
    {
        // Uses a different first line from the catalog's canonical text, so a signature made over
        // one form does not verify as the other.
        return "QuietGuard-bootstrap-v2\n" + schema + "\n" + product + "\n" + version + "\n" +
            platform + "\n" + arch + "\n" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + sha256 + "\ncore\n";
    }

    internal static BootstrapRelease Parse(string text, string product)
    {
        // Limit is 8192 characters of JSON; null text is rejected with the same error.
        if (text == null || text.Length > 8192) throw new IOException("배포 정보 크기 오류");
        BootstrapRelease release = new JavaScriptSerializer().Deserialize<BootstrapRelease>(text);
        Version version;
        if (release == null || release.schema != 2 || release.product != product || (product != "remote" && product != "multi") ||
            release.platform != "windows" || release.arch != "x64" || !Version.TryParse(release.version, out version) ||
            version.ToString(3) != release.version || release.size < 1 || release.size > 67108864 ||
            !Regex.IsMatch(release.sha256 ?? "", @"\A[a-f0-9]{64}\z"))
            throw new IOException("배포 형식 오류");
        using (Stream key = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuietGuard.Update.PublicKey"))
        using (StreamReader reader = new StreamReader(key))
        using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider())
        {
            provider.PersistKeyInCsp = false;
            provider.FromXmlString(reader.ReadToEnd());
            if (!provider.VerifyData(Encoding.UTF8.GetBytes(release.Canonical()), "SHA256", Convert.FromBase64String(release.signature)))
                throw new IOException("배포 서명 오류");
        }
        return release;
    }

    /// <summary>
    /// Compares length first, then the hash, against the signed values.
    /// </summary>
    internal void Verify(string path)
    {
        if (new FileInfo(path).Length != size || SignedCatalog.Hash(path) != sha256) throw new IOException("설치 파일 해시 오류");
    }
}
