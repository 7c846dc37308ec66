/*
 * Draws an animated orb button whose look follows an OrbState. Apply records colour targets and
 * starts one-shot events (flood, wave, pop, shake, exhale, shield drawing); a WinForms timer then
 * calls Tick, which advances every clock by the elapsed time and repaints. The timer runs only
 * while the control is shown and something is moving, then stops; Wake restarts it. PaintContent
 * rebuilds the aura bitmap from OrbRaster only when marked stale, then draws the ball, the
 * spreading new fill, the power or shield icon, the caption and the focus ring over it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MiveNix.Ui;

namespace MiveNix.Win7 {

    // the orb behind a button-shaped hit area
    internal sealed class PowerButton : Pressable {
        const int Fps = 24, CalmFps = 16;
        const double ColorSeconds = .40, WaveSeconds = .9, WaveGap = .20;
        const double IdleSeconds = 30, ShakeSeconds = .46;
        const double PopSeconds = .42, ExhaleSeconds = .36;
        const double IconSeconds = .35, FloodSeconds = .46, DrawSeconds = .7;

        /// <summary>
        /// 41 ms is 1000 / Fps; Tick later switches between 41 and 62 ms.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 41 };
        OrbRaster _raster;
        Bitmap _bitmap;
        bool _stale = true;
        OrbState _state;
        /// <summary>
        /// the first Apply snaps colours and icon to their targets instead of animating from
        /// defaults.
        /// </summary>
        bool _first = true;
        bool _active;
        DateTime _last = DateTime.UtcNow;
        double _phase, _breath;

        // comet: eases in while working and decays once settled, never a hard cut
        double _cometAngle, _comet;
        Rgb _auraFrom, _auraTo;
        Rgb _fillFrom, _fillTo;
        double _colorT = 1;

        // the fill floods in when the connection establishes
        Rgb _floodFrom;

        // seconds into each event; negative = not playing
        double _wave = -1, _shake = -1, _pop = -1, _exhale = -1, _flood = -1, _draw = -1;
        double _icon, _iconTarget;
        DateTime _poked = DateTime.UtcNow;

        public int Diameter { get; set; } = Ui.S(240);

        public PowerButton() {
            _timer.Tick += (_, _) => Tick();
            ForeColor = Color.White;
        }

        public bool Shown {
            get => _shown;
            set { if (_shown != value) { _shown = value; Wake(); } }
        }
        bool _shown;

        public bool Active {
            get => _active;
            set { if (_active != value) { _active = value; if (value) _poked = DateTime.UtcNow; Wake(); } }
        }

        // pointer movement means someone is looking at the window; a fading
        // gradient has to hear about it or the window stays asleep
        public void Poke() { _poked = DateTime.UtcNow; Wake(); }

        public void Apply(OrbState state, Color tone, Color fill) {
            var was = _state;
            bool changed = state != was;
            _state = state;

            Rgb t = Rgb.FromBytes(tone.R, tone.G, tone.B), f = Rgb.FromBytes(fill.R, fill.G, fill.B);

            // the new fill floods the orb when it connects
            if (changed && !_first && Motion && state == OrbState.Connected && !Same(f, _fillTo)) {
                _floodFrom = CurrentFill;
                _flood = 0;
            }
            if (_first) { _auraFrom = _auraTo = t; _fillFrom = _fillTo = f; _colorT = 1; }
            else if (!Same(t, _auraTo) || !Same(f, _fillTo)) {
                // starting from the interpolated colour means a change during a transition
                // continues from where it is instead of jumping.
                _auraFrom = CurrentAura;
                _fillFrom = CurrentFill;
                _auraTo = t;
                _fillTo = f;
                _colorT = 0;
            }

            bool showShield = state is OrbState.Connecting or OrbState.Reconnecting or OrbState.Exiting;
            _iconTarget = showShield ? 1 : 0;
            // with UI effects off the icon switches at once, and the Motion checks here start no
            // events.
            if (_first || !Motion) _icon = _iconTarget;

            if (changed && !_first && Motion) {
                // connected draws the shield, a failure shakes, giving up exhales
                if (state == OrbState.Connected) { _wave = 0; _pop = 0; _draw = 0; }
                else if (state == OrbState.Failed) _shake = 0;
                else if (state == OrbState.Off && was is OrbState.Connecting or OrbState.Reconnecting)
                    _exhale = 0;
            }

            _first = false;
            _stale = true;
            Wake();
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposed) {
            int side = proposed.Width > 0 ? Math.Min(proposed.Width, Diameter) : Diameter;
            return new Size(side, side);
        }

        /// <summary>
        /// inside this class the name Motion means this property, which is why the static Motion
        /// class is written out in full further down.
        /// </summary>
        static bool Motion => SystemInformation.UIEffectsEnabled;

        bool Working => _state is OrbState.Connecting or OrbState.Reconnecting;

        double CometSeconds => _state == OrbState.Reconnecting ? 2.5 : 1.25;

        Rgb CurrentAura => Rgb.Lerp(_auraFrom, _auraTo, Ease(_colorT));
        Rgb CurrentFill => Rgb.Lerp(_fillFrom, _fillTo, Ease(_colorT));

        /// <summary>
        /// shimmer stops 30 seconds after the last Poke or activation, letting the timer sleep on
        /// an idle window.
        /// </summary>
        bool Shimmer => _active && Motion && (DateTime.UtcNow - _poked).TotalSeconds < IdleSeconds;

        bool Busy => Working || _comet > 0 || _colorT < 1 || _wave >= 0
            || _shake >= 0 || _pop >= 0 || _exhale >= 0 || _flood >= 0 || _draw >= 0
            || Math.Abs(_icon - _iconTarget) > .001;

        bool NeedsFrames => _shown && (Shimmer || Busy);

        void Wake() {
            if (!NeedsFrames || _timer.Enabled) return;
            _last = DateTime.UtcNow;          // dt would otherwise span the sleep
            _timer.Start();
        }

        void Tick() {
            DateTime now = DateTime.UtcNow;
            // capping dt at 0.1 s stops a stalled message loop from skipping whole animations in
            // one step.
            double dt = Math.Min(.1, (now - _last).TotalSeconds);
            _last = now;
            bool working = Working;

            // connecting turns fast, every other idle motion is slow; frozen
            // while asleep, so waking resumes rather than jumping
            double rate = _state == OrbState.Connecting ? 2.5
                        : _state == OrbState.Reconnecting ? 1.4 : 1;
            // phase is frozen unless shimmering or working, so a waking orb resumes its drift
            // where it stopped.
            if (Shimmer || working) _phase += dt * rate;
            _breath += dt * (_state == OrbState.Connecting ? 1.8
                                : _state == OrbState.Waiting ? .6 : 1);

            // eases in or out over about a quarter of a second
            _comet = working
                ? Math.Min(1, _comet + dt / .22)
                : Math.Max(0, _comet - dt / .2);
            if (_comet > 0) _cometAngle += dt * 2 * Math.PI / CometSeconds;

            _flood = Advance(_flood, dt, FloodSeconds);
            _draw = Advance(_draw, dt, DrawSeconds);

            if (_colorT < 1) _colorT = Math.Min(1, _colorT + dt / ColorSeconds);
            // the wave clock runs 1.1 s in total so the second ring, which starts 0.2 s later, can
            // also finish.
            if (_wave >= 0) { _wave += dt; if (_wave > WaveSeconds + WaveGap) _wave = -1; }
            _shake = Advance(_shake, dt, ShakeSeconds);
            _pop = Advance(_pop, dt, PopSeconds);
            _exhale = Advance(_exhale, dt, ExhaleSeconds);
            // the icon moves toward its target at 1 / IconSeconds per second, e.g. 0 to 1 in 0.35
            // s.
            _icon = _icon < _iconTarget ? Math.Min(_iconTarget, _icon + dt / IconSeconds)
                  : Math.Max(_iconTarget, _icon - dt / IconSeconds);
            _stale = true;
            Invalidate();

            // stops on the frame where nothing is left to animate; otherwise busy work runs at 24
            // fps and shimmer alone at 16.
            if (!NeedsFrames) { _timer.Stop(); return; }
            int interval = 1000 / (Busy ? Fps : CalmFps);
            if (_timer.Interval != interval) _timer.Interval = interval;
        }

        /// <summary>
        /// a clock of -1 stays idle; otherwise it advances until it would pass length, e.g. 0.40 +
        /// 0.04 against 0.42 returns -1.
        /// </summary>
        static double Advance(double t, double dt, double length)
            => t < 0 ? -1 : t + dt <= length ? t + dt : -1;

        // a 240-unit design resolution
        void RenderAura(int side) {
            // a new raster and a fresh premultiplied bitmap are made whenever the raster size no
            // longer matches the side.
            if (_raster == null || _raster.Size != side) {
                _raster = new OrbRaster(side / 240f);
                _bitmap?.Dispose();
                _bitmap = new Bitmap(_raster.Size, _raster.Size,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                _stale = true;
            }
            if (!_stale || _bitmap == null) return;          // nothing else moves the pixels
            _stale = false;

            // swell completes one cycle per 2.6 units of _breath, and the breath clock speeds up
            // or slows down with the state.
            double swell = Math.Sin(_breath * 2 * Math.PI / 2.6);   // sinusoidal, not triangular
            double depth = Working ? .030 : _state == OrbState.Waiting ? .026 : .018;

            var frame = new OrbFrame {
                Aura = CurrentAura, Fill = CurrentFill,
                Peak = Painted.P.IsDark ? .30f : .24f,
                Breath = (float)(1 + depth * swell),
                Bright = (float)(_state == OrbState.Waiting ? .72 + .28 * swell : .8 + .2 * swell),
                PhaseA = (float)(_phase * 2 * Math.PI / 9),
                PhaseB = (float)(Math.PI - _phase * 2 * Math.PI / 13),
                Comet = (float)_comet, CometAngle = (float)_cometAngle,
                Wave1 = _wave >= 0 ? (float)(_wave / WaveSeconds) : -1,
                Wave2 = _wave >= WaveGap ? (float)((_wave - WaveGap) / WaveSeconds) : -1,
            };
            _raster.Render(frame);

            var data = _bitmap.LockBits(new Rectangle(0, 0, _raster.Size, _raster.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try {
                // rows are copied one at a time to honour the bitmap's Stride rather than assuming
                // it equals the width.
                for (int y = 0; y < _raster.Size; y++) {
                    System.Runtime.InteropServices.Marshal.Copy(
                        _raster.Pixels, y * _raster.Size, data.Scan0 + y * data.Stride, _raster.Size);
                }
            } finally { _bitmap.UnlockBits(data); }
        }

        protected override void PaintContent(Graphics g) {
            int side = Math.Min(Width, Height);
            if (side < 20) return;
            RenderAura(side);
            int ox = (Width - side) / 2, oy = (Height - side) / 2;
            if (_bitmap != null) g.DrawImageUnscaled(_bitmap, ox, oy);

            float u = side / 240f;
            double snap = 1;
            // pop peaks at +5% halfway through; an exhale, if also running, replaces it with up to
            // -7%; pressing scales the result by a further 0.97.
            if (_pop >= 0) snap = 1 + .05 * Math.Sin(Math.PI * _pop / PopSeconds);
            if (_exhale >= 0) snap = 1 - .07 * Math.Sin(Math.PI * _exhale / ExhaleSeconds);
            if (Pressed) snap *= .97;

            // 2.5 side-to-side swings of up to 9 scaled units that shrink linearly to nothing over
            // ShakeSeconds.
            double nod = _shake < 0 ? 0 : 9 * u * Math.Sin(_shake / ShakeSeconds * 5 * Math.PI) * (1 - _shake / ShakeSeconds);
            // radius 75 in the 240-unit design, so at side 240 the ball is 150 pixels across.
            float ball = (float)(75 * u * snap);
            float cx = ox + side / 2f + (float)nod, cy = oy + side / 2f;
            RectangleF box = new RectangleF(cx - ball, cy - ball, ball * 2, ball * 2);

            // while flooding, the old fill lies under the spreading new one
            Color colour = ToColor(_flood >= 0 ? _floodFrom : CurrentFill);
            if (Hover && !Pressed) colour = Theme.Mix(colour, Color.White, .08f);
            using (var skin = new LinearGradientBrush(box,
                       Theme.Mix(colour, Color.White, .12f), Theme.Mix(colour, Color.Black, .14f), 90f))
                g.FillEllipse(skin, box);

            if (_flood >= 0) {
                // the new fill spreads out from the centre
                float radius = ball * MiveNix.Win7.Motion.Ease((float)(_flood / FloodSeconds));
                var clear = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
                Color to = ToColor(_fillTo);
                if (radius > 1)
                    using (var rising = new LinearGradientBrush(box,
                        Theme.Mix(to, Color.White, .12f),
                        Theme.Mix(to, Color.Black, .14f), 90f))
                        g.FillEllipse(rising, clear);
            }

            float icon = 40 * u;
            var tile = new RectangleF(cx - icon / 2, box.Y + box.Height * .20f, icon, icon);
            double off = 1 - _icon, on = _icon;

            // the power glyph shrinks from full size to 60% while it fades out.
            if (off > .01) Icons.Draw(g, Glyph.Power, Scale(tile, .6 + .40 * off),
                Color.FromArgb((int)(255 * off), Color.White));
            if (on > .01) {
                // the shield arrives, then the check is written into it
                double open = .7 + .3 * MiveNix.Win7.Motion.Ease((float)on);
                RectangleF shield = Scale(tile, open);
                Color shieldColour = Color.FromArgb((int)(255 * on), Color.White);
                // the shield grows over the first 70% of DrawSeconds (0.49 s) and the check fades
                // in between 55% and 100%; outside a drawing event both are full.
                float grow = _draw >= 0 ? MiveNix.Win7.Motion.Ease((float)Math.Min(1, _draw / (DrawSeconds * .7))) : 1;
                float mark = _draw >= 0 ? (float)Math.Max(0, Math.Min(1, (_draw / DrawSeconds - .55) / .45)) : 1;
                Theme.DrawShield(g, shield, shieldColour, grow);
                if (mark > .01f) Icons.Draw(g, Glyph.Check, Scale(shield, .62),
                    Color.FromArgb((int)(shieldColour.A * mark), Color.White));
            }

            // the caption sits in a band that starts 56% of the way down the ball and is 26% of
            // its height.
            Ui.Text(g, Text, Ui.Font(12, FontStyle.Bold),
                new Rectangle((int)box.X, (int)(box.Y + box.Height * .56f), (int)box.Width, (int)(box.Height * .26f)),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);

            FocusRing(g, box, box.Width / 2);
        }

        static RectangleF Scale(RectangleF box, double k) {
            float w = (float)(box.Width * k), h = (float)(box.Height * k);
            return new RectangleF(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
        }

        /// <summary>
        /// smoothstep 3t² - 2t³, e.g. 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static float Ease(double t) => (float)(t * t * (3 - 2 * t));

        /// <summary>
        /// channels are truncated, not rounded, when scaled to 0-255.
        /// </summary>
        static Color ToColor(Rgb c)
            => Color.FromArgb((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));
        /// <summary>
        /// colours count as the same when the summed channel difference is under 0.004, so tiny
        /// drifts start no transition.
        /// </summary>
        static bool Same(Rgb a, Rgb b)
            => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < .004f;

        protected override void Dispose(bool disposing) {
            if (disposing) { _timer.Dispose(); _bitmap?.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            // a resize must repaint the aura even when no animation clock is running.
            _stale = true;
        }
    }
}
