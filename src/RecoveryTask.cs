/*
 * Manages one Windows Task Scheduler task per user that runs the given executable with the
 * recovery argument at logon and roughly every minute. Every public operation goes through
 * WithFolder, which creates and connects the Schedule.Service COM object, opens the root folder,
 * and hands it with the current user's SID to a callback, releasing both COM objects afterward.
 * Task names embed the SID, so each user has a single task slot. Register builds the definition
 * with Xml, and Register, Inspect, SetTaskEnabled and Remove all use IsOwned to refuse or report a
 * task whose XML points at another install.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;

internal static class RecoveryTask
{
    internal const string Arguments = "--recover-if-needed";
    internal const string Description = "QuietGuard: locally enabled crash recovery after Windows login.";
    private const string Namespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    static string Sid()
    {
        using (var id = WindowsIdentity.GetCurrent()) return id.User.Value;
    }
    static string Name(string sid)
    {
        return "QuietGuard Recovery " + sid;
    }
    static string Escape(string value)
    {
        return SecurityElement.Escape(value);
    }
    /// <summary>
    /// Matches first by direct case-insensitive comparison, then by resolving the principal as an
    /// account name to a SID; any resolution failure counts as a different user.
    /// </summary>
    static bool SameUser(string principal, string sid)
    {
        if (string.Equals(principal, sid, StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            return string.Equals(
                new NTAccount(principal).Translate(typeof(SecurityIdentifier)).Value,
                sid,
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// The exe path is made absolute so Command and WorkingDirectory match the full-path comparison
    /// in IsOwned; the SID and paths are escaped, while Description and Arguments are constants
    /// inserted unescaped.
    /// </summary>
    internal static string Xml(string exe, string sid, DateTime first)
    {
        exe = Path.GetFullPath(exe);
        // No offset suffix is written, so Task Scheduler reads the start boundary as local time to
        // the second.
        string start = first.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // The calendar trigger repeats every minute for one day and re-arms daily, so it fires
        // about once a minute indefinitely; IgnoreNew skips a tick while an instance still runs,
        // and PT0S removes any execution time limit.
        return
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" +
            "<Task version=\"1.2\" xmlns=\"" + Namespace + "\">" +
            "<RegistrationInfo><Description>" + Description + "</Description></RegistrationInfo>" +
            "<Triggers>" +
            "<CalendarTrigger><Repetition><Interval>PT1M</Interval><Duration>P1D</Duration>" +
            "<StopAtDurationEnd>false</StopAtDurationEnd></Repetition>" +
            "<StartBoundary>" + start + "</StartBoundary><Enabled>true</Enabled>" +
            "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>" +
            "<LogonTrigger><Enabled>true</Enabled><UserId>" + Escape(sid) + "</UserId></LogonTrigger>" +
            "</Triggers>" +
            "<Principals><Principal id=\"Author\"><UserId>" + Escape(sid) + "</UserId>" +
            "<LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>" +
            "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" +
            "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" +
            "<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
            "<StartWhenAvailable>true</StartWhenAvailable>" +
            "<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>" +
            "<AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden>" +
            "<WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT0S</ExecutionTimeLimit>" +
            "<Priority>7</Priority></Settings>" +
            "<Actions Context=\"Author\"><Exec><Command>" + Escape(exe) + "</Command>" +
            "<Arguments>" + Arguments + "</Arguments><WorkingDirectory>" +
            Escape(Path.GetDirectoryName(exe)) + "</WorkingDirectory></Exec></Actions></Task>";
    }

    /// <summary>
    /// Returns true only if the XML parses and has exactly one action, an Exec, whose description,
    /// principal, full command path and arguments all match; a missing element reads as empty, and
    /// an empty command makes GetFullPath throw, which yields false.
    /// </summary>
    internal static bool IsOwned(string xml, string exe, string sid)
    {
        try
        {
            // A null resolver keeps LoadXml from fetching any external resource the XML refers to.
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("t", Namespace);
            var actions = doc.SelectNodes("/t:Task/t:Actions/*", ns);
            if (actions == null || actions.Count != 1 || actions[0].LocalName != "Exec") return false;
            Func<string, string> text = path =>
            {
                var node = doc.SelectSingleNode(path, ns);
                return node == null ? "" : node.InnerText;
            };
            return text("/t:Task/t:RegistrationInfo/t:Description") == Description &&
                   SameUser(text("/t:Task/t:Principals/t:Principal/t:UserId"), sid) &&
                   string.Equals(Path.GetFullPath(text("/t:Task/t:Actions/t:Exec/t:Command")), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase) &&
                   text("/t:Task/t:Actions/t:Exec/t:Arguments") == Arguments;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing task is reported as null, whether it surfaces as FileNotFoundException or as a
    /// COMException carrying the Win32 file-not-found HRESULT; other errors propagate.
    /// </summary>
    static dynamic GetTask(dynamic folder, string name)
    {
        try { return folder.GetTask(name); }
        catch (FileNotFoundException) { return null; }
        catch (COMException ex)
        {
            const int FileNotFound = unchecked((int)0x80070002);
            if (ex.ErrorCode == FileNotFound) return null;
            throw;
        }
    }
    static void Release(object value)
    {
        // Errors while releasing are swallowed so cleanup in finally blocks cannot hide the
        // exception that caused it.
        if (value != null && Marshal.IsComObject(value))
        {
            try { Marshal.FinalReleaseComObject(value); }
            catch { }
        }
    }
    /// <summary>
    /// The callback must not keep the folder after it returns, because the folder is released in
    /// the finally block.
    /// </summary>
    static void WithFolder(Action<dynamic, string> action)
    {
        dynamic service = null;
        object folder = null;
        try
        {
            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type == null) throw new InvalidOperationException("Windows 작업 스케줄러를 사용할 수 없습니다.");
            service = Activator.CreateInstance(type);
            // Connect without arguments uses the local machine and the caller's credentials.
            service.Connect();
            folder = service.GetFolder("\\");
            action(folder, Sid());
        }
        finally
        {
            Release(folder);
            Release((object)service);
        }
    }
    internal static void Register(string exe)
    {
        WithFolder((folder, sid) =>
        {
            string name = Name(sid);
            object existing = null;
            object task = null;
            try
            {
                existing = GetTask(folder, name);
                // A task held by another install blocks registration, while one owned by this exe
                // is replaced in place.
                if (existing != null && !IsOwned((string)((dynamic)existing).Xml, exe, sid))
                    throw new InvalidOperationException("다른 설치 경로의 자동 복구 작업이 있습니다. 기존 설정에서 먼저 끄세요.");
                // Flag 6 is create-or-update (2 | 4) and logon type 3 is the interactive token;
                // the start is a minute ahead so the first calendar run lies in the future.
                task = folder.RegisterTask(name, Xml(exe, sid, DateTime.Now.AddMinutes(1)), 6, sid, null, 3, null);
                if (task == null) throw new IOException("자동 복구 작업 등록 실패");
            }
            finally
            {
                Release(task);
                Release(existing);
            }
        });
    }
    internal static string Inspect(string exe)
    {
        // Stays at this default when no task exists, because the callback returns early.
        string result = "자동 복구 작업 없음";
        WithFolder((folder, sid) =>
        {
            object task = null;
            try
            {
                task = GetTask(folder, Name(sid));
                if (task == null) return;
                dynamic current = task;
                if (!IsOwned((string)current.Xml, exe, sid))
                {
                    result = "다른 설치 경로의 작업이 등록됨";
                    return;
                }
                result = (bool)current.Enabled ? "Windows 작업 등록됨" : "Windows 작업이 비활성 상태";
            }
            finally { Release(task); }
        });
        return result;
    }
    /// <summary>
    /// Returns the state before the change, and false when no task exists, which looks the same as
    /// a disabled task.
    /// </summary>
    internal static bool SetTaskEnabled(string exe, bool enabled)
    {
        bool wasEnabled = false;
        WithFolder((folder, sid) =>
        {
            object task = null;
            try
            {
                task = GetTask(folder, Name(sid));
                if (task == null) return;
                dynamic current = task;
                if (!IsOwned((string)current.Xml, exe, sid))
                    throw new IOException("다른 설치 경로의 작업은 변경하지 않습니다.");
                wasEnabled = (bool)current.Enabled;
                if (wasEnabled != enabled)
                {
                    current.Enabled = enabled;
                    // Reads Enabled back after writing it, so a change the scheduler did not apply
                    // surfaces as an IOException.
                    if ((bool)current.Enabled != enabled) throw new IOException("자동 복구 작업 상태 변경 실패");
                }
            }
            finally { Release(task); }
        });
        return wasEnabled;
    }
    internal static void Remove(string exe)
    {
        WithFolder((folder, sid) =>
        {
            string name = Name(sid);
            object task = null;
            try
            {
                task = GetTask(folder, name);
                // An absent task makes removal a no-op rather than an error.
                if (task == null) return;
                if (!IsOwned((string)((dynamic)task).Xml, exe, sid))
                    throw new InvalidOperationException("다른 설치의 자동 복구 작업은 변경하지 않습니다.");
                folder.DeleteTask(name, 0);
            }
            finally { Release(task); }
        });
    }
}
