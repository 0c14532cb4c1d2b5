using System.Collections.Generic;
using System.Web.Script.Serialization;

static class ModuleServices {
  static int appliedRevision;
  static string appliedCredential;
  public static string Credential() { return DiagnosticsAccess.Credential(); }
  public static bool Allowed(string kind,string credential) {
    foreach (var id in ModuleRuntime.Ids) { var m=ModuleRuntime.Get(id); if (m!=null && m.Allowed(kind,credential)) return true; }
    return false;
  }
  public static object Invoke(string id,string op,object arg) { var m=ModuleRuntime.Get(id); return m==null ? null : m.Invoke(op,arg); }
  public static void StartPrograms(string folder) { Invoke("pc","programs-start",folder); }
  public static object Catalog() { return Invoke("pc","catalog",null); }
  public static object Execute(Dictionary<string,object> command) { return ModuleRuntime.Stopping ? new{ id=command["id"],status="error",message="설치 변경 중으로 실행하지 않았습니다." } : Invoke("pc","execute",command); }
  public static object Status(FeatureConfig f) { return f.monitoring ? Invoke("pc","status",f) : null; }
  public static void Attach(Dictionary<string,object> payload,string credential) {
    foreach (var id in ModuleRuntime.Ids) { var m=ModuleRuntime.Get(id); if (m!=null) m.Attach(payload,credential); }
  }
  public static void Handle(Dictionary<string,object> reply,string credential) {
    if (ModuleRuntime.Stopping) return;
    if (appliedCredential!=credential) { appliedCredential=credential; appliedRevision=0; }
    object raw;
    if (reply.TryGetValue("featureUpdate",out raw) && raw is Dictionary<string,object>) {
      var update=(Dictionary<string,object>)raw; object revision; object features;
      if (update.TryGetValue("revision",out revision) && revision is int && (int)revision>0 && (int)revision>=appliedRevision && update.TryGetValue("features",out features) && features is Dictionary<string,object>) {
        var ser=new JavaScriptSerializer();
        FeatureSettings.Save(ser.Deserialize<FeatureConfig>(ser.Serialize(features)));
        appliedRevision=(int)revision;
      }
    }
    foreach (var id in ModuleRuntime.Ids) { var m=ModuleRuntime.Get(id); if (m!=null) m.Handle(reply,credential); }
  }
  public static void Inventory(Dictionary<string,object> payload) {
    var inv=ModuleRuntime.Inventory();
    if (inv!=null) payload["installation"]=inv;
    payload["featuresAppliedRevision"]=appliedRevision;
  }
}
