using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdateTests
{
    static string Release(string version)
    {
        Assert.Equal(0, Repo.Mono("\"" + Path.Combine(Repo.Root, "out", "setup", "QuietGuard-Setup.exe") + "\" release " + version + " \"" + Agent.Cloud.Releases + "\"", Repo.Root));
        return Agent.Cloud.Releases;
    }

    static string Fresh()
    {
        string folder = Repo.Install();
        UpdateManager.Stop();
        UpdateManager.Start(folder);
        return folder;
    }

    static void Check(bool manual)
    {
        UpdateManager.Check(manual);
        Repo.Until(() => !UpdateManager.Busy);
    }

    [Fact]
    public void ManualCheckDownloadsAndVerifiesTheReleaseAndOpensTheInstaller()
    {
        Release("1.2.0");
        string folder = Fresh();
        Check(true);
        Assert.Equal("v1.2.0 서명 검증 완료", UpdateManager.Status);
        Assert.True(File.Exists(Path.Combine(folder, "updates", "modular-setup.exe")) && File.Exists(Path.Combine(folder, "updates", "modular-release.json")));
        UpdateManager.OpenInstaller();
        string runs = Path.Combine(folder, "updates", "setup-runs.txt");
        Repo.Until(() => File.Exists(runs));
        Assert.Equal("--manage " + folder, File.ReadAllText(runs).Trim());
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("hash")]
    public void BadSignatureOrHashKeepsTheInstallation(string damage)
    {
        string releases = Release("1.2.0");
        if (damage == "signature")
        {
            var release = Repo.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(releases, "release.json")));
            release["signature"] = Repo.Sign("another text");
            File.WriteAllText(Path.Combine(releases, "release.json"), Repo.Json.Serialize(release));
        }
        else
        {
            byte[] installer = File.ReadAllBytes(Path.Combine(releases, "QuietGuard-Remote.exe"));
            installer[installer.Length - 1] ^= 1;
            File.WriteAllBytes(Path.Combine(releases, "QuietGuard-Remote.exe"), installer);
        }
        string folder = Fresh();
        Check(true);
        Assert.Equal("다운로드 또는 서명 검증 실패 · 기존 설치 유지", UpdateManager.Status);
        Assert.False(File.Exists(Path.Combine(folder, "updates", "modular-setup.exe")));
        Assert.False(UpdateManager.CanInstall);
    }

    [Fact]
    public void SameVersionIsUpToDate()
    {
        Release("1.1.4");
        Fresh();
        Check(true);
        Assert.Equal("최신 버전입니다.", UpdateManager.Status);
    }

    [Fact]
    public void ModeIsSavedAndOnlyKnownModesAreTaken()
    {
        string folder = Fresh();
        UpdateManager.SetMode("auto-download");
        Assert.Equal("auto-download", File.ReadAllText(Path.Combine(folder, "update-mode.txt")));
        Assert.Throws<ArgumentException>(() => UpdateManager.SetMode("always"));
        Assert.Equal("auto-download", UpdateManager.Mode);
    }

    [Fact]
    public void AutoInstallRunsTheInstallerOnlyWhileNoSessionIsActive()
    {
        Release("1.2.0");
        string folder = Fresh(), runs = Path.Combine(folder, "updates", "setup-runs.txt");
        UpdateManager.SetMode("auto-install");
        DeviceAuthorization.Permit();
        SupportAccess.End(null);
        ModuleRuntime.Get("remote").Handle(new Dictionary<string, object> { { "session", new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() } } } }, null);
        Check(false);
        Assert.False(File.Exists(Path.Combine(folder, "updates", "modular-setup.exe")));
        RemoteDesktop.StopLocal();
        Check(false);
        Assert.Equal("--apply-update " + Process.GetCurrentProcess().Id + " " + folder, File.ReadAllText(runs).Trim());
        UpdateManager.SetMode("manual");
    }

    [Fact]
    public void UpdateHealthRunStartsAndReportsHealthy()
    {
        string folder = Repo.Install(), marker = Path.Combine(folder, "updates", "update-health.txt");
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "QuietGuard.exe") + "\" --update-health") { WorkingDirectory = folder, UseShellExecute = false };
        start.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(folder, "libqgwin32.so");
        using (var run = Process.Start(start))
        {
            try { Repo.Until(() => File.Exists(marker), 60000); Assert.False(run.HasExited); }
            finally { run.Kill(); }
            Assert.Equal(run.Id + " 1.1.4", File.ReadAllText(marker));
        }
        Assert.False(Directory.Exists(Path.Combine(folder, "updates", "component-transaction")));
    }
}
