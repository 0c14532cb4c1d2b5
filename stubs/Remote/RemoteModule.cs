// Stand-in for the remote module (QuietGuard.Remote.dll): the screen-sharing engine is not rebuilt here.
// It keeps the session state the core drives: a session starts from a heartbeat reply that carries one and
// ends on StopLocal or Disconnect; Attach reports it back to the cloud; an update reserves the module.
using System.Collections.Generic;

public sealed class RemoteModule : IQuietModule, IRemoteModule
{
    readonly object gate = new object();
    string session;
    bool reserved;

    public string Id { get { return "remote"; } }
    public void Start(string folder) { }
    public void Stop() { Disconnect(); }
    public bool Allowed(string kind, string credential) { return false; }
    public object Invoke(string op, object arg) { lock (gate) return op == "busy" ? (object)reserved : null; }

    public void Attach(Dictionary<string, object> payload, string credential)
    {
        lock (gate) payload["remote"] = new Dictionary<string, object> { { "session", session }, { "active", session != null } };
    }

    public void Handle(Dictionary<string, object> reply, string credential)
    {
        object raw;
        var request = reply.TryGetValue("session", out raw) ? raw as Dictionary<string, object> : null;
        if (request == null || !request.TryGetValue("id", out raw)) return;
        lock (gate) if (session == null && !reserved) session = raw as string;
    }

    public bool Active { get { lock (gate) return session != null; } }
    public bool Connected { get { return Active; } }
    public bool Native { get { return false; } }
    public string Status { get { lock (gate) return session != null ? "원격 연결 중" : reserved ? "업데이트 준비 중" : "원격 연결 대기 중"; } }
    public void Disconnect() { lock (gate) session = null; }
    public void StopLocal(bool pause) { Disconnect(); }
    public bool Reserve(bool update) { lock (gate) { if (session != null || reserved) return false; reserved = true; return true; } }
    public void Release() { lock (gate) reserved = false; }
}
