using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

internal static class QuietGuard
{
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    internal static Control Dispatcher;
    internal static NotifyIcon Tray;
    static Form home;
    static Form banner;
    static Label state;
    static readonly List<IDisposable> handles = new List<IDisposable>();
    static readonly List<RegisteredWaitHandle> waits = new List<RegisteredWaitHandle>();
    static Mutex mutex;
    static Timer pulse;

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args)
    {
        SetProcessDPIAware();
        string suffix = Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture);
        if (args.Length > 0 && args[0] == "--admin-host") try { if (AdminHost.Dispatch(ref args)) return; } catch { return; }
        if (args.Length > 0 && args[0] == "--elevated-restart" && !AcceptElevatedRestart(args, suffix)) return;
        if (Array.IndexOf(args, "--verify-installation") >= 0)
        {
            try { ModuleRuntime.Load(Folder); Environment.ExitCode = 0; }
            catch { Environment.ExitCode = 1; }
            return;
        }
        if (Array.IndexOf(args, "--configure-cloud") >= 0)
        {
            try { using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false, true))) CloudCredentials.Save(input.ReadLine()); }
            catch { Environment.ExitCode = 1; }
            return;
        }
        if (Array.IndexOf(args, "--stop") >= 0)
        {
            try { using (var stop = EventWaitHandle.OpenExisting("Local\\QuietGuard.UserStop." + suffix)) stop.Set(); }
            catch (WaitHandleCannotBeOpenedException) { StartupRecovery.PauseStoppedInstallation(Folder); }
            return;
        }
        try { if (AdminHost.Dispatch(ref args)) return; }
        catch (Exception e) { MessageBox.Show(e.Message + "\n설치 파일을 실행해 관리자 호스트를 복구하세요.", "QuietGuard"); return; }
        mutex = new Mutex(true, "Local\\QuietGuard.Instance." + suffix, out bool owned);
        if (!owned)
        {
            try { using (var dashboard = EventWaitHandle.OpenExisting("Local\\QuietGuard.Dashboard." + suffix)) dashboard.Set(); } catch { }
            mutex.Dispose();
            return;
        }
        FileStream changeLock = null;
        bool scheduledRecovery = Array.IndexOf(args, "--recover-if-needed") >= 0;
        try
        {
            if (scheduledRecovery && !StartupRecovery.TryBeginScheduled(Folder, out changeLock)) return;
            UpdateHealth.Configure(args);
            if (!UpdateHealth.Pending && StartupRecovery.HasPendingInstall(Folder)) throw new IOException("완료되지 않은 설치가 있습니다. 설치 파일을 다시 실행해 복구하세요.");
            ModuleRuntime.Load(Folder);
            DeviceAuthorization.Require();
            FeatureSettings.Load(Folder);
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Dispatcher = new Control();
            _ = Dispatcher.Handle;
            StartupRecovery.Start(Folder, scheduledRecovery, UpdateHealth.Pending);
            ConnectionDiagnostics.Start();
            var menu = new ContextMenuStrip { Font = AppFonts.Create(10f) };
            menu.Items.Add("연결 상태", null, (_, __) => OpenHome());
            if (ElevatedUser())
            {
                var elevated = menu.Items.Add("관리자 권한으로 실행 중");
                elevated.Enabled = false;
            }
            else
            {
                menu.Items.Add("관리자 창 제어 켜기…", null, (_, __) => RestartElevated());
            }
            menu.Items.Add("이 PC 등록", null, (_, __) => DeviceRegistration.Open());
            menu.Items.Add("연결 권한 해제", null, (_, __) => ConfirmLocalRevoke());
            if (ModuleRuntime.Has("remote"))
                menu.Items.Add("원격 연결 끊기", null, (_, __) =>
                {
                    if (SupportAccess.Exists) SupportAccess.End(null);
                    RemoteDesktop.StopLocal();
                });
            menu.Items.Add("업데이트", null, (_, __) => UpdateWindow.Open());
            menu.Items.Add("자동 복구", null, (_, __) => RecoveryWindow.Open());
            menu.Items.Add("종료", null, (_, __) => ExitByUser());
            Tray = new NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Text = "QuietGuard · 연결",
                Visible = true,
                ContextMenuStrip = menu
            };
            Tray.DoubleClick += (_, __) => OpenHome();
            Bind("Stop", suffix, () =>
            {
                ModuleRuntime.Stopping = true;
                RemoteDesktop.Disconnect();
                if (!ModuleRuntime.Busy) Application.Exit();
            });
            Bind("CancelStop", suffix, () => ModuleRuntime.Stopping = false);
            Bind("UserStop", suffix, ExitByUser);
            Bind("Dashboard", suffix, OpenHome);
            ModuleRuntime.Start(Folder);
            AdminConnection.Start(Folder);
            UpdateManager.Start(Folder);
            pulse = new Timer { Interval = 1000 };
            pulse.Tick += (_, __) =>
            {
                if (ModuleRuntime.Stopping && !ModuleRuntime.Busy) { Application.Exit(); return; }
                UpdateHealth.Tick();
                StartupRecovery.Tick();
                SupportAccess.Tick();
                if (!DeviceAuthorization.Allowed && RemoteDesktop.Active) RemoteDesktop.Disconnect();
                if (state != null && !state.IsDisposed) state.Text = AdminConnection.LocalRevoked ? "이 PC에서 연결 권한 해제됨" : (!AdminConnection.HasRegistration() ? "등록 코드로 이 PC를 등록하세요" : (!DeviceAuthorization.Allowed ? "사용 승인 확인 중" : (ModuleRuntime.Has("remote") ? RemoteDesktop.Status : "등록된 관리 기능 연결됨")));
                if (RemoteDesktop.Active)
                {
                    if (banner == null || banner.IsDisposed) banner = new RemoteConnectionBar(() => RemoteDesktop.StopLocal());
                    if (!banner.Visible) banner.Show();
                }
                else if (banner != null) banner.Hide();
            };
            pulse.Start();
            if (changeLock != null) { changeLock.Dispose(); changeLock = null; }
            if (Array.IndexOf(args, "--dashboard") >= 0) OpenHome();
            if (!AdminConnection.HasRegistration()) Dispatcher.BeginInvoke((Action)DeviceRegistration.Open);
            Application.Run();
        }
        catch (Exception e)
        {
            var logValues = ConnectionDiagnostics.Failure(e);
            logValues["stage"] = "fatal_main";
            ConnectionDiagnostics.Event("connection_error", logValues);
            Environment.ExitCode = 1;
            if (!UpdateHealth.Pending) MessageBox.Show(e.Message, "QuietGuard");
        }
        finally
        {
            if (changeLock != null) changeLock.Dispose();
            if (pulse != null) pulse.Dispose();
            UpdateHealth.Stop();
            UpdateManager.Stop();
            ModuleRuntime.Stop();
            AdminConnection.Stop();
            ConnectionDiagnostics.Stop();
            foreach (var wait in waits) wait.Unregister(null);
            foreach (var handle in handles) handle.Dispose();
            if (Tray != null) { Tray.Visible = false; Tray.Dispose(); }
            if (home != null) home.Dispose();
            if (banner != null) banner.Dispose();
            if (Dispatcher != null) Dispatcher.Dispose();
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    static void Bind(string name, string suffix, Action action)
    {
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\QuietGuard." + name + "." + suffix);
        handles.Add(handle);
        waits.Add(ThreadPool.RegisterWaitForSingleObject(handle, (_, __) =>
        {
            try { Dispatcher.BeginInvoke(action); } catch { }
        }, null, -1, false));
    }

    static bool ElevatedUser()
    {
        using (var identity = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    static void RestartElevated()
    {
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var info = new ProcessStartInfo(Application.ExecutablePath,
                    "--elevated-restart " + Process.GetCurrentProcess().Id + " " + identity.User.Value)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(info);
            }
        }
        catch (Win32Exception e)
        {
            if (e.NativeErrorCode != 1223) MessageBox.Show("관리자 권한 실행을 시작하지 못했습니다.", "QuietGuard");
        }
    }

    static bool AcceptElevatedRestart(string[] args, string suffix)
    {
        try
        {
            int processId;
            if (args.Length != 3 || !int.TryParse(args[1], out processId) || !ElevatedUser()) return false;
            using (var identity = WindowsIdentity.GetCurrent())
            if (identity.User.Value != args[2])
            {
                MessageBox.Show("기존 등록을 보존하려면 같은 Windows 계정에서 승인하세요.", "QuietGuard");
                return false;
            }
            using (var prior = Process.GetProcessById(processId))
            {
                if (prior.SessionId != Process.GetCurrentProcess().SessionId ||
                    !string.Equals(prior.MainModule.FileName, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase)) return false;
                using (var stop = EventWaitHandle.OpenExisting("Local\\QuietGuard.Stop." + suffix)) stop.Set();
                if (!prior.WaitForExit(30000))
                {
                    try { using (var cancel = EventWaitHandle.OpenExisting("Local\\QuietGuard.CancelStop." + suffix)) cancel.Set(); } catch { }
                    MessageBox.Show("진행 중인 PC 작업이 끝난 뒤 다시 시도하세요.", "QuietGuard");
                    return false;
                }
            }
            return true;
        }
        catch
        {
            MessageBox.Show("관리자 창 제어를 시작하지 못했습니다. 기존 실행 상태를 확인하세요.", "QuietGuard");
            return false;
        }
    }

    static void ExitByUser()
    {
        try { StartupRecovery.PauseForExit(); }
        catch (Exception e) { MessageBox.Show(e.Message, "QuietGuard"); return; }
        if (SupportAccess.Exists) SupportAccess.End(null);
        RemoteDesktop.StopLocal(true);
        Application.Exit();
    }

    static void OpenHome()
    {
        if (home == null || home.IsDisposed)
        {
            home = new Form
            {
                Text = (ModuleRuntime.Has("remote") ? "QuietGuard · 연결" : "QuietGuard · PC 등록 및 관리"), ClientSize = new Size(560, ModuleRuntime.Has("remote") ? 350 : 280),
                StartPosition = FormStartPosition.CenterScreen, Font = AppFonts.Create(11f), BackColor = QuietTheme.Background, ForeColor = QuietTheme.Text
            };
            QuietTheme.ApplyWindowFrame(home);
            var root = QuietTheme.Table(1, 24, 50, 0, 16, 44);
            root.Padding = new Padding(28);
            home.Controls.Add(root);
            root.Controls.Add(QuietTheme.Label("QuietGuard · v" + AppVersion.Current, 10, QuietTheme.Muted, false), 0, 0);
            root.Controls.Add(QuietTheme.Label((ModuleRuntime.Has("remote") ? "원격 연결" : "PC 등록 및 관리"), 22, QuietTheme.Text, true), 0, 1);
            var panel = QuietTheme.Table(1, 38, 0);
            panel.BackColor = QuietTheme.Surface;
            panel.Padding = new Padding(18, 12, 18, 12);
            panel.Margin = new Padding(0, 8, 0, 0);
            QuietTheme.Round(panel, 14);
            root.Controls.Add(panel, 0, 2);
            panel.Controls.Add(QuietTheme.Label(Environment.MachineName, 13, QuietTheme.Text, true), 0, 0);
            state = QuietTheme.Label("연결 확인 중", 11, QuietTheme.Muted, false);
            panel.Controls.Add(state, 0, 1);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false };
            root.Controls.Add(actions, 0, 4);
            actions.Layout += (_, __) =>
            {
                int total = 0;
                foreach (Control control in actions.Controls) total += control.Width + control.Margin.Horizontal;
                if (actions.Controls.Count > 0) total -= actions.Controls[actions.Controls.Count - 1].Margin.Right;
                int left = Math.Max(0, (actions.ClientSize.Width - total) / 2);
                if (actions.Padding.Left != left) actions.Padding = new Padding(left, 0, 0, 0);
            };
            var register = QuietTheme.Button("이 PC 등록", true);
            register.Dock = DockStyle.None; register.Size = new Size(180, 44); register.Margin = new Padding(0, 0, 14, 0);
            register.Click += (_, __) => DeviceRegistration.Open();
            actions.Controls.Add(register);
            if (ModuleRuntime.Has("remote"))
            {
                var end = QuietTheme.Button("원격 연결 끊기", false);
                end.Dock = DockStyle.None; end.Size = new Size(180, 44);
                end.Click += (_, __) =>
                {
                    if (SupportAccess.Exists) SupportAccess.End(null);
                    RemoteDesktop.StopLocal();
                };
                actions.Controls.Add(end);
            }
        }
        home.Show();
        home.WindowState = FormWindowState.Normal;
        home.Activate();
    }

    internal static async void ConfirmLocalRevoke()
    {
        if (SupportAccess.Exists) { MessageBox.Show("일회성 지원 종료를 사용하세요."); return; }
        if (!AdminConnection.HasPersistentRegistration()) return;
        if (MessageBox.Show("지속 연결 권한을 해제할까요? 설정과 기록은 보존합니다.", "QuietGuard", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            string message = await Task.Run(() => AdminConnection.RevokeLocal());
            MessageBox.Show(message, "QuietGuard");
        }
        catch (Exception e) { MessageBox.Show(e.Message, "QuietGuard"); }
    }

    internal static bool ConfirmSupport(string session)
    {
        return Prompt("일회성 원격 지원", "코드 발급 계정: " + SupportAccess.Account + "\n현재 담당자에게 이번 한 번의 화면 제어를 허용할까요?", () => SupportAccess.Pending(session));
    }

    static bool Prompt(string title, string text, Func<bool> valid)
    {
        var answer = new TaskCompletionSource<bool>();
        var cancel = new CancellationTokenSource();
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!valid() || cancel.IsCancellationRequested) { answer.TrySetResult(false); return; }
                using (var dialog = new Form { Text = title, ClientSize = new Size(520, 280), StartPosition = FormStartPosition.CenterScreen, TopMost = true, Font = AppFonts.Create(11f) })
                {
                    var label = new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(18) };
                    var allow = new Button { Text = "허용", Dock = DockStyle.Bottom, Height = 48, DialogResult = DialogResult.Yes };
                    var deny = new Button { Text = "거부", Dock = DockStyle.Bottom, Height = 48, DialogResult = DialogResult.No };
                    dialog.Controls.Add(label); dialog.Controls.Add(allow); dialog.Controls.Add(deny);
                    dialog.CancelButton = deny;
                    var timer = new Timer { Interval = 250 };
                    try
                    {
                        timer.Tick += (_, __) => { if (!valid() || cancel.IsCancellationRequested) dialog.Close(); };
                        timer.Start();
                        answer.TrySetResult(dialog.ShowDialog() == DialogResult.Yes && valid() && !cancel.IsCancellationRequested);
                    }
                    finally { timer.Dispose(); }
                }
            }));
            return answer.Task.Wait(22000) && answer.Task.Result;
        }
        catch { return false; }
        finally { cancel.Cancel(); }
    }
}
