using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RecoveryTests
{
    static string Folder(bool enabled, bool paused)
    {
        string folder = Repo.Temp();
        File.WriteAllText(Path.Combine(folder, "recovery.json"), Repo.Json.Serialize(new { enabled, paused }));
        return folder;
    }

    [Fact]
    public void PendingInstallIsAJournalWithoutItsCommitMark()
    {
        string folder = Repo.Temp(), tx = Path.Combine(folder, "updates", "component-transaction");
        Directory.CreateDirectory(tx);
        Assert.False(StartupRecovery.HasPendingInstall(folder));
        File.WriteAllText(Path.Combine(tx, "journal.json"), "{}");
        Assert.True(StartupRecovery.HasPendingInstall(folder));
        File.WriteAllText(Path.Combine(tx, "committed"), "ok");
        Assert.False(StartupRecovery.HasPendingInstall(folder));
    }

    [Fact]
    public void ScheduledStartNeedsEnabledUnpausedRecoveryAndTheFreeChangeLock()
    {
        FileStream held, second;
        Assert.False(StartupRecovery.TryBeginScheduled(Repo.Temp(), out held));
        Assert.False(StartupRecovery.TryBeginScheduled(Folder(true, true), out held));
        string folder = Folder(true, false);
        Assert.True(StartupRecovery.TryBeginScheduled(folder, out held));
        Assert.False(StartupRecovery.TryBeginScheduled(folder, out second));
        held.Dispose();
        Assert.True(StartupRecovery.TryBeginScheduled(folder, out second));
        second.Dispose();
        Directory.CreateDirectory(Path.Combine(folder, "updates", "component-transaction"));
        File.WriteAllText(Path.Combine(folder, "updates", "component-transaction", "journal.json"), "{}");
        Assert.False(StartupRecovery.RecoveryAllowedFor(folder));
    }

    [Fact]
    public void StopAndScheduledStartLeaveARecoveryThatWasNeverEnabledAlone()
    {
        string folder = Repo.Install();
        StartupRecovery.PauseStoppedInstallation(folder);
        Assert.Equal(0, Repo.QuietGuard(folder, "--stop", timeout: 20000));
        Assert.Equal(0, Repo.QuietGuard(folder, "--recover-if-needed", timeout: 20000));
        Assert.False(File.Exists(Path.Combine(folder, "recovery.json")));
    }

    [Fact]
    public void EnabledRecoveryPausesOnExitAndResumesOnAnUnscheduledStart()
    {
        string enabled = Folder(true, false), before = File.ReadAllText(Path.Combine(enabled, "recovery.json"));
        Assert.ThrowsAny<Exception>(() => StartupRecovery.PauseStoppedInstallation(enabled));
        Assert.Equal(before, File.ReadAllText(Path.Combine(enabled, "recovery.json")));
        string paused = Folder(true, true);
        StartupRecovery.Start(paused, true, false);
        StartupRecovery.Start(paused, false, true);
        Assert.ThrowsAny<Exception>(() => StartupRecovery.Tick());
        Assert.ThrowsAny<Exception>(() => StartupRecovery.Start(paused, false, false));
        StartupRecovery.Start(Folder(false, false), false, false);
        StartupRecovery.PauseForExit();
    }

    [Fact]
    public void RecoveryWindowShowsTheSchedulerErrorAndTurningOnChangesNothing()
    {
        string folder = Repo.Temp();
        StartupRecovery.Start(folder, false, false);
        Exception error = Assert.ThrowsAny<Exception>(() => StartupRecovery.Inspect());
        Assert.ThrowsAny<Exception>(() => StartupRecovery.SetEnabled(true));
        Assert.False(File.Exists(Path.Combine(folder, "recovery.json")));
        string[] texts = Ui.Invoke(() => { using (var window = new RecoveryWindow()) return Texts(window).ToArray(); });
        Assert.Contains(error.Message, texts);
    }

    static System.Collections.Generic.IEnumerable<string> Texts(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            yield return control.Text;
            foreach (string text in Texts(control)) yield return text;
        }
    }

    [Fact]
    public void TaskOwnershipAcceptsItsOwnXmlAndRefusesAnEditedOne()
    {
        string exe = Path.Combine(Repo.Temp(), "QuietGuard.exe"), sid = "S-1-5-21-1-2-3-1001";
        string recovery = RecoveryTask.Xml(exe, sid, DateTime.Now);
        Assert.True(RecoveryTask.IsOwned(recovery, exe, sid));
        Assert.False(RecoveryTask.IsOwned(recovery.Replace("--recover-if-needed", "--other"), exe, sid));
        Assert.False(RecoveryTask.IsOwned(recovery, exe + ".old", sid));
        string host = AdminHost.TaskXml(exe, sid, true);
        Assert.True(AdminHost.OwnedTask(host, exe, sid));
        Assert.False(AdminHost.OwnedTask(host.Replace("HighestAvailable", "LeastPrivilege"), exe, sid));
        Assert.False(AdminHost.OwnedTask(host, exe, "S-1-5-21-1-2-3-1002"));
    }
}
