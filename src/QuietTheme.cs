using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Dark theme shared by every window: colours and the few control shapes they are built from.
internal static class QuietTheme
{
    internal static readonly Color Background = Color.FromArgb(20, 24, 31);
    internal static readonly Color Surface = Color.FromArgb(30, 36, 47);
    internal static readonly Color Raised = Color.FromArgb(40, 47, 60);
    internal static readonly Color Text = Color.FromArgb(234, 238, 244);
    internal static readonly Color Muted = Color.FromArgb(152, 162, 178);
    internal static readonly Color Accent = Color.FromArgb(52, 112, 230);

    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    internal static Label Label(string text, float size, Color color, bool bold = false)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty, AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = color, BackColor = Color.Transparent, Font = AppFonts.Create(size, bold) };
    }

    internal static Button Button(string text, bool primary)
    {
        var button = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 4, 0), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = primary ? Accent : Raised, ForeColor = Text, Font = AppFonts.Create(10.5f, primary), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        Round(button, 10);
        return button;
    }

    // One row per size: a positive size is a fixed height, 0 takes the remaining height; columns share the width.
    internal static TableLayoutPanel Table(int columns, params float[] rows)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows.Length, Margin = Padding.Empty, Padding = Padding.Empty, BackColor = Color.Transparent };
        for (int i = 0; i < columns; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
        foreach (float row in rows) table.RowStyles.Add(row > 0 ? new RowStyle(SizeType.Absolute, row) : new RowStyle(SizeType.Percent, 100));
        return table;
    }

    internal static void Column(TableLayoutPanel table, SizeType type, float size)
    {
        table.ColumnStyles.Clear();
        table.ColumnStyles.Add(new ColumnStyle(type, size));
    }

    internal static Control InputFrame(TextBox input)
    {
        var frame = new Panel { Dock = DockStyle.Fill, Margin = input.Margin, BackColor = Raised };
        input.BorderStyle = BorderStyle.None;
        input.BackColor = Raised;
        frame.Controls.Add(input);
        Round(frame, 8);
        return frame;
    }

    internal static void ApplyWindowFrame(Form form)
    {
        // Dark title bar where the desktop window manager offers one (attribute 20, Windows 10 2004 and later).
        form.HandleCreated += delegate
        {
            int dark = 1;
            try { DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int)); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        };
    }

    internal static void Round(Control control, int radius)
    {
        EventHandler shape = delegate
        {
            int d = radius * 2;
            if (control.Width <= d || control.Height <= d) return;
            using (var path = new GraphicsPath())
            {
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(control.Width - d, 0, d, d, 270, 90);
                path.AddArc(control.Width - d, control.Height - d, d, d, 0, 90);
                path.AddArc(0, control.Height - d, d, d, 90, 90);
                path.CloseFigure();
                Region old = control.Region;
                control.Region = new Region(path);
                if (old != null) old.Dispose();
            }
        };
        control.SizeChanged += shape;
        shape(control, EventArgs.Empty);
    }
}
