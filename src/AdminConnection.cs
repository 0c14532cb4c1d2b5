using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Registration with the management cloud and the heartbeat that keeps this PC authorised.
// A persistent registration lives in connection.json; a one-time support only in SupportAccess.
static class AdminConnection {
  static readonly object Gate=new object();
  static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  static readonly AutoResetEvent wake=new AutoResetEvent(false);
  static readonly ManualResetEvent stop=new ManualResetEvent(false);
  static readonly Random jitter=new Random();
  static string folder;
  static Dictionary<string,object> registration;
  static string denied;
  static Thread loop;

  static string FilePath { get { return Path.Combine(folder,"connection.json"); } }
  static string Text(Dictionary<string,object> values,string name) { object v; return values!=null && values.TryGetValue(name,out v) ? v as string : null; }
  static bool Revoked(Dictionary<string,object> r) { object v; return r!=null && r.TryGetValue("revoked",out v) && object.Equals(v,true); }

  public static bool HasPersistentRegistration() { lock(Gate) return registration!=null && !Revoked(registration); }
  public static bool HasRegistration() { return HasPersistentRegistration() || SupportAccess.Exists; }
  // A one-time support registered after a local revoke connects on its own credential.
  public static bool LocalRevoked { get { lock(Gate) if (!Revoked(registration)) return false; return !SupportAccess.Exists; } }
  public static Dictionary<string,object> Configuration() {
    lock(Gate) { if (registration==null) throw new InvalidOperationException("등록 정보가 없습니다."); return new Dictionary<string,object>(registration); }
  }

  public static string Register(string name,string code,bool support) {
    var reply=Post("/api/register",new Dictionary<string,object>{ {"name",name},{"code",code},{"support",support} });
    string id=Text(reply,"deviceId"), key=Text(reply,"deviceKey");
    Guid parsed;
    if (!Guid.TryParse(id,out parsed) || string.IsNullOrEmpty(key)) throw new IOException("등록 응답 형식 오류");
    string label=Text(reply,"label") ?? name;
    DeviceAuthorization.Deny();
    if (support) SupportAccess.Begin(id,key,Text(reply,"account"));
    else {
      var next=new Dictionary<string,object>{ {"deviceId",id},{"deviceKey",key},{"label",label} };
      ComponentTransaction.Atomic(FilePath,Json.Serialize(next));
      lock(Gate) registration=next;
      ConnectionDiagnostics.UseDevice(id);
    }
    wake.Set();
    return label;
  }

  // Keeps connection.json, features and the diagnostics journal; only the connection stops.
  public static string RevokeLocal() {
    Dictionary<string,object> current;
    lock(Gate) { if (registration==null || Revoked(registration)) throw new InvalidOperationException("해제할 지속 연결이 없습니다."); current=new Dictionary<string,object>(registration); }
    current["revoked"]=true;
    ComponentTransaction.Atomic(FilePath,Json.Serialize(current));
    lock(Gate) registration=current;
    DeviceAuthorization.Deny();
    RemoteDesktop.Disconnect();
    ConnectionDiagnostics.State(false);
    try { Post("/api/revoke",new Dictionary<string,object>{ {"deviceId",current["deviceId"]},{"deviceKey",current["deviceKey"]} }); } catch (Exception) { }
    return "이 PC에서 연결 권한을 해제했습니다. 설정과 기록은 보존됩니다.";
  }

