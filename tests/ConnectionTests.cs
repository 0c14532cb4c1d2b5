using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class ConnectionTests
{
    static string DeviceId { get { return (string)AdminConnection.Configuration()["deviceId"]; } }

    static string Request(string device)
    {
        return (string)Agent.Cloud.Post("/console/sessions", new { deviceId = device })["id"];
    }

    static string Persistent()
    {
        SupportAccess.End(null);
        Agent.Register(false);
        FeatureSettings.Save(new FeatureConfig());
        Assert.True(AdminConnection.Heartbeat());
        return DeviceId;
    }

    [Fact]
    public void PersistentRegistrationIsSavedAndAuthorisedByTheCloudAndItsCodeWorksOnce()
    {
        SupportAccess.End(null);
        string code = Agent.Cloud.Code();
        Assert.Equal("test-pc", AdminConnection.Register("test-pc", code, false));
        Assert.True(File.Exists(Path.Combine(Agent.Folder, "connection.json")));
        Assert.True(AdminConnection.HasPersistentRegistration());
        Assert.False(DeviceAuthorization.Allowed);
        Assert.True(AdminConnection.Heartbeat());
        Assert.True(DeviceAuthorization.Allowed);
        Assert.Equal(1, Agent.Cloud.Device(DeviceId)["heartbeats"]);
        Assert.Equal("등록 코드가 올바르지 않거나 이미 사용됐습니다.", Assert.Throws<IOException>(() => AdminConnection.Register("test-pc", code, false)).Message);
    }

    [Fact]
    public void PersistentSessionStartsWithoutAPromptWhileRemoteIsOnAndEndsOnDisconnect()
    {
        string device = Persistent(), session = Request(device);
        AdminConnection.Heartbeat();
        Assert.True(RemoteDesktop.Active);
        AdminConnection.Heartbeat();
        Assert.Equal("active", Agent.Cloud.Session(device, session));
        RemoteDesktop.StopLocal();
        AdminConnection.Heartbeat();
        Assert.Equal("ended", Agent.Cloud.Session(device, session));
    }

    [Fact]
    public void FeatureUpdateIsAppliedOnceAndThenRefusesSessions()
    {
        string device = Persistent();
        Agent.Cloud.Post("/console/features", new { deviceId = device, features = new { remote = false } });
        AdminConnection.Heartbeat();
        Assert.Contains("\"remote\":false", File.ReadAllText(Path.Combine(Agent.Folder, "features.json")));
        Assert.False(FeatureSettings.Current.remote);
        string session = Request(device);
        AdminConnection.Heartbeat();
        Assert.False(RemoteDesktop.Active);
        AdminConnection.Heartbeat();
        Assert.Equal(1, Agent.Cloud.Device(device)["appliedRevision"]);
        Assert.Equal("denied", Agent.Cloud.Session(device, session));
        FeatureSettings.Save(new FeatureConfig());
        AdminConnection.Heartbeat();
        Assert.True(FeatureSettings.Current.remote);
    }

    [Fact]
    public void WithdrawnApprovalDeniesTheDevice()
    {
        string device = Persistent();
        Agent.Cloud.Post("/console/approval", new { deviceId = device, allowed = false });
        AdminConnection.Heartbeat();
        Assert.False(DeviceAuthorization.Allowed);
        Assert.False(FeatureSettings.Current.remote);
    }

    [Fact]
    public void DiagnosticsAreUploadedWithTheFingerprintAndLeaveTheJournalOnceAcknowledged()
    {
        string device = Persistent();
        var sent = ConnectionDiagnostics.Batch(device).Select(item => ((Dictionary<string, object>)item)["eid"]).ToList();
        Assert.NotEmpty(sent);
        AdminConnection.Heartbeat();
        Assert.True((int)Agent.Cloud.Device(device)["logsReceived"] >= sent.Count);
        Assert.DoesNotContain(ConnectionDiagnostics.Batch(device), item => sent.Contains(((Dictionary<string, object>)item)["eid"]));
    }

    [Fact]
    public void LocalRevokeKeepsSettingsAndStopsHeartbeats()
    {
        string device = Persistent();
        Assert.Equal("이 PC에서 연결 권한을 해제했습니다. 설정과 기록은 보존됩니다.", AdminConnection.RevokeLocal());
        Assert.True(AdminConnection.LocalRevoked);
        Assert.False(AdminConnection.HasRegistration());
        Assert.True(File.Exists(Path.Combine(Agent.Folder, "connection.json")) && File.Exists(Path.Combine(Agent.Folder, "features.json")));
        Assert.False(AdminConnection.Heartbeat());
        Assert.Equal(true, Agent.Cloud.Device(device)["revoked"]);
        Assert.Throws<InvalidOperationException>(() => AdminConnection.RevokeLocal());
    }

    [Fact]
    public void OneTimeSupportAsksThePersonAtThePcAndEndsWithItsOneSession()
    {
        Ui.Answer = "허용";
        Agent.Register(true);
        Assert.True(SupportAccess.Exists && AdminConnection.HasRegistration());
        Assert.Equal("tech@example.com", SupportAccess.Account);
        AdminConnection.Heartbeat();
        Request(SupportAccess.DeviceId);
        AdminConnection.Heartbeat();
        Assert.True(RemoteDesktop.Active);
        SupportAccess.Tick();
        RemoteDesktop.StopLocal();
        SupportAccess.Tick();
        Assert.False(SupportAccess.Exists);
    }

    [Fact]
    public void RefusedSupportSessionIsReportedToTheCloud()
    {
        Ui.Answer = "거부";
        Agent.Register(true);
        string device = SupportAccess.DeviceId;
        AdminConnection.Heartbeat();
        string session = Request(device);
        AdminConnection.Heartbeat();
        Assert.False(RemoteDesktop.Active);
        Assert.True(SupportAccess.Pending(session));
        AdminConnection.Heartbeat();
        Assert.Equal("denied", Agent.Cloud.Session(device, session));
        SupportAccess.End(null);
    }
}
