using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using MiveNix.Core.Storage;
using MiveNix.Win7;
using Xunit;

namespace MiveNix.Tests;

public class UiToolkitTests
{
    static void Lay(Box box, int width)
    {
        box.SetBounds(0, 0, width, box.GetPreferredSize(new Size(width, 0)).Height);
        box.PerformLayout();
    }

    [Fact]
    public void CardStacksItsShownRowsAndSkipsHiddenOnes()
    {
        var card = Box.Card(Fill.Surface, Edge.Border);
        card.Padding = new Padding(10);
        card.Gap = 4;
        var first = new ToggleRow("Первая");
        var rule = new Divider();
        var second = new ToggleRow("Вторая", "с подписью");
        card.Controls.AddRange(new Control[] { first, rule, second });
        Lay(card, 300);

        Assert.Equal(new Rectangle(10, 10, 280, first.GetPreferredSize(new Size(280, 0)).Height), first.Bounds);
        Assert.Equal(first.Bottom + 4, rule.Top);
        Assert.Equal(rule.Bottom + 4, second.Top);
        Assert.Equal(280, second.Width);
        Assert.Equal(second.Bottom + 10, card.GetPreferredSize(new Size(300, 0)).Height);

        MiveNix.Win7.Ui.SetShown(rule, false);
        Lay(card, 300);
        Assert.Equal(first.Bottom + 4, second.Top);
    }

    [Fact]
    public void WrapPutsButtonsSideBySideAndStartsANewLineWhenOneDoesNotFit()
    {
        var row = new Box { Flow = Flow.Wrap, Gap = 8 };
        var buttons = new[] { new PillButton("Кнопка", Glyph.Refresh), new PillButton("Кнопка", Glyph.Refresh), new PillButton("Кнопка", Glyph.Refresh) };
        row.Controls.AddRange(buttons);
        var size = buttons[0].GetPreferredSize(Size.Empty);
        Lay(row, size.Width * 2 + 8);

        Assert.Equal(new Rectangle(0, 0, size.Width, size.Height), buttons[0].Bounds);
        Assert.Equal(new Point(size.Width + 8, 0), buttons[1].Location);
        Assert.Equal(new Point(0, size.Height + 8), buttons[2].Location);
        Assert.Equal(size.Height * 2 + 8, row.Height);
    }

    [Fact]
    public void ColumnsSplitTheWidthEquallyAndARowStretchesItsAnchoredChild()
    {
        var grid = new Box { Flow = Flow.Columns, Columns = 2, Gap = 12 };
        var cells = new[] { new InfoRow(Glyph.Down, false), new InfoRow(Glyph.Up, false), new InfoRow(Glyph.Server, false) };
        grid.Controls.AddRange(cells);
        Lay(grid, 412);

        int h = cells[0].Height;
        Assert.Equal(new Rectangle(0, 0, 200, h), cells[0].Bounds);
        Assert.Equal(new Rectangle(212, 0, 200, h), cells[1].Bounds);
        Assert.Equal(new Rectangle(0, h + 12, 200, h), cells[2].Bounds);

        var back = new RoundButton(Glyph.Back);
        var title = new TextLine("Заголовок", 16.5f, Tone.Text, false, true) { Anchor = AnchorStyles.Left | AnchorStyles.Right };
        var head = new Box { Flow = Flow.Row, Gap = 12 };
        head.Controls.AddRange(new Control[] { back, title });
        Lay(head, 400);
        Assert.Equal(back.Right + 12, title.Left);
        Assert.Equal(400, title.Right);
    }

    [Fact]
    public void ASectionShownAfterBeingHiddenTakesThePagesWidth()
    {
        using var form = new Form { Size = new Size(900, 700) };
        var host = new ScrollHost { Dock = DockStyle.Fill, MaxContentWidth = 760 };
        form.Controls.Add(host);
        var page = new Box { Gap = 10 };
        var section = new Box { Gap = 8 };
        var card = Box.Card(Fill.Surface, Edge.Border);
        section.Controls.AddRange(new Control[] { new SectionLabel("Что видно"), card });
        page.Controls.Add(section);
        MiveNix.Win7.Ui.SetShown(section, false);
        host.Content = page;
        form.Show();

        card.Controls.Add(new TextLine("Российские сайты: 0 из 27", 9.5f));
        MiveNix.Win7.Ui.SetShown(section, true);
        Assert.Equal(760, section.Width);
        Assert.Equal(760, card.Width);
    }

    [Fact]
    public void SwitchingLightToDarkChangesCurrentAndFiresChanged()
    {
        Theme.Set(ThemeMode.Light);
        Assert.Same(Palette.Light, Theme.Current);
        int changed = 0;
        void Count() => changed++;
        Theme.Changed += Count;
        try
        {
            Theme.Set(ThemeMode.Dark);
            var until = DateTime.UtcNow.AddSeconds(5);
            while (changed == 0 && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Equal(1, changed);
            Assert.Same(Palette.Dark, Theme.Current);

            // "Как в системе" is light where Windows reports no app mode.
            Theme.Set(ThemeMode.System);
            until = DateTime.UtcNow.AddSeconds(5);
            while (changed == 1 && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
            if (!Theme.SystemReportsTheme) Assert.Same(Palette.Light, Theme.Current);
        }
        finally { Theme.Changed -= Count; }
    }

    [Fact]
    public void SegmentedReportsOnlyTheUsersPick()
    {
        var seg = new Segmented(("Один", Glyph.None), ("Два", Glyph.None), ("Три", Glyph.None)) { Size = new Size(308, 38) };
        var picked = new List<int>();
        seg.Changed += picked.Add;

        Click(seg, 250);
        Assert.Equal(new[] { 2 }, picked);
        Assert.Equal(2, seg.Selected);

        Click(seg, 250);            // the segment already chosen
        seg.Selected = 0;           // from code
        Assert.Equal(new[] { 2 }, picked);

        Click(seg, 150);
        Assert.Equal(new[] { 2, 1 }, picked);
    }

    static void Click(Control c, int x)
    {
        var e = new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0);
        foreach (var name in new[] { "OnMouseDown", "OnMouseUp" })
            typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { e });
    }
}
