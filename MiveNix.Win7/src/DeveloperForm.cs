/*
 * A modal settings dialog that takes the current custom routing lists and option flags through its
 * constructor, shows them in editable controls, and gives back the edited values through read-only
 * properties once it closes. The two multiline editors are split into trimmed, non-blank lines by
 * Lines, and every text change runs both lists through CustomRules.Parse to refresh a count
 * summary. Turning on local-network sharing asks for confirmation and unticks the box if the
 * answer is not Yes. A history row opens a separate history dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;

namespace MiveNix.Win7
{
    // «Для разработчика»: свои правила маршрутизации в текстовых полях, по одному адресу в строке.
    // Здесь же чувствительные нейросети, раздача по локальной сети и отказ от обновлений.
    internal sealed class DeveloperForm : Form
    {
        /// <summary>
        /// While true, the sharing checkbox handler returns at once, so setting the box from code
        /// does not ask for confirmation.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Word wrap is off and both scrollbars are on, so each rule stays on one visual line even
        /// when it is long.
        /// </summary>
        private readonly TextBox _direct = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9.5f), Dock = DockStyle.Fill };
        private readonly TextBox _proxy = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9.5f), Dock = DockStyle.Fill };
        private readonly CheckBox _sensitive = new CheckBox { Text = "Работа с чувствительными нейросетями", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        private readonly CheckBox _lan = new CheckBox { Text = "Раздавать VPN в локальной сети", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        private readonly CheckBox _updatesOff = new CheckBox { Text = "Отказаться от обновлений", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        /// <summary>
        /// A maximum width of 460 with height 0 lets the auto-sized label wrap at 460 pixels and
        /// grow downward as needed.
        /// </summary>
        private readonly Label _summary = Theme.Mark(new Label { AutoSize = true, MaximumSize = new Size(460, 0) }, Role.Muted);

        public DeveloperForm(IEnumerable<string> direct, IEnumerable<string> proxy, bool sensitive,
            bool lan, string lanAddress, bool updatesOff, string dpiInfo = "")
        {
            Text = "Для разработчика";
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(420, 480);
            Size = new Size(520, 620);
            AutoScaleMode = AutoScaleMode.Dpi;

            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
            // There is one entry for each of the 15 rows. Entries at indexes 10 and 12 are -1, so
            // the two editor rows each get 50 percent of the leftover height and the other rows
            // size to their content.
            foreach (var style in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, -1, 11, -1, 13, 14 })
                page.RowStyles.Add(style < 0 ? new RowStyle(SizeType.Percent, 50) : new RowStyle(SizeType.AutoSize));

            var history = VersionHistory.Current;
            // If no history is built in, the subtitle says so; otherwise it shows the release and
            // commit counts and the bare program version.
            var historyRow = new InfoRow(Glyph.History, true)
            {
                Title = "История версий",
                Subtitle = history.IsEmpty ? "Не вшита в эту сборку"
                    : string.Format("{0} выпусков и {1} коммитов, до {2}",
                        history.Releases.Count, history.Commits.Count, VersionHistory.BareVersion(Program.Version)),
                Chevron = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, Ui.S(12)),
                Height = Ui.S(52),
            };
            historyRow.Click += delegate
            {
                AppLog.I("ui", "открыть «История версий»");
                // The using block disposes the history dialog once its modal loop returns.
                using (var f = new HistoryForm(Program.Version)) f.ShowDialog(this);
            };
            page.Controls.Add(historyRow, 0, 0);
            page.Controls.Add(_sensitive, 0, 1);
            page.Controls.Add(Theme.Mark(Hint("Claude, ChatGPT, Gemini и Grok выкидывают из аккаунта, когда адрес или соединение меняется посреди работы. Включено: вход держится, пока не откажет 4 раза подряд, без переходов на более быстрый; о смене входа будет сообщение."), Role.Muted), 0, 2);
            page.Controls.Add(_lan, 0, 3);
            // The proxy address is shown only when sharing was already on at open and an address
            // is known; lanAddress may be null when lan is false, because Length is read after the
            // && only when lan is true.
            page.Controls.Add(Theme.Mark(Hint(lan && lanAddress.Length > 0
                ? "На устройстве укажите прокси " + lanAddress + " (HTTP или SOCKS)."
                : "Телевизор, приставка или консоль ходят в интернет через этот ПК: на устройстве указывается прокси (HTTP или SOCKS)."), Role.Muted), 0, 4);
            page.Controls.Add(_updatesOff, 0, 5);
            page.Controls.Add(Theme.Mark(Hint("Программа перестанет сама проверять, скачивать и ставить новые версии. Обновиться можно будет только кнопкой «Проверить обновления» в настройках."), Role.Muted), 0, 6);
            page.Controls.Add(Theme.Mark(Hint("Обход DPI" + Environment.NewLine + (dpiInfo.Length > 0 ? dpiInfo : "Сведений нет")), Role.Muted), 0, 7);

            page.Controls.Add(Hint("Свои правила маршрутизации поверх обычных. По одному адресу в строке: IP, подсеть (10.20.0.0/16), домен или суффикс домена (mycompany.ru закрывает все поддомены). Строки после # не читаются. Если VPN работает, он переподключится."), 0, 8);
            page.Controls.Add(Title("Напрямую, мимо VPN"), 0, 9);
            page.Controls.Add(_direct, 0, 10);
            page.Controls.Add(Title("Только через VPN"), 0, 11);
            page.Controls.Add(_proxy, 0, 12);
            page.Controls.Add(_summary, 0, 13);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            // Each button's DialogResult closes the modal form with that result, and the caller
            // then reads the properties below.
            var ok = Theme.Mark(new Button { Text = "Сохранить", AutoSize = true, DialogResult = DialogResult.OK }, Role.Primary);
            var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            page.Controls.Add(buttons, 0, 14);
            Controls.Add(page);
            AcceptButton = ok;
            CancelButton = cancel;

            _sensitive.Checked = sensitive;
            _updatesOff.Checked = updatesOff;
            // Отметку ставим до подписки на событие, иначе «включить?» выскочило бы при открытии формы.
            _loading = true;
            _lan.Checked = lan;
            _loading = false;
            _lan.CheckedChanged += delegate
            {
                if (_loading) return;
                if (!_lan.Checked) return;
                // Any answer other than Yes unticks the box. That raises CheckedChanged again, but
                // with Checked false it returns at the earlier check, so there is no second
                // prompt.
                if (TorvotraDialog.Show(this,
                        "Устройства в вашей локальной сети (Wi-Fi, кабель) смогут выходить в интернет " +
                        "через ваш VPN и вашу подписку. Включайте только в своей домашней сети.\n\n" +
                        "На устройстве (телевизор, приставка, консоль) укажите прокси — адрес и порт " +
                        "покажем после включения. Брандмауэр откроет порт только для частных сетей.\n\nВключить раздачу?",
                        "Раздача VPN", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    _lan.Checked = false;
            };
            // The lists are joined one per line. Lines splits them back, so entries that were
            // blank are lost when read again.
            _direct.Text = string.Join(Environment.NewLine, direct);
            _proxy.Text = string.Join(Environment.NewLine, proxy);
            // Handlers are attached after the text is set, so filling the boxes does not trigger
            // them. The explicit call below then writes the first summary.
            _direct.TextChanged += delegate { UpdateSummary(); };
            _proxy.TextChanged += delegate { UpdateSummary(); };
            UpdateSummary();
            Theme.Paint(this);
            Motion.FadeIn(this, Motion.Normal);
        }

        /// <summary>
        /// These read the controls live, so they reflect whatever state the dialog was in when it
        /// closed, whether by OK or Cancel.
        /// </summary>
        public bool Sensitive { get { return _sensitive.Checked; } }
        public bool UpdatesOff { get { return _updatesOff.Checked; } }
        public bool Lan { get { return _lan.Checked; } }
        /// <summary>
        /// Each read splits the whole text again; UpdateSummary reads both lists on every
        /// keystroke.
        /// </summary>
        public IReadOnlyList<string> Direct { get { return Lines(_direct.Text); } }
        public IReadOnlyList<string> Proxy { get { return Lines(_proxy.Text); } }

        private static IReadOnlyList<string> Lines(string text)
        {
            // Carriage returns are dropped before splitting on line feeds. For example, "a\r\n  b
            // \r\n\r\n" becomes "a\n  b \n\n", which splits into "a", "  b ", "" and "". After
            // trimming and dropping empty strings, the result is "a" and "b".
            return text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        private void UpdateSummary()
        {
            // The summary shows only the IP and domain counts that CustomRules.Parse returns for
            // each list.
            var d = CustomRules.Parse(Direct);
            var p = CustomRules.Parse(Proxy);
            _summary.Text = string.Format("Понято: напрямую {0} адресов и {1} доменов; через VPN {2} адресов и {3} доменов. Непонятые строки пропускаются.",
                d.Ips.Count, d.Domains.Count, p.Ips.Count, p.Domains.Count);
        }

        private static Label Title(string text)
        {
            // The bold section heading has a small top and bottom margin to separate it from the
            // hint above and the editor below.
            return new Label { Text = text, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 0, 4) };
        }

        private static Label Hint(string text)
        {
            // Hints wrap at 460 pixels, like the summary label.
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 4) };
        }
    }
}
