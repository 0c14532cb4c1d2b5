using System;
using System.Collections.Generic;

// One-time support: the credential the cloud issued for one session, kept in memory only.
static class SupportAccess {
  static readonly object Gate=new object();
  static readonly TimeSpan Lifetime=TimeSpan.FromMinutes(30);
  static string deviceId, deviceKey, account, session;
  static DateTime expires;
  static bool started;

  public static bool Exists { get { lock(Gate) return deviceKey!=null; } }
  // Usable for its session: unused and within 30 minutes of registration, or in its session.
  public static bool Available { get { lock(Gate) return deviceKey!=null && (session!=null || DateTime.UtcNow<expires); } }
  public static string Account { get { lock(Gate) return account; } }
  public static string DeviceId { get { lock(Gate) return deviceId; } }
  public static string DeviceKey { get { lock(Gate) return deviceKey; } }
  public static void Begin(string id,string key,string issuedBy) {
    lock(Gate) { deviceId=id; deviceKey=key; account=issuedBy; session=null; started=false; expires=DateTime.UtcNow+Lifetime; }
  }
  // The technician's request can still be approved: no session taken yet and not expired.
  public static bool Pending(string request) { lock(Gate) return deviceKey!=null && session==null && DateTime.UtcNow<expires; }
  public static bool Accept(string request) { lock(Gate) { if (deviceKey==null || session!=null || DateTime.UtcNow>=expires) return false; session=request; return true; } }
  public static void End(string reason) {
    lock(Gate) { if (deviceKey==null) return; deviceId=deviceKey=account=session=null; started=false; }
    if (reason!=null) ConnectionDiagnostics.Event("session_stop",new Dictionary<string,object>{ {"code",reason} });
  }
  public static void Tick() {
    bool expired, finished;
    lock(Gate) {
      if (deviceKey==null) return;
      expired=session==null && DateTime.UtcNow>=expires;
      if (session!=null && RemoteDesktop.Active) started=true;
      finished=started && !RemoteDesktop.Active;
    }
    if (expired) End("support_expired");
    else if (finished) End("support_finished");
  }
}
