using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Repo
{
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    internal static readonly string Root = Find(AppDomain.CurrentDomain.BaseDirectory);

    static string Find(string folder)
    {
        while (!File.Exists(Path.Combine(folder, "QuietGuard.csproj"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    internal static string Temp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "qg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    // A signed install folder laid out by the installer stand-in from the build output.
    internal static string Install()
    {
        string folder = Temp();
        Assert.Equal(0, Mono(Path.Combine(Root, "out", "setup", "QuietGuard-Setup.exe") + " layout \"" + Path.Combine(Root, "out", "build") + "\" \"" + folder + "\"", Root));
        return folder;
    }

    internal static int Mono(string arguments, string folder, string input = null, int timeout = 60000)
    {
        var info = new ProcessStartInfo("mono", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true };
        if (File.Exists(Path.Combine(folder, "libqgwin32.so"))) info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(folder, "libqgwin32.so");
        using (var process = Process.Start(info))
        {
            if (input != null) process.StandardInput.WriteLine(input);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeout)) { process.Kill(); throw new TimeoutException(arguments); }
            return process.ExitCode;
        }
    }

    internal static int QuietGuard(string folder, string arguments, string input = null, int timeout = 60000)
    {
        return Mono("\"" + Path.Combine(folder, "QuietGuard.exe") + "\" " + arguments, folder, input, timeout);
    }

    // Signs as the stand-in release key does.
    internal static string Sign(string canonical)
    {
        string xml = File.ReadAllText(Path.Combine(Root, "stubs", "release-key.xml"));
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(xml.Substring(xml.IndexOf("<RSAKeyValue", StringComparison.Ordinal)));
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(canonical), "SHA256"));
        }
    }

    internal static void Until(Func<bool> condition, int timeout = 20000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition()) { Assert.True(watch.ElapsedMilliseconds < timeout, "timed out"); Thread.Sleep(100); }
    }
}

// The management cloud stand-in, stubs/server.py, on a free loopback port.
sealed class Cloud : IDisposable
{
    readonly Process server;
    internal readonly string Origin;
    internal readonly string Releases = Repo.Temp();

    internal Cloud()
    {
        server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo.Root, "stubs", "server.py") + "\" --port 0 --releases \"" + Releases + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        Origin = server.StandardOutput.ReadLine().Substring("listening ".Length);
    }

    internal Dictionary<string, object> Post(string path, object body)
    {
        using (var client = new WebClient { Encoding = Encoding.UTF8 })
            return Repo.Json.Deserialize<Dictionary<string, object>>(client.UploadString(Origin + path, Repo.Json.Serialize(body)));
    }

    internal string Code() { return (string)Post("/console/codes", new { account = "tech@example.com" })["code"]; }

    internal Dictionary<string, object> Device(string id)
    {
        using (var client = new WebClient { Encoding = Encoding.UTF8 })
            foreach (Dictionary<string, object> device in Repo.Json.Deserialize<object[]>(client.DownloadString(Origin + "/console/devices")))
                if ((string)device["deviceId"] == id) return device;
        return null;
    }

    internal string Session(string id, string session) { return (string)((Dictionary<string, object>)Device(id)["sessions"])[session]; }

    public void Dispose() { try { server.Kill(); } catch (InvalidOperationException) { } server.Dispose(); }
}

// The agent as QuietGuard.Main joins it, once per test run: a laid-out installation with the remote module
// loaded, pointed at the cloud stand-in.
static class Agent
{
    internal static readonly Cloud Cloud = new Cloud();
    internal static readonly string Folder = Repo.Install();

    static Agent()
    {
        EventHandler stop = delegate { Cloud.Dispose(); };
        AppDomain.CurrentDomain.ProcessExit += stop;
        AppDomain.CurrentDomain.DomainUnload += stop;
        ModuleRuntime.Load(Folder);
        DeviceAuthorization.Require();
        FeatureSettings.Load(Folder);
        CloudCredentials.Save("{\"origin\":\"" + Cloud.Origin + "\"}");
        AdminConnection.Start(Folder);
        AdminConnection.Stop();
    }

    internal static string Register(bool support)
    {
        return AdminConnection.Register("test-pc", Cloud.Code(), support);
    }
}

// A UI thread for the program's prompts, answering the one-time support prompt with Answer.
static class Ui
{
    internal static string Answer = "거부";

    static Ui()
    {
        var ready = new ManualResetEvent(false);
        var thread = new Thread(delegate()
        {
            global::QuietGuard.Dispatcher = new System.Windows.Forms.Control();
            var handle = global::QuietGuard.Dispatcher.Handle;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                    if (form.Text == "일회성 원격 지원")
                        foreach (System.Windows.Forms.Control control in form.Controls)
                            if (control is System.Windows.Forms.Button && control.Text == Answer) { ((System.Windows.Forms.Button)control).PerformClick(); return; }
            };
            timer.Start();
            ready.Set();
            System.Windows.Forms.Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
    }

    internal static T Invoke<T>(Func<T> action) { return (T)global::QuietGuard.Dispatcher.Invoke(action); }
}
