using System;
using System.Drawing;
using System.Windows.Forms;

sealed class RecoveryWindow : Form {
  static RecoveryWindow instance;
  readonly Label state;
  readonly Button on;
  readonly Button off;
  internal static void Open(){
    if (instance == null || instance.IsDisposed) instance = new RecoveryWindow();
    instance.Show(); instance.Activate();
  }
  internal RecoveryWindow(){
    Text = "QuietGuard · 자동 복구";
    ClientSize = new Size(550, 290);
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    BackColor = QuietTheme.Background; ForeColor = QuietTheme.Text; Font = AppFonts.Create(10);
    QuietTheme.ApplyWindowFrame(this);
    var root = QuietTheme.Table(1, 45, 62, 55, 50);
    root.Padding = new Padding(18); Controls.Add(root);
    root.Controls.Add(QuietTheme.Label("자동 복구", 19, QuietTheme.Text, true), 0, 0);
    root.Controls.Add(QuietTheme.Label("Windows 로그인 후 QuietGuard가 비정상 종료돼 있으면 다시 시작합니다. 직접 종료하면 다음 실행까지 멈춥니다.", 9, QuietTheme.Muted), 0, 1);
    state = QuietTheme.Label("", 11, QuietTheme.Text, true);
    root.Controls.Add(state, 0, 2);
    var buttons = QuietTheme.Table(2, 50, 50);
    on = QuietTheme.Button("켜기", true);
    on.Click += delegate { Switch(true); };
    off = QuietTheme.Button("끄기", false);
    off.Click += delegate { Switch(false); };
    buttons.Controls.Add(on, 0, 0); buttons.Controls.Add(off, 1, 0);
    root.Controls.Add(buttons, 0, 3);
    RefreshState();
  }
  void Switch(bool enabled) {
    try { StartupRecovery.SetEnabled(enabled); }
    catch (Exception ex) { MessageBox.Show(ex.Message, "QuietGuard"); }
    RefreshState();
  }
  void RefreshState() {
    try { state.Text = StartupRecovery.Inspect(); }
    catch (Exception ex) { state.Text = ex.Message; }
    on.Enabled = !StartupRecovery.Enabled;
    off.Enabled = StartupRecovery.Enabled;
  }
}
