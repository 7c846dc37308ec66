using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MiveNix.Core.Storage;

namespace MiveNix.Win7
{
    // «Вернуть как по умолчанию»: что отличается от умолчаний, по группам, с флажком у каждой
    // строки. Окно само ничего не меняет — вызывающий применяет то, что отмечено (Chosen).
    internal sealed class DefaultsForm : Form
    {
        private readonly List<(CheckBox Box, DefaultChange Change)> _rows = new();

        public DefaultsForm(string title, string text, IReadOnlyList<DefaultChange> changes)
        {
            Text = title;
            Font = new Font("Segoe UI", 9.5f);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(420, 320);
            Size = new Size(520, 480);
            AutoScaleMode = AutoScaleMode.Dpi;

            var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 8) }, 0, 0);

            var list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            // Группы в том порядке, в каком их дал список изменений; всё отмечено сразу.
            foreach (var group in changes.GroupBy(c => c.Group))
            {
                list.Controls.Add(new Label { Text = group.Key, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 0, 2) });
                foreach (var change in group)
                {
                    var box = new CheckBox { Text = change.Title + ": " + change.From + " → " + change.To, AutoSize = true, MaximumSize = new Size(460, 0), Checked = true };
                    _rows.Add((box, change));
                    list.Controls.Add(box);
                }
            }
            page.Controls.Add(list, 0, 1);

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            var ok = Theme.Mark(new Button { Text = "Вернуть", AutoSize = true, DialogResult = DialogResult.OK }, Role.Primary);
            var cancel = new Button { Text = "Отмена", AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            page.Controls.Add(buttons, 0, 2);
            Controls.Add(page);
            AcceptButton = ok;
            CancelButton = cancel;
            Theme.Paint(this);
        }

        /// <summary>Отмеченные строки, в порядке списка.</summary>
        public IReadOnlyList<DefaultChange> Chosen => _rows.Where(r => r.Box.Checked).Select(r => r.Change).ToList();
    }
}
