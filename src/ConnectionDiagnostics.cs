using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class ConnectionDiagnostics {
    sealed class Transport {
        internal string id = Guid.NewGuid().ToString();
        internal string scope;
    }

    internal sealed class Operation : IDisposable {
        internal long Id;
        internal long Started;
        internal string ConnectionId;
        internal string Device;
        internal string Name;
        internal string Stage;
        internal int Bytes;
        internal Task Task;
        internal bool Slow;
        internal bool Done;
        internal Dictionary<string, object> Fields() {
            return new Dictionary<string, object> { { "deviceScope", Device }, { "connectionId", ConnectionId }, { "operationId", Id }, { "operation", Name }, { "stage", Stage }, { "bytes", Bytes }, { "durationMs", (Stopwatch.GetTimestamp() - Started) * 1000 / Stopwatch.Frequency }, { "taskState", Task == null ? "not_started" : Task.Status.ToString() } };
        }
        internal void Running(Task task) { lock (gate) { Stage = Name; Task = task; } }
        internal void Success() {
            lock (gate) {
                Done = true;
                if (Name == "send") { lastSend = Stopwatch.GetTimestamp(); sentBytes += Bytes; sendCount++; }
            }
        }
        internal void Fail(Exception error) {
            var extra = Fields();
            foreach (var item in Failure(error)) extra[item.Key] = item.Value;
            Event("operation_failed", extra);
            Done = true;
        }
        public void Dispose() { lock (gate) operations.Remove(Id); }
    }

    static readonly object gate = new object();
    static readonly ConditionalWeakTable<ClientWebSocket, Transport> transports = new ConditionalWeakTable<ClientWebSocket, Transport>();
    static readonly Dictionary<long, Operation> operations = new Dictionary<long, Operation>();
    static readonly ManualResetEvent stop = new ManualResetEvent(false);
    static ConnectionJournal journal;
    static Thread monitor;
    static long opSequence, lastSend, lastReceive, lastHeartbeat, lastAck;
    static long sentBytes, receivedBytes, sendCount, receiveCount;
    static string currentConnection;
    static string currentSession;
    static string currentDevice;
    static bool connected;
    static bool active;

    internal static void Start() {
        lock (gate) {
            if (journal != null) return;
            journal = new ConnectionJournal(AppDomain.CurrentDomain.BaseDirectory, 1048576);
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => {
                var error = args.ExceptionObject as Exception;
                if (error != null) {
                    var details = Failure(error);
                    details["stage"] = "unhandled";
                    Event("connection_error", details);
                    journal.Flush(500);
                }
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => Stop();
            monitor = new Thread(Watch) { IsBackground = true, Name = "QuietGuard connection diagnostics" };
            monitor.Start();
            new Thread(ReadSystemEvents) { IsBackground = true, Name = "QuietGuard system event correlation" }.Start();
        }
    }

    internal static void Stop() {
        stop.Set();
        if (monitor != null) monitor.Join(1500);
        lock (gate) if (journal != null) journal.Close();
    }

    internal static string Connection(ClientWebSocket client) {
        Start();
        string id = transports.GetValue(client, delegate { return new Transport { scope = currentDevice }; }).id;
        lock (gate) {
            currentConnection = id;
            currentSession = null;
            connected = false;
            active = false;
            receiveCount = sendCount = receivedBytes = sentBytes = 0;
            lastReceive = lastSend = 0;
        }
        return id;
    }

    internal static string Id(ClientWebSocket client) {
        return client == null ? null : transports.GetValue(client, delegate { return new Transport { scope = currentDevice }; }).id;
    }
    internal static string DeviceScope { get { lock (gate) return currentDevice; } }
    internal static string ConnectionId { get { lock (gate) return currentConnection; } }

    internal static void Event(string name, IDictionary<string, object> details = null) {
        Start();
        Dictionary<string, object> fields;
        ConnectionJournal destination;
        lock (gate) {
            destination = journal;
            fields = new Dictionary<string, object> {
                { "deviceScope", currentDevice },
                { "connectionId", currentConnection },
                { "sessionId", currentSession },
                { "connected", connected },
                { "active", active }
            };
        }
        if (details != null) foreach (var item in details) fields[item.Key] = item.Value;
        destination.Record(name, fields);
    }

    internal static void State(bool value, bool inSession = false, string session = null) {
        lock (gate) {
            connected = value;
            active = inSession;
            if (session != null) currentSession = session;
        }
    }

    internal static void Received(ClientWebSocket client, int bytes) {
        lock (gate) {
            if (Id(client) != currentConnection) return;
            lastReceive = Stopwatch.GetTimestamp();
            receivedBytes += bytes;
            receiveCount++;
        }
    }

    internal static object[] Batch(string id) {
        Start();
        lock (gate) return journal.Batch(id);
    }

    internal static void UseDevice(string id) {
        Start();
        lock (gate) {
            currentDevice = id;
            journal.UseDevice(id);
        }
    }

    internal static void Heartbeat(object ack) {
        lock (gate) {
            lastHeartbeat = Stopwatch.GetTimestamp();
            ICollection acknowledged = ack as ICollection;
            if (acknowledged != null && acknowledged.Count > 0) lastAck = lastHeartbeat;
            if (journal != null) journal.Acknowledge(ack);
        }
    }

    internal static Dictionary<string, object> Failure(Exception error) {
        for (int depth = 0; depth < 8 && error is AggregateException; depth++) {
            Exception inner = error.GetBaseException();
            if (ReferenceEquals(inner, error)) break;
            error = inner;
        }
        var details = new Dictionary<string, object> { { "exception", error.GetType().Name }, { "hresult", error.HResult } };
        WebSocketException socket = error as WebSocketException;
        if (socket != null) { details["webSocketError"] = socket.WebSocketErrorCode.ToString(); details["nativeError"] = socket.NativeErrorCode; }
        SocketException native = error as SocketException ?? error.InnerException as SocketException;
        if (native != null) details["socketError"] = native.SocketErrorCode.ToString();
        return details;
    }

    internal static Operation Begin(ClientWebSocket client, string name, int bytes = 0) {
        Start();
        var operation = new Operation {
            Id = Interlocked.Increment(ref opSequence),
            Device = client == null ? currentDevice : transports.GetValue(client, delegate { return new Transport { scope = currentDevice }; }).scope,
            ConnectionId = client == null ? currentConnection : Id(client),
            Name = name,
            Stage = name == "send" ? "send_gate" : name,
            Started = Stopwatch.GetTimestamp(),
            Bytes = bytes
        };
        lock (gate) operations[operation.Id] = operation;
        if (name == "connect") Event("connect_begin", operation.Fields());
        return operation;
    }

    static long Age(long stamp, long now) { return stamp == 0 ? -1 : (now - stamp) * 1000 / Stopwatch.Frequency; }

    static void ReadSystemEvents() {
        try {
            using (EventLog log = new EventLog("System")) {
                int count = 0;
                for (int i = log.Entries.Count - 1, seen = 0; i >= 0 && seen < 512 && count < 8; i--, seen++) {
                    var entry = log.Entries[i];
                    if (entry.TimeGenerated.ToUniversalTime() < DateTime.UtcNow.AddDays(-2)) break;
                    long eventId = entry.InstanceId & 0xFFFF;
                    string stage = eventId == 41 && entry.Source == "Microsoft-Windows-Kernel-Power" ? "kernel_power" : eventId == 6008 && entry.Source == "EventLog" ? "unexpected_shutdown" : (eventId == 1001 && (entry.Source == "BugCheck" || entry.Source == "Microsoft-Windows-WER-SystemErrorReporting") ? "bugcheck" : null);
                    if (stage != null) {
                        Event("os_event", new Dictionary<string, object> { { "eventId", eventId }, { "osRecordId", entry.Index }, { "stage", stage }, { "occurredAt", entry.TimeGenerated.ToUniversalTime().ToString("o") } });
                        count++;
                    }
                }
            }
        } catch { Event("log_gap", new Dictionary<string, object> { { "code", "system_log_unavailable" } }); }
    }

    static void Watch() {
        long lastSnapshot = 0;
        while (!stop.WaitOne(1000)) {
            try {
                List<Operation> slow = new List<Operation>();
                long now = Stopwatch.GetTimestamp();
                Dictionary<string, object> snapshot = null;
                lock (gate) {
                    foreach (var operation in operations.Values) if (!operation.Done && !operation.Slow && Age(operation.Started, now) >= 5000) { operation.Slow = true; slow.Add(operation); }
                    if (Age(lastSnapshot, now) < 120000 && lastSnapshot != 0 && slow.Count == 0) continue;
                    snapshot = new Dictionary<string, object> {
                        { "sendAgeMs", Age(lastSend, now) }, { "receiveAgeMs", Age(lastReceive, now) },
                        { "heartbeatAgeMs", Age(lastHeartbeat, now) }, { "logAckAgeMs", Age(lastAck, now) },
                        { "logDiskAgeMs", journal.DiskAgeMs }, { "pendingEvents", journal.PendingCount },
                        { "sentBytes", sentBytes }, { "receivedBytes", receivedBytes }, { "sendCount", sendCount }, { "receiveCount", receiveCount }
                    };
                    foreach (var operation in operations.Values) if (!operation.Done) { foreach (var item in operation.Fields()) snapshot[item.Key] = item.Value; break; }
                    lastSnapshot = now;
                }
                foreach (var operation in slow) Event("operation_slow", operation.Fields());
                using (Process process = Process.GetCurrentProcess()) {
                    snapshot["workingSetMB"] = process.WorkingSet64 / 1048576.0;
                    snapshot["privateMB"] = process.PrivateMemorySize64 / 1048576.0;
                    snapshot["cpuMs"] = process.TotalProcessorTime.TotalMilliseconds;
                    snapshot["threads"] = process.Threads.Count;
                    snapshot["handles"] = process.HandleCount;
                }
                Event("health", snapshot);
            } catch { }
        }
    }
}
