using System.Drawing;
using System.Windows.Forms;
using MiveNix.Core.Platform;

namespace MiveNix.Win7;

/// <summary>
/// QR-код подписки: смартфон сканирует ссылку mivenix://import?url=… и добавляет ту же
/// подписку у себя. В центре — щит поверх модулей: уровень коррекции H это выдерживает.
/// </summary>
internal sealed class QrForm : Form
{
    private readonly bool[,] _modules;

    public QrForm(string displayName, string url)
    {
        _modules = QrCode.Modules(QrCode.ImportLink(url));
        Text = "QR-код подписки";
        Font = Ui.Font(9.5f);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Current.Bg;
        DoubleBuffered = true;
        ClientSize = new Size(Ui.S(340), Ui.S(420));

        var title = new TextLine(displayName, 12f, Tone.Text, true) { Dock = DockStyle.Top, Align = ContentAlignment.MiddleCenter, Height = Ui.S(44) };
        var hint = new TextLine("Отсканируйте камерой телефона — подписка добавится в приложение.", 9f, Tone.Muted)
        { Dock = DockStyle.Bottom, Align = ContentAlignment.MiddleCenter, Height = Ui.S(52) };
        Controls.Add(hint);
        Controls.Add(title);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int n = _modules.GetLength(0);
        // Белое поле с тихой зоной в четыре модуля: тёмная тема не должна попасть под камеру.
        int side = Ui.S(280);
        int cell = side / (n + 8);
        int size = cell * (n + 8);
        var area = new Rectangle((ClientSize.Width - size) / 2, Ui.S(50), size, size);
        var g = e.Graphics;
        g.FillRectangle(Brushes.White, area);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                if (_modules[y, x])
                    g.FillRectangle(Brushes.Black, area.X + (x + 4) * cell, area.Y + (y + 4) * cell, cell, cell);
        float logo = (float)(n * cell * QrCode.LogoFraction);
        var centre = new RectangleF(area.X + (size - logo) / 2f, area.Y + (size - logo) / 2f, logo, logo);
        g.FillRectangle(Brushes.White, RectangleF.Inflate(centre, cell / 2f, cell / 2f));
        Theme.DrawShield(g, centre, Theme.Shield, 1f);
    }
}
