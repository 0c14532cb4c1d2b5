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
    internal static string Origin { get { return CloudCredentials.Origin ?? (ModuleRuntime.Product == "remote" ? "https://r.alsalix.app" : "https://m.alsalix.app"); } }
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
        request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = ConnectionRecovery.ConnectTimeoutMs;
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
        Process.Start(new ProcessStartInfo(ready, "--manage \"" + folder.TrimEnd('\\') + "\"") { UseShellExecute = true });
    }
}
