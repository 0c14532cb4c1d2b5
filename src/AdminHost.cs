/*
 * Lets a copy running without elevation hand its start, dashboard or recover command to a
 * scheduled task that reruns the same executable at the highest available privilege. Register
 * needs an elevated caller in the per-user root folder. It builds the task from TaskXml and will
 * not replace a task that OwnedTask does not recognise. Dispatch runs at process start and either
 * rewrites the arguments of the elevated task instance or runs the task.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
internal static class AdminHost
{
  internal const string Description = "QuietGuard: administrator remote host explicitly approved during installation.";
  /// <summary>
  /// One task per user: Register and Dispatch derive the same name from the SID.
  /// </summary>
  static string TaskName(string sid) { return "QuietGuard Administrator " + HostSecurity.Id(sid); }
  static string Escape(string value) { return SecurityElement.Escape(value); }
  internal static string TaskXml(string exe, string sid, bool startup)
  {
    // With startup false the Triggers element is empty, so the task starts only on demand through
    // Run. Arg0 takes the first Run parameter.
    return "<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><RegistrationInfo><Description>" + Description + "</Description></RegistrationInfo><Triggers>" + (startup ? "<LogonTrigger><Enabled>true</Enabled><UserId>" + Escape(sid) + "</UserId></LogonTrigger>" : "") + "</Triggers><Principals><Principal id=\"Owner\"><UserId>" + Escape(sid) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>Parallel</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings><Actions Context=\"Owner\"><Exec><Command>" + Escape(exe) + "</Command><Arguments>--admin-host $(Arg0)</Arguments><WorkingDirectory>" + Escape(Path.GetDirectoryName(exe)) + "</WorkingDirectory></Exec></Actions></Task>";
  }
  /// <summary>
  /// Reads back the fields TaskXml writes and compares paths case-insensitively. Triggers and
  /// settings are not checked. Any parse error yields false.
  /// </summary>
  internal static bool OwnedTask(string text, string exe, string sid)
  {
    try
    {
      var doc = new XmlDocument { XmlResolver = null };
      doc.LoadXml(text);
      var ns = new XmlNamespaceManager(doc.NameTable); ns.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
      // A missing node reads as empty, so an absent element fails its comparison instead of
      // throwing.
      Func<string,string> value=p=>{XmlNode n=doc.SelectSingleNode(p,ns); return n==null?"":n.InnerText;};
      return doc.SelectNodes("/t:Task/t:Actions/*", ns).Count == 1
        && doc.SelectNodes("/t:Task/t:Principals/*", ns).Count == 1
        && value("/t:Task/t:RegistrationInfo/t:Description")==Description
        && value("/t:Task/t:Principals/t:Principal/t:UserId")==sid
        && value("/t:Task/t:Principals/t:Principal/t:LogonType")=="InteractiveToken"
        && value("/t:Task/t:Principals/t:Principal/t:RunLevel")=="HighestAvailable"
        && value("/t:Task/t:Actions/t:Exec/t:Arguments")=="--admin-host $(Arg0)"
        && string.Equals(value("/t:Task/t:Actions/t:Exec/t:Command"),exe,StringComparison.OrdinalIgnoreCase)
        && string.Equals(value("/t:Task/t:Actions/t:Exec/t:WorkingDirectory"),Path.GetDirectoryName(exe),StringComparison.OrdinalIgnoreCase);
    }
    catch { return false; }
  }
  static void Release(object value) { if (value != null && Marshal.IsComObject(value)) { try { Marshal.FinalReleaseComObject(value); } catch { } } }
  internal static void Register(string folder, bool startup)
  {
    string sid = HostSecurity.Sid;
    // Only an elevated caller naming exactly the per-user root folder may register.
    if (!HostSecurity.Elevated || !string.Equals(folder, HostSecurity.Root(sid), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
    HostSecurity.VerifyProtected(folder, true);
    object service=null, taskFolder=null, old=null; try
    {
      service = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
      dynamic s = service; s.Connect(); taskFolder = s.GetFolder("\\");
      // A missing task, whether it surfaces as FileNotFoundException or as the matching HRESULT,
      // leaves old null so a new task is created. Other COM errors propagate.
      try { old=((dynamic)taskFolder).GetTask(TaskName(sid));
      } catch(FileNotFoundException) {}
      catch(COMException x) { if (x.ErrorCode != unchecked((int)0x80070002)) throw; }
      string exe=Path.Combine(folder,"QuietGuard.exe");
      if (old != null) { dynamic o=old; if(!OwnedTask((string)o.Xml,exe,sid)) throw new IOException("다른 설치의 관리자 실행 작업은 변경하지 않습니다."); }
      // Administrators own the task, and the protected DACL gives SYSTEM and Administrators full
      // access but this user only read and execute, so the user can run the task but not change
      // it.
      string sddl="O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGX;;;"+sid+")";
      var task=((dynamic)taskFolder).RegisterTask(TaskName(sid),TaskXml(exe,sid,startup),6,sid,null,3,sddl);
      Release(task);
    }
    finally { Release(old); Release(taskFolder); Release(service); }
  }
  internal static bool Dispatch(ref string[] args)
  {
    string kind;
    if (args.Length > 0 && args[0] == "--admin-host")
    {
      // Accepts at most one known argument. The literal $(Arg0), like no argument, ends as start
      // with empty args.
      if (!HostSecurity.Elevated || args.Length > 2 || (args.Length == 2 && args[1] != "start" && args[1] != "dashboard" && args[1] != "recover" && args[1] != "$(Arg0)")) throw new IOException("관리자 호스트 실행 인수 오류");
      kind = args.Length == 2 ? args[1] : "start";
      args = kind == "dashboard" ? new[] { "--dashboard" } : kind == "recover" ? new[] { "--recover-if-needed" } : new string[0];
    }
    string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'), sid = HostSecurity.Sid;
    if (!string.Equals(folder, HostSecurity.Root(sid), StringComparison.OrdinalIgnoreCase)) return false;
    HostSecurity.VerifyProtected(folder,true);
    // The elevated instance returns false so its caller goes on with the rewritten args.
    if (HostSecurity.Elevated) return false;
    kind = Array.IndexOf(args,"--recover-if-needed") >= 0 ? "recover" : Array.IndexOf(args,"--dashboard") >= 0 ? "dashboard" : "start";
    // Returns true when recovery is not allowed, ending the run without starting the task.
    if (kind == "recover" && !StartupRecovery.RecoveryAllowedFor(folder)) return true;
    object service=null, taskFolder=null, old=null, task=null; try
    {
      service=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
      dynamic s=service; s.Connect(); taskFolder=s.GetFolder("\\");
      old=((dynamic)taskFolder).GetTask(TaskName(sid));
      // A missing task is not caught here, so the GetTask error propagates.
      if(!OwnedTask((string)((dynamic)old).Xml,Path.Combine(folder,"QuietGuard.exe"),sid)) throw new IOException("관리자 실행 설정 확인 실패");
      task=((dynamic)old).Run(new object[]{kind});
      return true; // The elevated task handles the command; this non-elevated invocation is complete.
    }
    finally { Release(task); Release(old); Release(taskFolder); Release(service); }
  }
}
