using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiveNix.Win7;

/// <summary>Message boxes in the window's own look: a heading, the text beside the icon, and a row of
/// buttons, the first of them the main one.</summary>
internal static class TorvotraDialog
{
    /// <summary>A MessageBox.Show in our look; the caption is the window title.</summary>
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => buttons == MessageBoxButtons.YesNo
            ? Run(owner, caption, "", text, icon, DialogResult.No, ("Да", DialogResult.Yes), ("Нет", DialogResult.No))
            : Run(owner, caption, "", text, icon, DialogResult.OK, ("ОК", DialogResult.OK));

    /// <summary>A question with its own answers; closing the window answers <paramref name="closeResult"/>.</summary>
    public static DialogResult Ask(IWin32Window owner, string title, string text, MessageBoxIcon icon, DialogResult closeResult,
        params (string Text, DialogResult Result)[] buttons)
        => Run(owner, title, title, text, icon, closeResult, buttons);

    static DialogResult Run(IWin32Window owner, string caption, string heading, string text, MessageBoxIcon icon,
        DialogResult closeResult, params (string Text, DialogResult Result)[] buttons)
    {
        var answer = closeResult;
        using var form = new Form
        {
            Text = caption, Font = Ui.Font(9.5f), AutoScaleMode = AutoScaleMode.None,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, KeyPreview = true, BackColor = Theme.Current.Bg,
        };
        var body = new Box { Gap = Ui.S(14), Padding = new Padding(Ui.S(22), Ui.S(20), Ui.S(22), Ui.S(18)), Dock = DockStyle.Top };
        if (heading.Length > 0) body.Controls.Add(new TextLine(heading, 12f, Tone.Text, true));
        var (glyph, tone) = icon switch
        {
            MessageBoxIcon.Warning => (Glyph.Warning, Tone.Warn),
            MessageBoxIcon.Error => (Glyph.Close, Tone.Bad),
            MessageBoxIcon.Question => (Glyph.Help, Tone.Accent),
            MessageBoxIcon.Information => (Glyph.Info, Tone.Accent),
            _ => (Glyph.None, Tone.Text),
        };
        body.Controls.Add(new NoteLine(glyph, tone, text));
        var row = new Box { Flow = Flow.Wrap, Gap = Ui.S(8), Margin = new Padding(0, Ui.S(6), 0, 0) };
        PillButton? first = null;
        foreach (var (label, result) in buttons)
        {
            var button = new PillButton(label, Glyph.None, first == null ? ButtonKind.Primary : ButtonKind.Default);
            button.Click += delegate { answer = result; form.Close(); };
            first ??= button;
            row.Controls.Add(button);
        }
        body.Controls.Add(row);
        form.Controls.Add(body);
        form.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };
        int width = Ui.S(460);
        form.ClientSize = new Size(width, body.GetPreferredSize(new Size(width, 0)).Height);
        form.Shown += delegate { first?.Focus(); };
        Theme.Paint(form);
        form.ShowDialog(owner);
        return answer;
    }
}

/// <summary>A notification in the corner of the screen, outside the main window: a stripe in its tone, a
/// title and a line of text. A click on it runs the action; it closes by itself after a while.</summary>
internal sealed class TorvotraToast : Form
{
    static TorvotraToast? _shown;

    readonly string _title, _text;
    readonly Tone _tone;
    readonly Timer _timer = new() { Interval = 8000 };

    TorvotraToast(string title, string text, Tone tone, Action onClick)
    {
        _title = title;
        _text = text;
        _tone = tone;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        int width = Ui.S(340), textW = width - Ui.S(56);
        int height = Ui.S(16) + Ui.Measure(title, Ui.Semibold(10f), textW).Height + Ui.S(4) + Ui.Measure(text, Ui.Font(9.5f), textW).Height + Ui.S(16);
        var area = Screen.PrimaryScreen.WorkingArea;
        Bounds = new Rectangle(area.Right - width - Ui.S(16), area.Bottom - height - Ui.S(16), width, height);
        Click += delegate { Close(); onClick(); };
        _timer.Tick += delegate { Close(); };
        _timer.Start();
    }

    protected override bool ShowWithoutActivation => true;

    public static void Show(string title, string text, Tone tone, Action onClick)
    {
        _shown?.Close();
        _shown = new TorvotraToast(title, text, tone, onClick);
        _shown.FormClosed += (s, _) => { if (ReferenceEquals(_shown, s)) _shown = null; };
        Motion.FadeIn(_shown);
        _shown.Show();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.Clear(p.Surface);
        using (var pen = new Pen(p.Border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        using (var stripe = new SolidBrush(Ui.ColorOf(_tone))) g.FillRectangle(stripe, 0, 0, Ui.S(4), Height);
        var glyph = _tone is Tone.Bad or Tone.Warn ? Glyph.Warning : Glyph.Info;
        Icons.Draw(g, glyph, new RectangleF(Ui.S(16), Ui.S(16), Ui.S(20), Ui.S(20)), Ui.ColorOf(_tone));
        int x = Ui.S(44), w = Width - Ui.S(56);
        int titleH = Ui.Measure(_title, Ui.Semibold(10f), w).Height;
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
        Ui.Text(g, _title, Ui.Semibold(10f), new Rectangle(x, Ui.S(16), w, titleH), p.Text, flags);
        Ui.Text(g, _text, Ui.Font(9.5f), new Rectangle(x, Ui.S(20) + titleH, w, Height), p.Muted, flags);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
