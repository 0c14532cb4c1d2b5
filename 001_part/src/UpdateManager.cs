using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class BootstrapRelease
{
    public int schema; public string product; public string version; public string platform; public string arch; public string sha256; public string signature; public long size;
    internal string Canonical()
    {
        return "QuietGuard-bootstrap-v2\n" + schema + "\n" + product + "\n" + version + "\n" + platform + "\n" + arch + "\n" +
            size.ToString(CultureInfo.InvariantCulture) + "\n" + sha256 + "\ncore\n";
    }
    internal static BootstrapRelease Parse(string text, string product)
    {
        if (text == null || text.Length > 8192) throw new IOException("배포 정보 크기 오류");
        var release = new JavaScriptSerializer().Deserialize<BootstrapRelease>(text);
        Version parsed;
        if (release == null || release.schema != 2 || release.product != product ||
            (product != "remote" && product != "multi") ||
            release.platform != "windows" || release.arch != "x64" ||
            !Version.TryParse(release.version, out parsed) || parsed.ToString(3) != release.version ||
            release.size < 1 || release.size > 64L * 1024 * 1024 ||
            !Regex.IsMatch(release.sha256 ?? "", @"\A[a-f0-9]{64}\z"))
            throw new IOException("배포 형식 오류");
        using (Stream keyStream = typeof(UpdateManager).Assembly.GetManifestResourceStream("QuietGuard.Update.PublicKey"))
        using (var reader = new StreamReader(keyStream))
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd());
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(release.Canonical()), "SHA256", Convert.FromBase64String(release.signature)))
                throw new IOException("배포 서명 오류");
        }
        return release;
    }
    internal void Verify(string path)
    {
        if (new FileInfo(path).Length != size || SignedCatalog.Hash(path) != sha256) throw new IOException("설치 파일 해시 오류");
    }
}

internal static class UpdateManager
{
    static string folder, ready;
    static System.Threading.Timer timer;
    static int busy;
    static volatile bool stopped;
    static string mode = "manual", status = "업데이트 확인 전";
    static BootstrapRelease release;
    internal static bool Auto { get { return mode != "manual"; } }
    internal static string Mode { get { return mode; } }
    internal static bool Busy { get { return Interlocked.CompareExchange(ref busy, 0, 0) != 0; } }
    internal static string Status { get { return status; } }
    internal static bool CanInstall { get { return ready != null && !Busy && !stopped; } }
    static string Origin { get { return ModuleRuntime.Product == "remote" ? "https://r.alsalix.app" : "https://m.alsalix.app"; } }
    internal static void Start(string root)
    {
        folder = root;
        try { var m = File.ReadAllText(Path.Combine(root, "update-mode.txt")).Trim(); if (m == "auto-download" || m == "auto-install") mode = m; }
        catch { }
        stopped = false;
        timer = new System.Threading.Timer(delegate { if (Auto) Check(false); }, null, 60000, 6 * 60 * 60000);
    }
    internal static void Stop() { stopped = true; if (timer != null) timer.Dispose(); }
    internal static void SetMode(string value)
    {
        if (value != "manual" && value != "auto-download" && value != "auto-install") throw new ArgumentException();
        ComponentTransaction.Atomic(Path.Combine(folder, "update-mode.txt"), value); mode = value;
    }
    internal static void Check(bool manual)
    {
        if (stopped || folder == null || (!manual && (!Auto || RemoteDesktop.Active)) || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                ready = null; status = "서명된 제품 업데이트 확인 중";
                string d = Path.Combine(folder, "updates"); Directory.CreateDirectory(d);
                string payload = FetchText("/release.json", 8192);
                var parsed = BootstrapRelease.Parse(payload, ModuleRuntime.Product);
                if (new Version(parsed.version) <= new Version(AppVersion.Current)) { status = "최신 버전입니다."; return; }
                string installer = Path.Combine(d, "modular-setup.exe"), temp = installer + ".part";
                try
                {
                    Download("/QuietGuard-" + (ModuleRuntime.Product == "remote" ? "Remote" : "Multi") + ".exe", temp, parsed.size);
                    parsed.Verify(temp);
                    if (File.Exists(installer)) File.Replace(temp, installer, null); else File.Move(temp, installer);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                if (stopped) return;
                ComponentTransaction.Atomic(Path.Combine(d, "modular-release.json"), payload);
                release = parsed; ready = installer; status = "v" + parsed.version + " 서명 검증 완료";
                string attempt = Path.Combine(d, "last-modular-attempt.txt");
                if (!manual && mode == "auto-install" && DeviceAuthorization.Allowed && !SupportAccess.Exists &&
                    !Directory.Exists(Path.Combine(d, "component-transaction")) &&
                    (!File.Exists(attempt) || File.ReadAllText(attempt) != parsed.version) && RemoteDesktop.TryReserveUpdate())
                    try
                    {
                        if (stopped || mode != "auto-install" || RemoteDesktop.Active) return;
                        parsed.Verify(installer);
                        ComponentTransaction.Atomic(attempt, parsed.version);
                        using (var process = Process.Start(new ProcessStartInfo(installer, "--apply-update " + Process.GetCurrentProcess().Id + " \"" + folder.TrimEnd('\\') + "\"") { UseShellExecute = false, WorkingDirectory = d }) ?? throw new IOException())
                            process.WaitForExit();
                    }
                    finally { RemoteDesktop.EndUpdate(); }
            }
            catch { status = "다운로드 또는 서명 검증 실패 · 기존 설치 유지"; }
            finally { Interlocked.Exchange(ref busy, 0); }
        });
    }
    static HttpWebResponse Response(string path)
    {
        if (stopped) throw new OperationCanceledException();
        var request = (HttpWebRequest)WebRequest.Create(Origin + path);
        request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = 15000;
        var response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException(); }
        return response;
    }
    static string FetchText(string path, int max)
    {
        using (var response = Response(path)) using (var stream = response.GetResponseStream()) using (var output = new MemoryStream())
        {
            var buffer = new byte[4096]; int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + count > max) throw new IOException(); output.Write(buffer, 0, count); }
            return new UTF8Encoding(false, true).GetString(output.ToArray());
        }
    }
    static void Download(string path, string target, long size)
    {
        using (var response = Response(path)) using (var stream = response.GetResponseStream()) using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[65536]; int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (stopped || output.Length + count > size) throw new IOException(); output.Write(buffer, 0, count); }
            output.Flush(true);
        }
    }
    internal static void OpenInstaller()
    {
        if (!CanInstall) throw new IOException("업데이트를 먼저 확인하세요.");
        release.Verify(ready);
        var start = new ProcessStartInfo(ready, "--manage \"" + folder.TrimEnd('\\') + "\"") { UseShellExecute = true };
        Process.Start(start);
    }
}

