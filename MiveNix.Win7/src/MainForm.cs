/*
 * Part of the main window class: it declares the form's shared state and its Russian help texts,
 * and builds the About card. The form is also a Windows Forms message filter, and it imports a
 * user32 call that finds the window under a screen point. BuildAbout lays out six label/value
 * lines and a copy button inside a card. RenderAbout fills in those lines' values from version and
 * environment info. AboutText joins the same six lines into plain text for the clipboard, so
 * RenderAbout has to run first or the copied text holds whatever values the lines had before.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using MiveNix.Core;
using MiveNix.Core.Diagnostics;
using MiveNix.Core.Model;
using MiveNix.Core.Routing;
using MiveNix.Core.Storage;
using MiveNix.Core.Subscription;
using MiveNix.Core.Update;

namespace MiveNix.Win7 {
    public sealed partial class MainForm : Form, IMessageFilter {
        /// <summary>
        /// These are the collaborators held for the form's lifetime. Because they are readonly,
        /// they can only be assigned in an initializer or a constructor, so this wiring cannot be
        /// swapped after construction.
        /// </summary>
        private readonly SettingsStore _store;
        private readonly Sources _sources;
        private readonly SubscriptionRepository _repository;
        private readonly Supervisor _supervisor;
        private readonly NotifyIcon _tray;
        private readonly ToolStripMenuItem _trayToggle;
        private readonly System.Windows.Forms.Timer _maintenance;
        private readonly DiagCenter _diag;
        private readonly UpdateService _updates;
        private readonly SubscriptionAutoRefresh _autoRefresh;
        private bool _busy;
        private bool _measuring;
        private bool _exiting;
        private double _sessionDown;
        private double _sessionUp;
        /// <summary>
        /// There is one Box per page. Unlike the services above these fields are not readonly, so a
        /// page can be built or replaced after construction.
        /// </summary>
        private Box _setupPage;
        private Box _homePage;
        private Box _serversPage;
        private Box _subsPage;
        private Box _settingsPage;
        private Box _diagPage;
        private Box _servicesPage;
        private double _progressShown;
        /// <summary>
        /// This is a second WinForms timer, separate from the readonly _maintenance one. Because it
        /// is not readonly, it can be created or replaced after construction.
        /// </summary>
        private System.Windows.Forms.Timer _progressTimer;
        private bool _keepGuardOnExit;
        private ToolStripMenuItem _trayRelease;
        private ToolStripMenuItem _trayPause;
        private bool _resetting;
        private CancellationTokenSource _diagCts;
        private Diagnosis _diagnosis;
        private Box _guidePage;

        /// <summary>
        /// These are the help texts, one constant per topic. Paragraphs are separated by a blank
        /// line (two newline characters) inside a single string, so the layout depends on the
        /// control that shows them honouring line breaks.
        /// </summary>
        private const string GuideButton =
            "Нажмите большую кнопку на главной — компьютер подключится к VPN, ещё раз — отключится. " +
            "Крестик окна прячет программу к часам: VPN продолжает работать. Совсем выйти — значок у часов → «Выход».\n\n" +
            "На главной в «Маршрутизации» выбирается режим. «Россия напрямую»: госуслуги, банки и российские сайты идут без VPN, " +
            "остальное через туннель — так быстрее и российские сервисы не ругаются. «Всё через VPN»: через туннель идёт всё.\n\n" +
            "Обычно на Windows 7 VPN работает через системный прокси: через него идут браузеры и программы, которые его понимают. " +
            "Чтобы через VPN шли все программы — игры, мессенджеры, клиенты нейросетей, — включите в настройках " +
            "«Все программы через VPN (TUN)». Нужны права администратора: программа перезапустится с запросом Windows.\n\n" +
            "Если включено «Запускать вместе с Windows», программа стартует сама и поднимет VPN, если он был включён при выходе.";

        /// <summary>
        /// This text names the header badge states and the tray icon colours word for word. If
        /// those labels or colours change in code, this text needs the matching edit.
        /// </summary>
        private const string GuideStates =
            "Плашка в шапке: «Защищено» — VPN работает, «Подключаемся» и «Восстанавливаем» — идёт подключение, " +
            "«Ошибка» — подключиться не вышло, «Не защищено» — VPN выключен. Значок у часов того же цвета: зелёный — работает, " +
            "жёлтый — подключается, красный — ошибка, синий щит — выключено.\n\n" +
            "«Работает» — туннель открыт, программа сама следит, что интернет через него открывается.\n\n" +
            "«Соединение потеряно, попытка N» — вход перестал отвечать. Программа сама переключится на другой вход и переподключится; " +
            "браузер в это время мимо туннеля в сеть не выйдет. Нажмите «Отключить», чтобы вернуть обычный интернет.\n\n" +
            "«…нет интернета в сети, ждём» — пропал интернет у самой сети (Wi-Fi, кабель, провайдер), VPN тут ни при чём. " +
            "Вход не меняется: вернётся сеть — всё заработает само.\n\n" +
            "Если подписка перестала отвечать, на главной появится карточка: обновить её или перейти на другую.";

        /// <summary>
        /// This text describes server choice, pinning and the subscription limit to the user. The
        /// numbers it quotes, such as three subscriptions, are prose only and are not tied to any
        /// constant.
        /// </summary>
        private const string GuideServers =
            "В разделе «Серверы» — входы вашей подписки. Обычно выбирать ничего не нужно: «Автоматически» ставит лучший вход по задержке " +
            "и памяти сети и при обрыве переключается сам. «Замерить» покажет задержку до каждого входа.\n\n" +
            "Вход можно закрепить вручную — он применяется сразу, даже при работающем VPN. Если закреплённый вход перестанет отвечать, " +
            "закрепление снимется само и программа выберет живой.\n\n" +
            "На Windows 7 работает одно ядро — sing-box. Входы с транспортом XHTTP ему недоступны, программа их пропускает.\n\n" +
            "В разделе «Подписки» можно хранить до трёх подписок и переключаться между ними; новая добавляется ссылкой из бота. " +
            "«QR-код» покажет подписку, чтобы добавить её на телефон.";

        private const string GuideBroken =
            "Нажмите «Не работает? Проверить» под кнопкой на главной или «У меня не работает» в настройках. " +
            "Программа проверит интернет без VPN, подписку, входы, туннель, адрес в интернете, другие VPN и обходчики " +
            "и доступ к нейросетям, скажет, что сломалось, и предложит, что сделать: переподключиться, обновить подписку, " +
            "сменить вход, пустить всё через VPN или выключить мешающие программы.\n\n" +
            "Если не помогло — «Отправить разработчику» прямо на этом экране. В отчёт не попадают ни подписка, ни ключи, ни пароли.";

        private const string GuideServices =
            "На главной → «Маршрутизация» → «Сервисы». У каждого сервиса переключатель: включено — через VPN, выключено — напрямую, мимо VPN. " +
            "Напрямую быстрее, но сервис видит ваш настоящий адрес, а заблокированное напрямую не откроется. " +
            "В режиме «Всё через VPN» переключатели серые: всё идёт через туннель, а выбор сохранён и заработает в режиме «Россия напрямую».\n\n" +
            "Игры тянут за собой лаунчер и античит: под игрой — плашка «Вместе с игрой». Игра, лаунчер и античит должны выходить с одного адреса, " +
            "иначе выкидывает из матча, поэтому лаунчер и античит идут следом за игрой. Если выбранные игры тянут в разные стороны, лаунчер идёт напрямую. " +
            "Нажмите на строку в плашке, чтобы выбрать для него отдельно.\n\n" +
            "Игры и лаунчеры обычно не смотрят на системный прокси, поэтому их выбор работает в режиме TUN.\n\n" +
            "По умолчанию всё уже настроено, трогайте, только если конкретный сервис капризничает. «Сбросить» покажет, что изменено, и вернёт выбранное как было.";

        private const string GuideLeaks =
            "В настройках есть «Защита от утечек», по умолчанию включена. Она работает в режиме TUN (с правами администратора): пока VPN включён, " +
            "программы не выходят в интернет мимо туннеля, а при обрыве, перезапуске и обновлении программы видят «нет интернета», а не свой настоящий адрес.\n\n" +
            "Если интернет нужен срочно, пока VPN восстанавливается, — значок у часов → «Выпустить интернет». Чтобы войти в Wi-Fi через страницу входа (гостиница, кафе) — " +
            "«Пустить на минуту», потом защита вернётся сама.\n\n" +
            "«Пускать локальную сеть» оставляет доступными принтеры, домашний роутер и игры по локальной сети. DNS мимо туннеля закрыт всегда.\n\n" +
            "Без режима TUN защита не действует: программы, которые не знают о системном прокси, и так ходят мимо VPN.";

        /// <summary>
        /// These are numbered setup steps for mobile devices. Each step ends with a single newline,
        /// while the intro and the closing note use a blank line, so the steps render as a compact
        /// list.
        /// </summary>
        private const string GuideIphone =
            "Своего приложения MiveNix для iPhone и iPad пока нет — оно в работе. Сейчас ваша подписка работает в бесплатном OneXray.\n\n" +
            "1. Установите OneXray из App Store.\n" +
            "2. Откройте ссылку подписки в Safari и нажмите «Добавить в OneXray» — или скопируйте ссылку и добавьте её в OneXray как подписку.\n" +
            "3. Включите VPN в OneXray и разрешите iPhone добавить конфигурацию VPN.\n\n" +
            "Запасной вариант — incy, шаги те же. Happ, v2RayTun и Streisand из российского App Store убраны: под их названиями там лежат чужие копии, их не ставьте.";

        /// <summary>
        /// This text quotes timings (hourly checks, ten minutes idle) as plain prose. Changing the
        /// actual schedule does not update it.
        /// </summary>
        private const string GuideUpdates =
            "Раз в час программа проверяет, нет ли новой версии, и скачивает её в фоне. Ставится сама, когда окно скрыто (свёрнуто или убрано к часам) " +
            "и VPN выключен или компьютер не трогали 10 минут. VPN на время установки отключится на несколько секунд и включится сам.\n\n" +
            "Выключить это можно в настройках: «Обновлять автоматически». Проверить вручную — «Проверить обновления». Что нового в каждой версии — " +
            "«Для разработчика» → «История версий».";

        /// <summary>
        /// The bullet items are built from a bullet character and spaces inside the string, not
        /// from a list control, so the indentation is part of the text itself.
        /// </summary>
        private const string GuideShare =
            "Телевизор, приставка, консоль или другой компьютер могут ходить в интернет через VPN этого компьютера — без своей подписки и своего приложения.\n\n" +
            "Как включить: «Настройки» → «Для разработчика» → «Раздавать VPN в локальной сети» → «Сохранить». Программа покажет адрес вида 192.168.x.x и порт. " +
            "Брандмауэр Windows откроет порт только для частных сетей.\n\n" +
            "На другом устройстве, подключённом к той же сети (Wi-Fi или кабель), в настройках сети или прокси укажите этот адрес и порт — подойдёт и HTTP, и SOCKS.\n\n" +
            "Тонкости:\n" +
            "•  Браузеры и большинство программ прокси понимают. Многие игры и лаунчеры его не используют: для них раздача может не помочь.\n" +
            "•  Выходить через ваш VPN сможет любое устройство в этой сети — включайте только в своей и выключайте, когда не нужно.\n\n" +
            "Функция в тестировании: если что-то не так — отправьте отчёт через «Что сломалось».";

        private Box _reconPage;
        private bool _reconRunning;

        /// <summary>
        /// These hold state for the services page. The shown members do not read or write them.
        /// </summary>
        private string _servicesToggled;
        private bool _servicesBusy;

        /// <summary>
        /// This Win32 call returns the handle of the window that contains the given screen point,
        /// or zero if there is none. System.Drawing.Point is two ints, so it marshals by value as
        /// the native POINT structure.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);

        /// <summary>
        /// Карточка «О программе»: версия, ядро, Windows, разрядность, .NET и права
        /// администратора, с копированием сведений в буфер обмена.
        /// </summary>
        private Box BuildAbout() {
            // The card uses the surface fill and border edge. Its child gap, like the button's top
            // margin below, is passed through S rather than given as raw pixels.
            var card = Box.Card(Fill.Surface, Edge.Border);
            card.Gap = S(6);
            // The order of this array sets the on-screen order, and it must stay the same as the
            // array in AboutText. Adding or removing an info line means editing both places.
            foreach (var line in new[] { _aboutApp, _aboutCore, _aboutWindows,
                                         _aboutBits, _aboutNet, _aboutAdmin }) {
                card.Controls.Add(line);
            }
            var copy = new PillButton("Скопировать сведения", Glyph.Copy,
                ButtonKind.Default) {
                Margin = new Padding(0, S(6), 0, 0)
            };
            // Clipboard.SetText can throw, for instance when another process holds the clipboard
            // open. The catch turns any failure into a toast that shows the exception message, so
            // a failed copy never escapes the click handler.
            copy.Click += (_, __) => {
                try {
                    Clipboard.SetText(AboutText());
                    ShowToast("Сведения о версии скопированы");
                } catch (Exception e) {
                    ShowToast("Не скопировалось: " + e.Message);
                }
            };
            // The button goes into the card through Wrap, unlike the info lines, which are added
            // directly.
            card.Controls.Add(Wrap(copy));
            return card;
        }

        private void RenderAbout() {
            // Only the Value of each line is set here; the labels that AboutText prefixes are not
            // touched. Calling this again simply overwrites the values, so it can be repeated
            // safely.
            _aboutApp.Value = "MiveNix " + Program.Version + " для Windows 7";
            _aboutCore.Value = "sing-box " + CoreVersion.Value;
            _aboutWindows.Value = WindowsName.Value;
            // Operating system bitness and process bitness are reported separately. A 32-bit
            // process on 64-bit Windows therefore reads "Windows 64-бит, программа 32-бит", while
            // a 64-bit process always pairs with a 64-bit OS.
            _aboutBits.Value = "Windows " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "-бит, " +
                "программа " + (Environment.Is64BitProcess ? "64" : "32") + "-бит";
            _aboutNet.Value = NetFramework.Value;
            // When IsAdmin.Value is false, the text tells the user that TUN mode will ask for
            // administrator rights when it is turned on, instead of just saying "нет".
            _aboutAdmin.Value = IsAdmin.Value ? "есть" : "нет (режим TUN попросит их при включении)";
        }

        private string AboutText() {
            // Each line becomes "Label: Value", and the lines are joined with Environment.NewLine
            // (CRLF on Windows). For the six lines that gives six rows with five separators and no
            // trailing newline, and the result is never empty because every row contains at least
            // ": ".
            return string.Join(Environment.NewLine, new[] {
                _aboutApp, _aboutCore, _aboutWindows, _aboutBits, _aboutNet, _aboutAdmin
            }.Select(l => l.Label + ": " + l.Value));
        }
    }
}
