using System;
using System.Diagnostics;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class ConnectionRecovery {
    internal const int ConnectTimeoutMs = 15000;
    internal const int SendTimeoutMs = 10000;
    internal const int IdleBeforePingMs = 20000;
    internal const int PongTimeoutMs = 15000;
    internal const int ViewerLeaseSeconds = 45;
    internal const int LocalStopHoldSeconds = 150;

    internal static long Now { get { return Stopwatch.GetTimestamp(); } }
    internal static long Seconds(int n) { return Stopwatch.Frequency * n; }
    internal static void WaitFor(Task operation, int timeoutMs, CancellationToken cancellation) {
        try { if (!operation.Wait(timeoutMs, cancellation)) throw new TimeoutException("원격 통신 완료 시간 초과"); }
        catch (AggregateException) { operation.GetAwaiter().GetResult(); throw; }
        catch {
            operation.ContinueWith(delegate(Task task) { GC.KeepAlive(task.Exception); }, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            throw;
        }
        operation.GetAwaiter().GetResult();
    }
    internal static int RetryDelay(int failures, int jitter) {
        int exponential = Math.Min(30000, 3000 * (1 << Math.Max(0, Math.Min(4, failures))));
        return exponential + Math.Max(0, Math.Min(500, jitter));
    }
}
