using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class RemoteConnectionBar : Form
{
    protected override bool ShowWithoutActivation { get { return true; } }
    internal RemoteConnectionBar(Action disconnect)
    {
        Text = "QuietGuard · 원격 연결 중"; AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96F, 96F); ClientSize = new Size(276, 42);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; ShowInTaskbar = false; TopMost = true;
        BackColor = QuietTheme.Surface; ForeColor = QuietTheme.Text; Font = AppFonts.Create(10F, false); Opacity = .97D;
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(12,7,7,7), Margin = Padding.Empty };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(table);
        var state = QuietTheme.Label("●", 10F, Color.FromArgb(126,219,172), false); state.AccessibleName = "연결됨";
        table.Controls.Add(state,0,0); table.Controls.Add(QuietTheme.Label("원격 연결 중", 10F, QuietTheme.Text, true),1,0);
        var button = QuietTheme.Button("끊기", false); button.Font = AppFonts.Create(9F, false); button.BackColor = Color.FromArgb(48,57,72); button.AccessibleName = "원격 연결 끊기"; button.Click += delegate { disconnect(); }; table.Controls.Add(button,2,0);
        QuietTheme.Round(this, 14); VisibleChanged += delegate { if (Visible) Place(); }; SizeChanged += delegate { Place(); };
    }
    void Place() { Rectangle work = Screen.PrimaryScreen.WorkingArea; Location = new Point(work.Left + (work.Width - Width) / 2, work.Top + 10); }
}
