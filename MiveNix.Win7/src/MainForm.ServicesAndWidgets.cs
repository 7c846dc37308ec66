/*
 * Holds the main window's service-route menu, the save it starts, and the widgets the window
 * paints itself. Picking an item in the route menu calls SetServiceRouteAsync, which hands the
 * choice to the supervisor, reports the result in a toast and redraws the services list. The
 * shared _servicesBusy flag lets only one save run at a time. Facts about the machine (admin
 * rights, Windows caption, .NET Framework release, core version) are read through Lazy fields, so
 * each is computed on first use and then reused. The nested and internal controls (header bar, nav
 * rail, traffic tile, profile card, about line, guide header) do their own layout and painting
 * from the current theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using MiveNix.Core;
using MiveNix.Core.Storage;
using MiveNix.Core.Platform;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Routing;
using MiveNix.Core.SingBox;
using System.IO;

namespace MiveNix.Win7
{
    /// <summary>
    /// The main window.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Opens a three-item route menu just inside the bottom-left of the given row, placed
        /// relative to anchor.
        /// </summary>
        private void ShowCompanionMenu(Control anchor, ServiceItem companion, Rectangle row)
        {
            // The stored choice (following the game when none is stored) gets the check mark, and
            // choosing it again does nothing.
            var chosen = ServiceCatalog.Chosen(companion.Id, _store.Current.ServiceChoices);
            var menu = new ContextMenuStrip();
            // Each item compares against the route read when the menu opened, so the check mark
            // and the no-op test agree with each other.
            void add(string text, ServiceRoute route)
            {
                var item = new ToolStripMenuItem(text) { Checked = route == chosen };
                // The save is fire-and-forget; failures inside the try are shown as a toast by
                // SetServiceRouteAsync itself.
                item.Click += (_, _) => { if (route != chosen) _ = SetServiceRouteAsync(companion, route); };
                menu.Items.Add(item);
            }
            add("Следом за игрой", ServiceRoute.FollowGame);
            add("Через VPN", ServiceRoute.Vpn);
            add("Напрямую", ServiceRoute.Direct);
            Ui.StyleMenu(menu);
            // Disposal is posted to the message queue so the menu is not disposed while its own
            // Closed event is still running.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(anchor, new Point(row.Left + S(8), row.Bottom - S(4)));
        }

        private async Task SetServiceRouteAsync(ServiceItem service, ServiceRoute route)
        {
            // A second request while one is in flight is dropped, not queued; the menu shows the
            // old state again after the first save re-renders.
            if (_servicesBusy) return;
            _servicesBusy = true;
            try
            {
                // Read before the await so the toast reflects whether the VPN was on when the
                // change was made.
                var running = _supervisor.Status is not ServiceStatus.Off;
                var what = route == ServiceRoute.Vpn ? "через VPN"
                         : route == ServiceRoute.Direct ? "напрямую" : "следом за играми";
                AppLog.I("ui", "сервис " + service.Title + ": " + what);
                await _supervisor.SetServiceChoiceAsync(service.Id, route);
                // Choosing FollowGame for a service titled "X" while running gives "X — снова
                // следом за играми. VPN переподключился с новыми правилами".
                ShowToast(service.Title + " — " + (route == ServiceRoute.FollowGame ? "снова " : "") + what
                          + (running ? ". VPN переподключился с новыми правилами" : ""));
            }
            catch (Exception ex)
            {
                ShowToast("Не удалось сохранить: " + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the list is redrawn from the stored choice
                // and the busy flag never stays set.
                _servicesBusy = false;
                RenderServices(true);
            }
        }

        private Task ResetServicesAsync() => ResetDefaultsAsync(DefaultsReset.Scope.Services);

        /// <summary>
        /// Russian plural: picks the one, few or many form for <paramref name="n"/>.
        /// </summary>
        private static string Plural(int n, string one, string few, string many)
        {
            // Worked cases: 112 gives m = 12 and takes many; 21 gives 1 and takes one; 3 takes
            // few; 0 and 25 take many. Negative n gives a negative remainder and falls through to
            // many.
            var m = n % 100;
            if (m is >= 11 and <= 14) return many;
            return (n % 10) switch { 1 => one, 2 or 3 or 4 => few, _ => many };
        }

        /// <summary>
        /// Evaluated once, on first access to Value.
        /// </summary>
        private static readonly Lazy<bool> IsAdmin = new(Program.IsAdministrator);

        /// <summary>
        /// The caption users give the desktop: "Windows 11 Pro, 23H2 (10.0.22631.4037)". From build 22000
        /// the registry's product name still says Windows 10, so it is corrected here.
        /// </summary>
        private static readonly Lazy<string> WindowsName = new(() =>
        {
            // Only Major and Minor come from here; the build part prefers the registry's values.
            var v = Environment.OSVersion.Version;
            try
            {
                // On 64-bit Windows the 64-bit view is opened explicitly so a 32-bit process reads
                // the real key and not its redirected copy.
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                if (key is null) return Environment.OSVersion.VersionString;

                var build = (key.GetValue("CurrentBuildNumber") as string)
                            ?? (key.GetValue("CurrentBuild") as string)
                            ?? v.Build.ToString();
                var edition = key.GetValue("ProductName") as string ?? "Windows";
                // The rename only happens when the build parses as a number; an unparsable build
                // keeps the registry name as it is.
                if (int.TryParse(build, out var n) && n >= 22000)
                    edition = edition.Replace("Windows 10", "Windows 11");

                var parts = new List<string> { edition };
                // A service-pack string and a display version are added only when non-empty. With
                // ProductName "Windows 7 Professional", CSDVersion "Service Pack 1", no
                // DisplayVersion or UBR and build 7601, the result is "Windows 7 Professional,
                // Service Pack 1 (6.1.7601)".
                if (key.GetValue("CSDVersion") is string csd && csd.Length > 0) parts.Add(csd);
                if (key.GetValue("DisplayVersion") is string ver && ver.Length > 0) parts.Add(ver);
                // UBR is read only as a DWORD, and it extends the bracketed build, not the
                // comma-separated list.
                if (key.GetValue("UBR") is int ubr) build += "." + ubr;
                return string.Join(", ", parts) + $" ({v.Major}.{v.Minor}.{build})";
            }
            catch { return Environment.OSVersion.VersionString; }
        });

        /// <summary>
        /// The installed NET Framework release, from the 4.5+ marker key, with the runtime version beside it.
        /// </summary>
        private static readonly Lazy<string> NetFramework = new(() =>
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
                // A missing key or a non-integer value gives 0, which leaves the release unnamed
                // and shows only the runtime version.
                var release = key?.GetValue("Release") is int r ? r : 0;
                // Microsoft's published release thresholds, checked newest first.
                var named = release >= 533320 ? "4.8.1"
                          : release >= 528040 ? "4.8"
                          : release >= 461808 ? "4.7.2"
                          : release > 0 ? "4.x" : "";
                // For example, release 528040 or above but below 533320 names "4.8" and yields
                // "4.8 (среда …)" with the runtime version filled in.
                return named.Length > 0
                    ? $"{named} (среда {Environment.Version})"
                    : $"среда {Environment.Version}";
            }
            catch { return $"среда {Environment.Version}"; }
        });

        private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

        /// <summary>The sing-box build this WIN7 installation ships — read once, since it cannot change.</summary>
        private static readonly Lazy<string> CoreVersion = new(() =>
            File.Exists(Program.CoreExe)
                ? CoreProcess.Version(Program.CoreExe, CoreFlavor.Win7)
                : "не найдено");

        /// <summary>
        /// A "{NAME}" placeholder with the whitespace before it and any brackets around it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Placeholder =
            new(@"\s*\(?\{[A-Z_]+\}\)?");

        // ---------------------------------------------------------------- helpers

        /// <summary>Ids of the default-reset rows the WIN7 build does not offer.</summary>
        private static readonly HashSet<string> NotForWin7 = new()
        {
            "engine", "tun", "proxy",
        };

        /// <summary>Known service brand colours.</summary>
        private static readonly Dictionary<string, string> ServiceColors = new()
        {
            ["claude"] = "#D97757", ["chatgpt"] = "#10A37F", ["gemini"] = "#4285F4", ["grok"] = "#6E7681",
            ["deepseek"] = "#4D6BFE", ["youtube"] = "#FF0033", ["twitch"] = "#9146FF", ["netflix"] = "#E50914",
            ["tiktok"] = "#25F4EE", ["telegram"] = "#27A7E7", ["whatsapp"] = "#25D366", ["instagram"] = "#E1306C",
            ["facebook"] = "#1877F2", ["x"] = "#6E7681", ["discord"] = "#5865F2", ["spotify"] = "#1DB954",
            ["soundcloud"] = "#FF5500", ["steam"] = "#1B6FA8", ["epic"] = "#6E7681", ["yandex"] = "#FC3F1D",
            ["vk"] = "#0077FF", ["gov_bank"] = "#0D4CD3", ["shops"] = "#A11AFF",
        };

        // Native surfaces

        /// <summary>
        /// The title strip: brand on the left, the session pill and the theme button on the right once
        /// the controls exist.
        /// </summary>
        private sealed class HeaderBar : Panel, IBackground
        {
            /// <summary>
            /// These three are assigned after construction, so layout waits until all of them
            /// exist.
            /// </summary>
            public BrandHeader Brand = null!;
            public StatusPill Pill = null!;
            public RoundButton ThemeButton = null!;

            public HeaderBar() => SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                                         | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            public Color Background => Theme.Current.Bg;

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Clears to the theme background and draws a one-pixel rule along the bottom edge.
                e.Graphics.Clear(Theme.Current.Bg);
                using var rule = new SolidBrush(Theme.Current.Border);
                e.Graphics.FillRectangle(rule, 0, Height - 1, Width, 1);
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                // Until every child is assigned, layout does nothing, so an early layout pass
                // cannot dereference a missing control.
                if (Brand is null || Pill is null || ThemeButton is null) return;
                var brand = Brand.GetPreferredSize(Size.Empty);
                Brand.SetBounds(Ui.S(18), (Height - brand.Height) / 2, brand.Width, brand.Height);
                var button = ThemeButton.GetPreferredSize(Size.Empty);
                // Laid out right to left: the theme button sits 16 from the right edge, the pill
                // 12 to its left, and both are centred vertically.
                var right = Width - Ui.S(16) - button.Width;
                ThemeButton.SetBounds(right, (Height - button.Height) / 2, button.Width, button.Height);
                var pill = Pill.GetPreferredSize(Size.Empty);
                Pill.SetBounds(right - Ui.S(12) - pill.Width, (Height - pill.Height) / 2, pill.Width, pill.Height);
            }
        }

        /// <summary>
        /// The left rail: the page tabs from the top, the footer controls pinned to the bottom.
        /// </summary>
        private sealed class NavPanel : Panel, IBackground
        {
            private bool _compact;

            public readonly List<NavItem> Items = new();
            public readonly List<Control> Footer = new();

            public NavPanel() => SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                                        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            public Color Background => Theme.Current.Bg;

            /// <summary>In compact mode the page tabs stay and the footer controls are hidden.</summary>
            public bool Compact
            {
                get => _compact;
                // Footer controls are hidden, not removed, so leaving compact mode shows them
                // again in the same order.
                set { _compact = value; foreach (var c in Footer) c.Visible = !value; PerformLayout(); }
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.Clear(Theme.Current.Bg);
                using var rule = new SolidBrush(Theme.Current.Border);
                // The one-pixel rule is drawn on the right edge, which is why child widths below
                // subtract an extra pixel.
                e.Graphics.FillRectangle(rule, Width - 1, 0, 1, Height);
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                var x = Ui.S(10);
                var y = Ui.S(14);
                foreach (var item in Items)
                {
                    // Tabs are 42 high on a 46 step, leaving a gap of 4. At scale 1 the third tab
                    // starts at y = 14 + 92 = 106.
                    item.SetBounds(x, y, Width - x * 2 - 1, Ui.S(42));
                    y += Ui.S(46);
                }
                var bottom = Height - Ui.S(12);
                // The footer is stacked upward from the bottom in reverse, so Footer[0] ends up
                // highest and the last control sits 12 above the bottom edge, with 2 between
                // controls.
                for (var i = Footer.Count - 1; i >= 0; i--)
                {
                    var control = Footer[i];
                    var height = control.GetPreferredSize(new Size(Width - x * 2, 0)).Height;
                    bottom -= height;
                    control.SetBounds(x, bottom, Width - x * 2 - 1, height);
                    bottom -= Ui.S(2);
                }
            }
        }

        /// <summary>
        /// A traffic tile: the speed fades in when it changes, the session total below it does not animate.
        /// </summary>
        private sealed class TrafficTile : Painted
        {
            private readonly Glyph _glyph;
            private readonly string _caption;
            private readonly Tween _fresh;
            private string _speed = "0 Б/с";
            private string _total = "за сеанс 0 Б";

            public TrafficTile(Glyph glyph, string caption)
            {
                _glyph = glyph;
                _caption = caption;
                _fresh = new Tween(this, 1f);
            }

            public void Set(string speed, string total)
            {
                // Only a change in speed restarts the fade; a change in the session total alone
                // just repaints.
                var unchanged = speed == _speed;
                if (speed == _speed && total == _total) return;
                _speed = speed;
                _total = total;
                if (unchanged) { Invalidate(); return; }
                // The zero-duration step drops the value to 0.35 at once, then the second call
                // animates it back to 1.
                _fresh.To(0.35f, 0, false, Motion.Frame);
                _fresh.To(1f, Motion.Normal, true, 40);
            }

            public override Size GetPreferredSize(Size proposed)
                => new(proposed.Width > 0 ? proposed.Width : S(160), S(92));

            protected override void PaintContent(Graphics g)
            {
                using (var shape = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), S(12)))
                using (var fill = new SolidBrush(P.Surface))
                {
                    g.FillPath(fill, shape);
                    using var rule = new Pen(P.Border);
                    g.DrawPath(rule, shape);
                }
                var icon = S(16);
                Icons.Draw(g, _glyph, new RectangleF(S(16), S(14), icon, icon), P.Accent);
                var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
                Ui.Text(g, _caption, Ui.Font(9f), new Rectangle(S(16) + icon + S(8), S(13), Width - S(48), S(18)), P.Muted, flags);
                // The tween drives position and colour together: at 0.35 the speed text sits about
                // S(2) lower and is mixed between surface and text colour, and at 1 it sits at
                // S(34) in the full colour.
                var shown = _fresh.Value;
                Ui.Text(g, _speed, Ui.Font(15f, FontStyle.Bold), new Rectangle(S(16),
                    S(34) + (int)Math.Round(S(3) * (1f - shown)), Width - S(24), S(30)),
                    Theme.Mix(P.Surface, P.Text, shown), flags);
                Ui.Text(g, _total, Ui.Font(8.75f), new Rectangle(S(16), S(66), Width - S(24), S(18)), P.Muted, flags);
            }
        }

        // ---------- profiles ----------

        /// <summary>One subscription: its status and actions.</summary>
        private sealed class ProfileCard : Box
        {
            private readonly string _id;
            private readonly InfoRow _head = new(Glyph.Key, false);
            private readonly TextLine _expiry = new("", 9.5f) { Margin = new(0, Ui.S(4), 0, 0) };
            private readonly ProgressLine _bar = new();
            private readonly TextLine _traffic = new("", 9f, Tone.Muted);
            private readonly TextLine _dead = new("", 9f, Tone.Bad);
            private readonly PillButton _activate = new("Сделать активной", Glyph.Check, ButtonKind.Primary);
            private readonly PillButton _refresh = new("Обновить", Glyph.Refresh);
            private readonly PillButton _qr = new("QR-код", Glyph.Qr);
            private readonly PillButton _remove = new("Удалить", Glyph.Trash, ButtonKind.Danger);

            /// <summary>
            /// Each event passes the card's own id, so one handler can serve every card.
            /// </summary>
            public event Action<string>? Activate, Refresh, Qr, Remove;

            public ProfileCard(string id)
            {
                _id = id;
                Fill = Fill.Surface;
                Edge = Edge.Border;
                Radius = Ui.S(12);
                Padding = new Padding(Ui.S(18), Ui.S(16), Ui.S(18), Ui.S(16));
                Gap = Ui.S(8);
                Controls.Add(_head);
                Controls.Add(_expiry);
                Controls.Add(_bar);
                Controls.Add(_traffic);
                Controls.Add(_dead);
                var actions = new Box { Flow = Flow.Wrap, Gap = Ui.S(8), Margin = new Padding(0, Ui.S(6), 0, 0) };
                actions.Controls.AddRange(new Control[] { _activate, _refresh, _qr, _remove });
                Controls.Add(actions);
                _activate.Click += (_, _) => Activate?.Invoke(_id);
                _refresh.Click += (_, _) => Refresh?.Invoke(_id);
                _qr.Click += (_, _) => Qr?.Invoke(_id);
                _remove.Click += (_, _) => Remove?.Invoke(_id);
            }
            public void Update(string name, string entries, string expiry, bool expired,
                               string traffic, double left, bool active, string dead, bool canRemove, bool refreshing)
            {
                var p = Theme.Current;
                _head.Title = name;
                _head.Subtitle = entries;
                _head.Badge = active ? "активная" : "";
                _head.BadgeColor = p.Good;
                _head.Badge2 = dead.Length > 0 ? "не отвечает" : "";
                _head.Badge2Color = p.Bad;
                _head.Invalidate();
                // The border colour is chosen in priority order: an unresponsive profile shows the
                // bad edge even when it is active.
                Edge = dead.Length > 0 ? Edge.Bad : active ? Edge.Accent : Edge.Border;
                _expiry.Text = expiry;
                _expiry.Tone = expired ? Tone.Bad : Tone.Text;
                // A negative value hides the bar. Otherwise the colour follows the value: 0.05 is
                // bad, 0.2 is warn, 0.5 is accent.
                Ui.SetShown(_bar, left >= 0);
                _bar.Value = Math.Max(0, left);
                _bar.Color = left < 0.1 ? p.Bad : left < 0.3 ? p.Warn : p.Accent;
                _bar.Invalidate();
                _traffic.Text = traffic;
                Ui.SetShown(_traffic, traffic.Length > 0);
                _dead.Text = dead;
                Ui.SetShown(_dead, dead.Length > 0);
                // The activate button is hidden on the active card, and refresh is disabled and
                // relabelled while a refresh is running.
                Ui.SetShown(_activate, !active);
                _refresh.Enabled = !refreshing;
                _refresh.Text = refreshing ? "Обновляется…" : "Обновить";
                _remove.Enabled = canRemove;
                Invalidate();
            }
        }
    }

    // ---------- about ----------

    internal sealed class AboutLine : Painted
    {
        private string _value = "";

        public AboutLine(string label)
        {
            Label = label;
            Anchor = AnchorStyles.Left | AnchorStyles.Right;
        }

        public string Label { get; }

        public string Value
        {
            get => _value;
            set
            {
                // Equal values return early, which avoids a repaint and a parent layout pass.
                if (_value == value) return;
                _value = value;
                // Screen readers get the label and value together.
                AccessibleName = Label + ": " + value;
                Invalidate();
                // The value wraps; a new length demands a new height.
                Parent?.PerformLayout();
            }
        }

        /// <summary>
        /// Below this width the label stacks above the value.
        /// </summary>
        private int LabelWidth(int width) => width >= S(420) ? S(170) : 0;

        public override Size GetPreferredSize(Size proposed)
        {
            // Example: at width 500 the label gets a 170 column and the value wraps in 330, so the
            // height is the larger of the two. At width 300 both wrap across the full width and
            // their heights add.
            var width = proposed.Width > 0 ? proposed.Width : S(420);
            var labelWidth = LabelWidth(width);
            // The value width never drops below S(60), even when the label column leaves less.
            var valueHeight = Ui.Measure(_value, Ui.Font(9.5f), Math.Max(S(60), width - labelWidth), true).Height;
            var labelHeight = Ui.Measure(Label, Ui.Font(9f), labelWidth > 0 ? labelWidth - S(8) : width, true).Height;
            return new Size(width, labelWidth > 0
                ? Math.Max(valueHeight, labelHeight)
                : labelHeight + valueHeight);
        }

        protected override void PaintContent(Graphics g)
        {
            var labelWidth = LabelWidth(Width);
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
            var labelHeight = Ui.Measure(Label, Ui.Font(9f), labelWidth > 0 ? labelWidth - S(8) : Width, true).Height;
            // Side by side, the label is nudged down one pixel and kept 8 narrower than its
            // column. Stacked, it spans the full width and the value starts below it.
            Ui.Text(g, Label, Ui.Font(9f), new Rectangle(0, labelWidth > 0 ? S(1) : 0,
                labelWidth > 0 ? labelWidth - S(8) : Width, labelHeight + S(2)), P.Muted, flags);
            var y = labelWidth > 0 ? 0 : labelHeight;
            Ui.Text(g, _value, Ui.Font(9.5f), new Rectangle(labelWidth, y, Math.Max(S(60), Width - labelWidth), Height - y), P.Text, flags);
        }
    }

    // ---------- guide ----------

    /// <summary>A guide's disclosure row: icon tile, title, optional badge and chevron.</summary>
    internal sealed class GuideHeader : Pressable
    {
        private readonly Glyph _glyph;
        private readonly string _title;
        private bool _open;
        private Tween? _turn;

        public GuideHeader(Glyph glyph, string title)
        {
            _glyph = glyph;
            _title = title;
            Text = title;
            Sync();
        }

        public string Badge { get; set; } = "";

        public bool Open
        {
            get => _open;
            // The first assignment creates the tween already at its target, so the chevron appears
            // in its final state. Later changes animate it.
            set { _open = value; (_turn ??= new Tween(this, value ? 1f : 0f)).To(value ? 1f : 0f, Motion.Normal, true, Motion.Frame); Sync(); }
        }

        private void Sync()
        {
            // The accessible name carries the open or closed state along with the title.
            AccessibleName = _title + (_open ? ", развёрнуто" : ", свёрнуто");
            Invalidate();
        }

        public override Size GetPreferredSize(Size proposed)
        {
            var width = proposed.Width > 0 ? proposed.Width : S(320);
            var textWidth = Math.Max(S(80), TextWidth(width));
            var height = Ui.Measure(_title, Ui.Semibold(10.5f), textWidth, true).Height;
            // The title wraps in the width left by TextWidth, and the row is never shorter than
            // S(56).
            return new Size(width, Math.Max(S(56), height + S(24)));
        }

        /// <summary>Width left for the title once the icon tile, badge and chevron are set.</summary>
        private int TextWidth(int width)
            => width - S(36) - S(14) - S(30) - (Badge.Length > 0 ? Chip.Measure(Badge).Width + S(8) : 0);

        protected override void PaintContent(Graphics g)
        {
            var tile = S(36);
            var top = (Height - tile) / 2f;
            using (var path = Ui.Round(new RectangleF(0, top, tile, tile), tile * 0.28f))
            using (var wash = new SolidBrush(Ui.Alpha(P.Accent, P.IsDark ? 0.16 : 0.12)))
                g.FillPath(wash, path);
            var edge = tile * 0.55f;
            Icons.Draw(g, _glyph, new RectangleF((tile - edge) / 2, top + (tile - edge) / 2, edge, edge), P.Accent);

            var inset = S(16);
            // Before any tween exists, the chevron angle falls back to the open flag.
            GroupHeader.Chevron(g, new RectangleF(Width - inset - S(4), (Height - inset) / 2f, inset, inset),
                _turn?.Value ?? (_open ? 1f : 0f), P.Muted);

            // The same 30 reserved in TextWidth: the 16 chevron box plus 14. The badge, if any, is
            // right-aligned before it and drawn in the warn colour.
            var right = Width - inset - S(14);
            if (Badge.Length > 0)
            {
                var badge = Chip.Measure(Badge);
                right -= badge.Width;
                Chip.Draw(g, Badge, P.Warn, right, (Height - badge.Height) / 2f);
                right -= S(8);
            }
            var left = tile + S(14);
            var heading = Ui.Semibold(10.5f);
            // The title width has a floor of S(40) and the title is centred vertically on its
            // measured height.
            var width = Math.Max(S(40), right - left);
            var measured = Ui.Measure(_title, heading, width, true);
            var headingTop = (Height - measured.Height) / 2;
            Ui.Text(g, _title, heading, new Rectangle(left, headingTop, width, measured.Height), P.Text,
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
            FocusRing(g, new RectangleF(0, 0, Width - 1, Height - 1), S(8));
        }
    }
}