  public static void Start(string root) {
    folder=root;
    try {
      var saved=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(FilePath));
      lock(Gate) registration=saved;
      if (saved!=null) ConnectionDiagnostics.UseDevice(saved["deviceId"] as string);
    } catch (IOException) { }
    stop.Reset();
    loop=new Thread(Run){ IsBackground=true,Name="QuietGuard management connection" };
    loop.Start();
  }
  public static void Stop() { stop.Set(); if (loop!=null) loop.Join(2000); }

  static void Run() {
    int failures=0, delay=0;
    while (WaitHandle.WaitAny(new WaitHandle[]{ stop,wake },delay)!=0) {
      try { Heartbeat(); failures=0; delay=ConnectionRecovery.IdleBeforePingMs; }
      catch (Exception e) {
        failures++;
        delay=ConnectionRecovery.RetryDelay(failures,jitter.Next(500));
        var details=ConnectionDiagnostics.Failure(e); details["attempt"]=failures;
        ConnectionDiagnostics.Event("heartbeat_failed",details);
        ConnectionDiagnostics.Event("retry_scheduled",new Dictionary<string,object>{ {"attempt",failures},{"durationMs",delay} });
        ConnectionDiagnostics.State(false);
      }
    }
  }

  // One exchange with the cloud under the credential in force; false when there is none.
  internal static bool Heartbeat() {
    string id, key;
    bool support=SupportAccess.Exists;
    if (support) { id=SupportAccess.DeviceId; key=SupportAccess.DeviceKey; }
    else lock(Gate) { if (registration==null || Revoked(registration)) return false; id=(string)registration["deviceId"]; key=(string)registration["deviceKey"]; }
    if (key==null) return false;
    string credential=id+key;
    var payload=new Dictionary<string,object>{ {"deviceId",id},{"deviceKey",key},{"status",ModuleServices.Status(FeatureSettings.Current)} };
    ModuleServices.Inventory(payload);
    ModuleServices.Attach(payload,credential);
    string diagnostics=ModuleServices.Credential();
    if (diagnostics!=null) { payload["logs"]=ConnectionDiagnostics.Batch(id); payload["logFingerprint"]=DiagnosticsAccess.Fingerprint(diagnostics); }
    string refused=Interlocked.Exchange(ref denied,null);
    if (refused!=null) payload["sessionDenied"]=refused;
    Dictionary<string,object> reply;
    try { reply=Post("/api/heartbeat",payload); }
    catch (Exception e) {
      if (refused!=null) Interlocked.CompareExchange(ref denied,refused,null);
      if (e is UnauthorizedAccessException) DeviceAuthorization.Deny();
      throw;
    }
    object raw;
    ConnectionDiagnostics.Heartbeat(reply.TryGetValue("logAck",out raw) ? raw : null);
    if (reply.TryGetValue("authorized",out raw) && object.Equals(raw,true)) DeviceAuthorization.Permit(); else DeviceAuthorization.Deny();
    ConnectionDiagnostics.Event("heartbeat_ok");
    string session=null;
    if (reply.TryGetValue("session",out raw)) {
      session=Text(raw as Dictionary<string,object>,"id");
      if (session==null || !Allow(session,support)) { reply.Remove("session"); denied=session; session=null; }
      else ConnectionDiagnostics.Event("session_start",new Dictionary<string,object>{ {"sessionId",session} });
    }
    if (DeviceAuthorization.Allowed) ModuleServices.Handle(reply,credential);
    ConnectionDiagnostics.State(true,RemoteDesktop.Active,session);
    return true;
  }

  // One-time support asks the person at the PC (on this thread, never the UI's); a persistent registration follows the remote feature.
  static bool Allow(string session,bool support) {
    if (!DeviceAuthorization.Allowed) return false;
    if (support) return SupportAccess.Pending(session) && QuietGuard.ConfirmSupport(session) && SupportAccess.Accept(session);
    return FeatureSettings.Current.remote;
  }

  static Dictionary<string,object> Post(string path,Dictionary<string,object> body) {
    var request=(HttpWebRequest)WebRequest.Create(UpdateManager.Origin+path);
    request.Method="POST"; request.ContentType="application/json"; request.AllowAutoRedirect=false;
    request.Timeout=request.ReadWriteTimeout=ConnectionRecovery.ConnectTimeoutMs;
    byte[] data=Encoding.UTF8.GetBytes(Json.Serialize(body));
    using (var stream=request.GetRequestStream()) stream.Write(data,0,data.Length);
    try { using (var response=(HttpWebResponse)request.GetResponse()) return Read(response); }
    catch (WebException e) {
      var response=e.Response as HttpWebResponse;
      if (response==null) throw;
      using (response) {
        if (response.StatusCode==HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("관리 클라우드가 이 PC의 인증을 거부했습니다.");
        Dictionary<string,object> reply;
        try { reply=Read(response); } catch (ArgumentException) { reply=null; }
        throw new IOException(Text(reply,"message") ?? "관리 클라우드 요청 실패 ("+(int)response.StatusCode+")");
      }
    }
  }
  static Dictionary<string,object> Read(HttpWebResponse response) {
    using (var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))
      return Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()) ?? new Dictionary<string,object>();
  }
}
