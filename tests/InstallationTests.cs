using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class InstallationTests
{
    static SignedCatalog Catalog(string folder)
    {
        return Repo.Json.Deserialize<SignedCatalog>(File.ReadAllText(Path.Combine(folder, "module-catalog.json")));
    }

    static string Signed(SignedCatalog catalog)
    {
        catalog.signature = Repo.Sign(catalog.Canonical());
        return Repo.Json.Serialize(catalog);
    }

    [Fact]
    public void VerifyInstallationAcceptsTheLaidOutFolderAndRefusesAChangedByteOrSignature()
    {
        string folder = Repo.Install();
        Assert.Equal(0, Repo.QuietGuard(folder, "--verify-installation"));
        string dll = Path.Combine(folder, "QuietGuard.Remote.dll");
        byte[] original = File.ReadAllBytes(dll), changed = (byte[])original.Clone();
        changed[changed.Length / 2] ^= 1;
        File.WriteAllBytes(dll, changed);
        Assert.Equal(1, Repo.QuietGuard(folder, "--verify-installation"));
        File.WriteAllBytes(dll, original);
        var catalog = Catalog(folder);
        catalog.signature = Repo.Sign("another text");
        File.WriteAllText(Path.Combine(folder, "module-catalog.json"), Repo.Json.Serialize(catalog));
        Assert.Equal(1, Repo.QuietGuard(folder, "--verify-installation"));
    }

    [Theory]
    [InlineData("version")]
    [InlineData("module")]
    [InlineData("generation")]
    public void LoadRefusesAnotherCoreVersionAModuleOtherThanRemoteOrADamagedReceipt(string damage)
    {
        string folder = Repo.Install();
        string receipt = Path.Combine(folder, "installation.json");
        var installation = Repo.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(receipt));
        if (damage == "version")
        {
            var catalog = Catalog(folder);
            catalog.version = "1.1.5";
            File.WriteAllText(Path.Combine(folder, "module-catalog.json"), Signed(catalog));
        }
        if (damage == "module") installation["modules"] = new[] { "pc" };
        if (damage == "generation") installation["generation"] = 0;
        File.WriteAllText(receipt, Repo.Json.Serialize(installation));
        Assert.Equal(1, Repo.QuietGuard(folder, "--verify-installation"));
    }

    [Fact]
    public void ConfigureCloudSavesAnHttpOriginAndRefusesABadLine()
    {
        string folder = Repo.Install(), saved = Path.Combine(folder, "cloud.json");
        Assert.Equal(0, Repo.QuietGuard(folder, "--configure-cloud", "{\"origin\":\"http://127.0.0.1:8765/ignored\"}"));
        Assert.Equal("http://127.0.0.1:8765", Repo.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(saved))["origin"]);
        Assert.Equal(1, Repo.QuietGuard(folder, "--configure-cloud", "{\"origin\":\"ftp://127.0.0.1\"}"));
        Assert.Equal(1, Repo.QuietGuard(folder, "--configure-cloud", "origin=http://127.0.0.1"));
        Assert.Contains("http://127.0.0.1:8765", File.ReadAllText(saved));
    }

    [Theory]
    [InlineData("owner", "설치 파일 소유권 오류")]
    [InlineData("partial module", "모듈 파일 누락")]
    [InlineData("core", "코어 파일 누락")]
    [InlineData("signature", "배포 서명이 일치하지 않습니다.")]
    public void ParseRefusesWrongOwnershipMissingFilesAndABadSignature(string damage, string message)
    {
        var catalog = Catalog(Repo.Install());
        var files = catalog.files.ToList();
        if (damage == "owner") files.First(f => f.path == "QuietGuard.Remote.dll").module = "core";
        if (damage == "partial module") files.RemoveAll(f => f.path == "media/datachannel.dll");
        if (damage == "core") files.RemoveAll(f => f.path == "FONT-LICENSE.txt");
        catalog.files = files.ToArray();
        string text = Signed(catalog);
        if (damage == "signature") text = text.Replace("\"size\":" + files[0].size, "\"size\":" + (files[0].size + 1));
        Assert.Equal(message, Assert.Throws<IOException>(() => SignedCatalog.Parse(text, "remote")).Message);
    }

    [Fact]
    public void ApplyCommitsAHealthyStageAndRollsBackAnUnhealthyOne()
    {
        string folder = Repo.Temp(), stage = Repo.Temp();
        File.WriteAllText(Path.Combine(folder, "QuietGuard.exe"), "old");
        File.WriteAllText(Path.Combine(folder, "FONT-LICENSE.txt"), "licence");
        string receipt = Repo.Json.Serialize(new Dictionary<string, object> { { "installationId", Guid.NewGuid().ToString() }, { "generation", 1 }, { "product", "remote" }, { "modules", new[] { "remote" } } });
        File.WriteAllText(Path.Combine(folder, "installation.json"), receipt);
        File.WriteAllText(Path.Combine(stage, "QuietGuard.exe"), "new");
        File.WriteAllText(Path.Combine(stage, "installation.json"), receipt);
        ComponentTransaction.Apply(folder, stage, () => true);
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "QuietGuard.exe")));
        Assert.False(File.Exists(Path.Combine(folder, "FONT-LICENSE.txt")));
        Assert.False(Directory.Exists(Path.Combine(folder, "updates", "component-transaction")));

        File.WriteAllText(Path.Combine(stage, "QuietGuard.exe"), "broken");
        File.Delete(Path.Combine(stage, "installation.json"));
        Assert.Throws<IOException>(() => ComponentTransaction.Apply(folder, stage, () => false));
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "QuietGuard.exe")));
        var restored = Repo.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "installation.json")));
        Assert.Equal(2, restored["generation"]);
        Assert.False(StartupRecovery.HasPendingInstall(folder));

        // A backup that can't be deleted after the commit keeps the marker: Recover then only cleans up.
        string journal = Path.Combine(folder, "updates", "component-transaction"), locked = "\"" + Path.Combine(journal, "QuietGuard.exe") + "\"";
        File.WriteAllText(Path.Combine(stage, "QuietGuard.exe"), "newer");
        try
        {
            ComponentTransaction.Apply(folder, stage, () => Process.Start("chattr", "+i " + locked).WaitForExit(60000));
            ComponentTransaction.Recover(folder);
            Assert.True(File.Exists(Path.Combine(journal, "committed")));
        }
        finally { Process.Start("chattr", "-i " + locked).WaitForExit(60000); }
        ComponentTransaction.Recover(folder);
        Assert.Equal("newer", File.ReadAllText(Path.Combine(folder, "QuietGuard.exe")));
        Assert.False(Directory.Exists(journal));
    }

    [Fact]
    public void JournalKeepsKnownEventsAndCleanFieldsForItsDeviceUntilAcknowledged()
    {
        var journal = new ConnectionJournal(Repo.Temp());
        string device = Guid.NewGuid().ToString(), session = Guid.NewGuid().ToString();
        journal.UseDevice(device);
        int before = journal.PendingCount;
        journal.Record("made_up_event");
        journal.Record("health", new Dictionary<string, object> { { "deviceScope", Guid.NewGuid().ToString() } });
        Assert.Equal(before, journal.PendingCount);
        journal.Record("heartbeat_ok", new Dictionary<string, object> { { "code", "ok_1" }, { "stage", "has spaces" }, { "sessionId", session }, { "connectionId", "not-a-guid" }, { "bytes", 12 }, { "secret", "x" } });
        var entry = (Dictionary<string, object>)journal.Batch(device).Last();
        Assert.Equal("ok_1", entry["code"]);
        Assert.Equal(session, entry["sessionId"]);
        Assert.Equal(12, entry["bytes"]);
        Assert.Equal(device, entry["deviceScope"]);
        Assert.False(entry.ContainsKey("stage") || entry.ContainsKey("connectionId") || entry.ContainsKey("secret"));
        journal.Acknowledge(new object[] { entry["eid"] });
        Assert.DoesNotContain(journal.Batch(device), item => ((Dictionary<string, object>)item)["eid"].Equals(entry["eid"]));
        journal.Close();
    }
}
