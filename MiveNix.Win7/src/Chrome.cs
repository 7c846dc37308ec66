/*
 * Draws two themed controls. Field is a rounded, self-painted box around a borderless text box
 * whose Text it forwards, and it lays the box out inside a margin. Toast is a short message pinned
 * above the bottom centre of a host control; Show sizes it to the wrapped text, clips it to a
 * rounded region, slides it up if it was hidden, and restarts a timer that hides it again.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MiveNix.Ui;

namespace MiveNix.Win7 {

    // a rounded box around a borderless text box with a cue banner;
    // clicking the box focuses the text
    internal sealed class Field : Panel, IThemed, IBackground {
        /// <summary>
        /// EM_SETCUEBANNER; the wParam of 1 below keeps the cue visible while the box has focus.
        /// </summary>
        const int EmSetCueBanner = 0x1501;

        readonly string _cue;
        public TextBox Box { get; } = new TextBox { BorderStyle = BorderStyle.None };

        public Field(string cue) {
            _cue = cue;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Box.Font = Ui.Font(10);
            Controls.Add(Box);
            // the border colour and width depend on Box.Focused, so focus changes repaint the
            // frame.
            Box.GotFocus += (_, _) => Invalidate();
            Box.LostFocus += (_, _) => Invalidate();
            // the cue is set once the text box has a handle
            Box.HandleCreated += (_, _) => SendMessage(Box.Handle, EmSetCueBanner, (IntPtr)1, _cue);
            Cursor = Cursors.IBeam;
            Click += (_, _) => Box.Focus();
            ApplyTheme();
        }

        /// <summary>
        /// reads and writes go straight to the inner text box, so the panel's own Text is never
        /// used.
        /// </summary>
        public override string Text { get => Box.Text; set => Box.Text = value; }

        public Color Background => Theme.Current.Surface2;

        public void ApplyTheme() {
            Box.BackColor = Theme.Current.Surface2;
            Box.ForeColor = Theme.Current.Text;
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposed)
            => new Size(proposed.Width > 0 ? proposed.Width : Ui.S(300), Box.PreferredHeight + Ui.S(20));

        /// <summary>
        /// keeps the text box vertically centred with a scaled 12-unit inset on each side, and
        /// never narrower than 10 pixels.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e) {
            int h = Box.PreferredHeight;
            Box.SetBounds(Ui.S(12), (Height - h) / 2, Math.Max(10, Width - Ui.S(24)), h);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // catches a theme change that reached this control without an ApplyTheme call.
            if (Box.BackColor != Theme.Current.Surface2 || Box.ForeColor != Theme.Current.Text) ApplyTheme();
            Graphics g = e.Graphics;
            g.Clear(Ui.BackOf(this));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // the half-pixel inset puts the 1-pixel stroke on pixel centres so it stays crisp.
            using var path = Ui.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Ui.S(8));
            using (var b = new SolidBrush(Theme.Current.Surface2)) g.FillPath(b, path);
            using var pen = new Pen(Box.Focused ? Theme.Current.Accent : Theme.Current.Border,
                                    Box.Focused ? 1.5f : 1f);
            g.DrawPath(pen, path);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);
    }

    // a transient message that rises at the bottom of the host and hides
    // itself after a few seconds
    internal sealed class Toast : Painted {
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 3800 };

        public Toast() {
            _timer.Tick += (_, _) => { _timer.Stop(); Visible = false; };
            Visible = false;
        }

        public void Show(string text, Control host) {
            Text = text;
            // e.g. an 800-wide host at scale 1 gives w = min(560, 768) = 560, so text wraps at
            // 528; a 300x18 result makes a 334x38 toast 18 above the bottom.
            int w = Math.Min(Ui.S(560), host.ClientSize.Width - Ui.S(32));
            Size s = Ui.Measure(text, Ui.Font(9.5f), w - Ui.S(32), true);
            int width = s.Width + Ui.S(34), height = s.Height + Ui.S(20);
            int top = host.ClientSize.Height - height - Ui.S(18);

            // rise from below rather than appearing
            bool rise = !Visible;
            // a toast that is already showing just moves in place; a hidden one starts 14 scaled
            // units lower and is animated up to top.
            SetBounds((host.ClientSize.Width - width) / 2, top + (rise ? Ui.S(14) : 0), width, height);
            using (var path = Ui.Round(new RectangleF(0, 0, width, height), Ui.S(10)))
                Region = new Region(path);
            Visible = true;
            if (rise) {
                Motion.Run(Motion.Large, t => Top = top + (int)Math.Round(Ui.S(14) * (1 - t)));
            }
            BringToFront();
            Invalidate();
            // restarting the timer means each new Show gets the full 3.8 seconds, however many
            // came before.
            _timer.Stop(); _timer.Start();
        }

        protected override void PaintContent(Graphics g) {
            // colours are inverted: the background uses the text colour and the text uses the
            // background colour.
            g.Clear(Painted.P.Text);               // ink on paper
            Ui.Text(g, Text, Ui.Font(9.5f), new Rectangle(Ui.S(17), 0, Width - Ui.S(34), Height),
                Painted.P.Bg, TextFormatFlags.TextBoxControl | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing) { if (disposing) _timer.Dispose(); base.Dispose(disposing); }
    }
}
