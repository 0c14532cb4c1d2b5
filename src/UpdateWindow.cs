using System;
using System.Drawing;
using System.Windows.Forms;

sealed class UpdateWindow : Form {
  static UpdateWindow instance;
  readonly Label state;
  readonly Button check;
  readonly Button install;
  readonly ComboBox mode;
  bool syncing;
  readonly Timer timer;
  internal static void Open(){
    if (instance == null || instance.IsDisposed) instance = new UpdateWindow();
    instance.Show(); instance.Activate();
  }
  internal UpdateWindow(){
    Text = "QuietGuard · 업데이트";
    ClientSize = new Size(550, 330);
    StartPosition = FormStartPosition.CenterScreen;
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
    BackColor = QuietTheme.Background; ForeColor = QuietTheme.Text; Font = AppFonts.Create(10);
    QuietTheme.ApplyWindowFrame(this);
    var root = QuietTheme.Table(1, 45, 45, 62, 55, 50);
    root.Padding = new Padding(18); Controls.Add(root);
    root.Controls.Add(QuietTheme.Label("설치 버전 v" + AppVersion.Current, 19, QuietTheme.Text, true), 0, 0);
    mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    mode.Items.AddRange(new object[] { "수동 확인 및 설치", "자동 확인 및 다운로드", "자동 설치 · 원격 미사용 시" });
    mode.SelectedIndex = ModeIndex();
    mode.SelectedIndexChanged += delegate {
      if (syncing) return;
      try {
        if (mode.SelectedIndex == 2 && MessageBox.Show("서명된 새 버전을 자동 설치합니다. 연결 중에는 설치하지 않고, 실패 시 이전 버전으로 복구합니다. 이 PC에서 자동 설치를 허용할까요?", "QuietGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        UpdateManager.SetMode(mode.SelectedIndex == 2 ? "auto-install" : mode.SelectedIndex == 1 ? "auto-download" : "manual");
      } catch (Exception ex) { MessageBox.Show(ex.Message, "QuietGuard"); }
      finally { syncing = true; mode.SelectedIndex = ModeIndex(); syncing = false; }
    };
    root.Controls.Add(mode, 0, 1);
    root.Controls.Add(QuietTheme.Label("6시간마다 확인 · 자동 설치는 등록 및 연결이 정상이고 원격을 사용하지 않을 때만 진행합니다.", 9, QuietTheme.Muted), 0, 2);
    state = QuietTheme.Label("", 11, QuietTheme.Text, true);
    root.Controls.Add(state, 0, 3);
    var buttons = QuietTheme.Table(2, 50, 50);
    check = QuietTheme.Button("확인 및 다운로드", false);
    check.Click += delegate { UpdateManager.Check(true); RefreshState(); };
    install = QuietTheme.Button("설치 파일 열기", true);
    install.Click += delegate {
      if (MessageBox.Show("설치 시 원격 연결이 끊길 수 있습니다. 검증된 설치 파일을 열까요?", "QuietGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
      try { UpdateManager.OpenInstaller(); }
      catch (Exception ex) { MessageBox.Show(ex.Message, "QuietGuard"); }
    };
    buttons.Controls.Add(check, 0, 0); buttons.Controls.Add(install, 1, 0);
    root.Controls.Add(buttons, 0, 4);

    timer = new Timer { Interval = 500 };
    timer.Tick += delegate { RefreshState(); };
    timer.Start();
    RefreshState();
    FormClosed += delegate { timer.Dispose(); };
  }
  int ModeIndex() { return UpdateManager.Mode == "auto-install" ? 2 : UpdateManager.Mode == "auto-download" ? 1 : 0; }
  void RefreshState() {
    state.Text = UpdateManager.Status;
    check.Enabled = !UpdateManager.Busy;
    install.Enabled = UpdateManager.CanInstall;
    mode.Enabled = !UpdateManager.Busy;
  }
}