internal static class ComponentTransaction
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal static readonly string[] Owned = SignedCatalog.Owned.Concat(new[] { "module-catalog.json", "installation.json", "QuietGuard.Components.exe" }).ToArray();
    internal static void Atomic(string path, string text)
    {
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".new";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    internal static void SafeRoot(string folder)
    {
        folder = Path.GetFullPath(folder);
        for (var d = new DirectoryInfo(folder); d != null; d = d.Parent) if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 폴더에는 설치할 수 없습니다.");
    }
    internal static Dictionary<string, object> NextEpoch(string folder, Dictionary<string, object> before, Dictionary<string, object> attempted = null)
    {
        string path = Path.Combine(folder, "component-state.json");
        var current = File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
        string id = before == null ? (current == null ? (attempted == null ? Guid.NewGuid().ToString() : (string)attempted["installationId"]) : (string)current["installationId"]) : (string)before["installationId"];
        Guid parsed; if (!Guid.TryParse(id, out parsed) || (current != null && !Equals(current["installationId"], id)) || (attempted != null && !Equals(attempted["installationId"], id))) throw new IOException("설치 정체성 복구 정보가 다릅니다.");
        int generation = Math.Max(current == null ? 0 : Convert.ToInt32(current["generation"]), Math.Max(before == null ? 0 : Convert.ToInt32(before["generation"]), attempted == null ? 0 : Convert.ToInt32(attempted["generation"])));
        var next = new Dictionary<string, object> { { "installationId", id }, { "generation", checked(generation + 1) } };
        Atomic(path, Json.Serialize(next));
        return next;
    }
    internal static void Recover(string folder)
    {
        string tx = Path.Combine(folder, "updates", "component-transaction");
        if (!Directory.Exists(tx)) return; SafeRoot(tx);
        if (File.Exists(Path.Combine(tx, "committed"))) { try { Directory.Delete(tx, true); } catch (IOException) { } return; }
        string journal = Path.Combine(tx, "journal.json");
        if (!File.Exists(journal)) throw new IOException("불완전한 설치 백업을 확인하세요.");
        var state = Json.Deserialize<Dictionary<string, bool>>(File.ReadAllText(journal));
        if (state.Keys.Any(k => !Owned.Contains(k)) || Owned.Any(k => !state.ContainsKey(k) && k != "QuietGuard.HostService.exe")) throw new IOException("설치 복구 목록 오류");
        string iPath = Path.Combine(folder, "installation.json"), iTemp = Path.Combine(tx, "installation.json");
        var current = File.Exists(iPath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(iPath)) : null;
        var backup = state["installation.json"] ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(iTemp)) : null;
        var epoch = current != null || backup != null ? NextEpoch(folder, backup, current) : null;
        foreach (var entry in state)
        {
            string dest = Path.Combine(folder, entry.Key), source = Path.Combine(tx, entry.Key); SafeRoot(Path.GetDirectoryName(dest));
            if (entry.Value) { if (!File.Exists(source) || (File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("복구 파일 누락"); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(source, dest, true); }
            else if (File.Exists(dest)) File.Delete(dest);
        }
        if (backup != null && epoch != null) { backup["generation"] = epoch["generation"]; Atomic(iPath, Json.Serialize(backup)); }
        Directory.Delete(tx, true);
    }
    internal static void Apply(string folder, string stage, Func<bool> healthy)
    {
        folder = Path.GetFullPath(folder); SafeRoot(folder); SafeRoot(stage); Directory.CreateDirectory(folder); Recover(folder);
        string tx = Path.Combine(folder, "updates", "component-transaction"); Directory.CreateDirectory(tx);
        var state = new Dictionary<string, bool>();
        try
        {
            foreach (string name in Owned)
            {
                string dest = Path.Combine(folder, name); SafeRoot(Path.GetDirectoryName(dest)); bool existed = File.Exists(dest); state[name] = existed;
                if (existed) { if ((File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) throw new IOException("설치 대상 연결 파일 거부"); string backup = Path.Combine(tx, name); Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(dest, backup); }
            }
            Atomic(Path.Combine(tx, "journal.json"), Json.Serialize(state));
        }
        catch { if (!File.Exists(Path.Combine(tx, "journal.json"))) Directory.Delete(tx, true); throw; }
        try
        {
            foreach (string name in Owned)
            {
                string source = Path.Combine(stage, name), dest = Path.Combine(folder, name);
                if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(source, dest, true); }
                else if (File.Exists(dest)) File.Delete(dest);
            }
            if (!healthy()) throw new IOException("새 설치본 상태 확인 실패");
            Atomic(Path.Combine(tx, "committed"), "ok");
        }
        catch { Recover(folder); throw; }
        try { Directory.Delete(tx, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
