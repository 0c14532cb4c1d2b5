using System;
using System.Text;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Globalization;
using System.Security.Cryptography;

internal sealed class ConnectionJournal {
  private static readonly HashSet<string> Events = new HashSet<string>("run_start run_stop previous_run_interrupted connect_begin connect_ok connect_failed connection_closed connection_error agent_ready session_start session_stop retry_scheduled operation_slow operation_failed health heartbeat_ok heartbeat_failed log_gap rtc_begin rtc_open rtc_failed rtc_stop media_state native_fallback os_event input_state".Split(' '));
  private static readonly HashSet<string> Ids = new HashSet<string>("connectionId agentConnectionId sessionId rtcId requestId previousRunId previousConnectionId deviceScope".Split(' '));
  private static readonly HashSet<string> Tags = new HashSet<string>("stage code state role operation taskState exception socketError webSocketError capture encoder route version".Split(' '));
  private static readonly HashSet<string> Numbers = new HashSet<string>("durationMs sendAgeMs receiveAgeMs heartbeatAgeMs logAckAgeMs logDiskAgeMs pendingEvents bytes sentBytes receivedBytes sendCount receiveCount workingSetMB privateMB cpuMs threads handles hresult attempt closeCode eventId uptimeMs operationId osRecordId status nativeLine nativeError".Split(' '));
  private readonly object gate = new object();
  private readonly string folder;
  private readonly int limit;
  private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 262144 };
  private readonly List<Dictionary<string, object>> pending = new List<Dictionary<string, object>>();
  private readonly string run = Guid.NewGuid().ToString();
  private readonly long started = Stopwatch.GetTimestamp();
  private readonly Queue<string> writes = new Queue<string>();
  private readonly AutoResetEvent wake = new AutoResetEvent(false);
  private readonly ManualResetEvent flushed = new ManualResetEvent(true);
  private long sequence;
  private long lastWrite;
  private int dropped;
  private int writeFailures;
  private bool closed;
  private string deviceScope;
  private Thread writer;
  private bool dirty; private string stateText;
  internal ConnectionJournal(string root, int fileLimit = 1048576) {
    folder = Path.Combine(Path.GetFullPath(root), "connection-diagnostics");
    limit = fileLimit;
    try {
      Directory.CreateDirectory(folder);
      string p = Path.Combine(folder, "pending.json");
      if (File.Exists(p) && new FileInfo(p).Length < 200000L) {
        List<Dictionary<string, object>> loaded = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(p));
        if (loaded != null) foreach (Dictionary<string, object> item in loaded) {
            Guid eid, scope, rid; object raw, scopeRaw, r;
            DateTime at;
            if (!item.TryGetValue("deviceScope", out scopeRaw) || !Guid.TryParseExact(scopeRaw as string, "D", out scope) || !item.TryGetValue("eid", out raw) || !item.TryGetValue("event", out r) || !Events.Contains(r as string) || !Guid.TryParseExact(raw as string, "D", out eid) || !item.TryGetValue("runId", out raw) || !Guid.TryParseExact(raw as string, "D", out rid) || !item.TryGetValue("at", out raw) || !DateTime.TryParse(raw as string, null, DateTimeStyles.RoundtripKind, out at) || at.ToUniversalTime() < DateTime.UtcNow.AddDays(-7)) { dropped++; continue; }
            Dictionary<string,object> entry = new Dictionary<string,object> { {"schema",1}, {"eid",eid.ToString()}, {"event",r}, {"runId",rid.ToString()}, {"at",at.ToUniversalTime().ToString("o")} };
            CopyFields(item, entry);
            foreach (string f in new[] { "seq", "monoMs", "dropped", "writeFailures" }) if (item.TryGetValue(f, out raw) && Number(raw)) entry[f] = raw;
            if (pending.Count < 128 && json.Serialize(entry).Length <= 1100) pending.Add(entry); }
      }
    } catch { writeFailures++; }
    try { string sp = Path.Combine(folder,"state.json");
      if(File.Exists(sp)&&new FileInfo(sp).Length<4096){Dictionary<string,object> p=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(sp));
        if(p!=null&&p.ContainsKey("cleanShutdown")&&!object.Equals(p["cleanShutdown"],true)) Record("previous_run_interrupted",new Dictionary<string,object>{{"code","unclean_previous_run"},{"deviceScope",p.ContainsKey("deviceScope")?p["deviceScope"]:null},{"previousRunId",p.ContainsKey("runId")?p["runId"]:null},{"previousAt",p.ContainsKey("lastEventAt")?p["lastEventAt"]:null},{"previousConnectionId",p.ContainsKey("connectionId")?p["connectionId"]:null}});}
    } catch { writeFailures++; }
    writer = new Thread(WriteLoop) { IsBackground = true, Name = "QuietGuard diagnostic log writer" }; writer.Start();
    Record("run_start", new Dictionary<string, object> { { "version", AppVersion.Current } });
  }
  internal string Folder { get { return folder; } }
  private static bool Number(object value) { return value is int || value is long || value is double || value is float || value is uint || value is ulong; }
  private static void CopyFields(IDictionary<string, object> details, Dictionary<string, object> entry) {
    if (details == null) return;
    foreach (KeyValuePair<string, object> item in details) {
      Guid id; string text = item.Value as string;
      if (Ids.Contains(item.Key) && Guid.TryParseExact(text, "D", out id)) entry[item.Key] = id.ToString();
      else if (Tags.Contains(item.Key) && text != null && Regex.IsMatch(text, @"\A[a-zA-Z0-9_.-]{1,48}\z")) entry[item.Key] = text;
      else if (Numbers.Contains(item.Key) && Number(item.Value)) { double n = Convert.ToDouble(item.Value); if (!double.IsNaN(n) && !double.IsInfinity(n) && Math.Abs(n) <= 1e15) entry[item.Key] = item.Value; }
      else if ((item.Key == "previousAt" || item.Key == "occurredAt") && text != null) { DateTime d; if (DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out d)) entry[item.Key] = d.ToUniversalTime().ToString("o"); }
      else if ((item.Key == "connected" || item.Key == "active" || item.Key == "cleanShutdown" || item.Key == "cancellationRequested") && item.Value is bool) entry[item.Key] = item.Value;
    }
  }
  internal void Record(string name, IDictionary<string, object> details = null) {
    lock (gate) {
      if (closed || !Events.Contains(name)) return;
      Dictionary<string, object> entry = new Dictionary<string, object> { { "schema", 1 }, { "eid", Guid.NewGuid().ToString() }, { "event", name }, { "version", AppVersion.Current }, { "at", DateTime.UtcNow.ToString("o") }, { "runId", run }, { "seq", ++sequence }, { "monoMs", (Stopwatch.GetTimestamp() - started) * 1000L / Stopwatch.Frequency }, { "dropped", dropped }, { "writeFailures", writeFailures } };
      if (deviceScope != null) entry["deviceScope"] = deviceScope;
      CopyFields(details, entry);
      string value = json.Serialize(entry);
      if (value.Length > 1100) { writeFailures++; return; }
      object registered; entry.TryGetValue("deviceScope", out registered);
      if (deviceScope == null || registered == null || object.Equals(registered, deviceScope)) pending.Add(entry); else dropped++;
      while (pending.Count > 128) { pending.RemoveAt(0); dropped++; }
      writes.Enqueue(value);
      while (writes.Count > 128) { writes.Dequeue(); dropped++; }
      object connectionId; entry.TryGetValue("connectionId", out connectionId); stateText=json.Serialize(new { runId=run, lastEventAt=entry["at"], connectionId=connectionId, deviceScope=registered, cleanShutdown=name == "run_stop" }); dirty=true; flushed.Reset(); wake.Set(); }
  }
  private void WriteLoop() {
    bool stop;
    do {
      wake.WaitOne(500);
      string[] ready; string latest; string shutdown;
      lock (gate) { ready = writes.ToArray(); writes.Clear(); latest = dirty ? json.Serialize(pending) : null; shutdown = stateText; dirty=false; stop = closed; }
      try {
        if (latest != null) {
          Directory.CreateDirectory(folder);
          foreach (string value in ready) {
            string path = Path.Combine(folder, "connection-0.jsonl");
            if (File.Exists(path) && new FileInfo(path).Length + Encoding.UTF8.GetByteCount(value) + 2L > limit) {
              string oldest = Path.Combine(folder, "connection-3.jsonl");
              if (File.Exists(oldest)) File.Delete(oldest);
              for (int i = 2; i >= 0; i--) { string source = Path.Combine(folder, "connection-" + i + ".jsonl"); string target = Path.Combine(folder, "connection-" + (i + 1) + ".jsonl"); if (File.Exists(source)) File.Move(source, target); }
            }
            using (FileStream file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {
              byte[] bytes = Encoding.UTF8.GetBytes(value + "\n");
              file.Write(bytes, 0, bytes.Length);
              file.Flush(true);
            }
          }
          WriteAtomic("pending.json", latest);
          if(shutdown!=null) WriteAtomic("state.json", shutdown);
          Interlocked.Exchange(ref lastWrite, Stopwatch.GetTimestamp());
        }
      } catch { lock (gate) writeFailures++; }
      lock(gate)if(!dirty)flushed.Set();
    } while(!stop);
  }
  private void WriteAtomic(string name, string value) { string path=Path.Combine(folder,name),tmp=path+".tmp"; File.WriteAllText(tmp,value,new UTF8Encoding(false)); if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path); }
  internal object[] Batch(string id = null) { lock (gate) { List<object> result = new List<object>(); foreach (Dictionary<string, object> item in pending) { if (result.Count >= 16) break; if (id == null || (item.ContainsKey("deviceScope") && object.Equals(item["deviceScope"], id))) result.Add(item); } return result.ToArray(); } }
  internal void UseDevice(string id) { Guid scope; if (!Guid.TryParseExact(id, "D", out scope)) return; lock (gate) { id = scope.ToString(); if (deviceScope == id) return; deviceScope = id; int removed = pending.RemoveAll(delegate(Dictionary<string, object> item) { return item.ContainsKey("deviceScope") && !object.Equals(item["deviceScope"], id); }); dropped += removed; foreach (Dictionary<string, object> item in pending) { if (!item.ContainsKey("deviceScope")) item["deviceScope"] = id; } dirty=true; flushed.Reset(); wake.Set(); if(removed>0)Record("log_gap",new Dictionary<string,object>{{"code","registration_scope_changed"}});} }
  internal int PendingCount { get { lock (gate) return pending.Count; } }
  internal long DiskAgeMs { get { long t = Interlocked.Read(ref lastWrite); return t == 0L ? -1L : (Stopwatch.GetTimestamp() - t) * 1000L / Stopwatch.Frequency; } }
  internal void Acknowledge(object value) { lock (gate) { IEnumerable ids = value as IEnumerable; if (ids == null || value is string) return; HashSet<string> ack = new HashSet<string>(); foreach (object raw in ids) { if (ack.Count >= 16) break; Guid id; if (Guid.TryParseExact(raw as string, "D", out id)) ack.Add(id.ToString()); } pending.RemoveAll(delegate(Dictionary<string, object> item) { return ack.Contains(item["eid"] as string); }); dirty=true; flushed.Reset(); wake.Set(); } }
  internal bool Flush(int milliseconds = 2000) { return flushed.WaitOne(milliseconds); }
  internal void Close() {
    lock (gate) { Record("run_stop", new Dictionary<string, object> { { "cleanShutdown", true } }); closed = true; wake.Set(); }
    if (writer != null) writer.Join(1500);
  }
}
