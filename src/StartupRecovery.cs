using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

// Locally enabled crash recovery: the Windows task that restarts QuietGuard, and its pause across a deliberate exit.
// recovery.json {enabled, paused}; the task scheduler is touched only while recovery is enabled.
static class StartupRecovery {
  static readonly object Gate=new object();
  static string folder;
  static volatile bool resumeAfterHealth;

  static string Exe(string root) { return Path.Combine(root,"QuietGuard.exe"); }
  static Dictionary<string,object> Read(string root) {
    try { return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(root,"recovery.json"))) ?? new Dictionary<string,object>(); }
    catch (IOException) { return new Dictionary<string,object>(); }
  }
  static bool Flag(Dictionary<string,object> s,string name) { object v; return s.TryGetValue(name,out v) && object.Equals(v,true); }
  static void Write(string root,bool enabled,bool paused) {
    ComponentTransaction.Atomic(Path.Combine(root,"recovery.json"),new JavaScriptSerializer().Serialize(new Dictionary<string,object>{ {"enabled",enabled},{"paused",paused} }));
  }

  public static bool Enabled { get { return folder!=null && Flag(Read(folder),"enabled"); } }
  public static string Inspect() { return RecoveryTask.Inspect(Exe(folder)); }
  // RecoveryWindow's switch: registers or removes the task, then records the choice.
  public static void SetEnabled(bool on) {
    lock(Gate) {
      if (on) RecoveryTask.Register(Exe(folder)); else RecoveryTask.Remove(Exe(folder));
      Write(folder,on,false);
    }
  }

  public static bool HasPendingInstall(string root) {
    string tx=Path.Combine(root,"updates","component-transaction");
    return File.Exists(Path.Combine(tx,"journal.json")) && !File.Exists(Path.Combine(tx,"committed"));
  }
  public static bool RecoveryAllowedFor(string root) {
    var s=Read(root);
    return Flag(s,"enabled") && !Flag(s,"paused") && !HasPendingInstall(root);
  }
  // A scheduled start goes on only while recovery is allowed and no other start or installer holds the change lock.
  public static bool TryBeginScheduled(string root,out FileStream changeLock) {
    changeLock=null;
    if (!RecoveryAllowedFor(root)) return false;
    string updates=Path.Combine(root,"updates"); Directory.CreateDirectory(updates);
    try { changeLock=new FileStream(Path.Combine(updates,"change.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); return true; }
    catch (IOException) { return false; }
  }

  public static void Start(string root,bool scheduled,bool updatePending) {
    folder=root;
    if (scheduled || !Flag(Read(root),"paused")) return;
    if (updatePending) resumeAfterHealth=true; else Resume();
  }
  public static void Tick() {
    if (!resumeAfterHealth || UpdateHealth.Pending) return;
    resumeAfterHealth=false;
    Resume();
  }
  static void Resume() {
    lock(Gate) {
      var s=Read(folder);
      if (!Flag(s,"enabled") || !Flag(s,"paused")) return;
      RecoveryTask.SetTaskEnabled(Exe(folder),true);
      Write(folder,true,false);
    }
  }

  public static void PauseForExit() { PauseStoppedInstallation(folder); }
  public static void PauseStoppedInstallation(string root) {
    lock(Gate) {
      var s=Read(root);
      if (!Flag(s,"enabled") || Flag(s,"paused")) return;
      RecoveryTask.SetTaskEnabled(Exe(root),false);
      Write(root,true,true);
    }
  }
}
