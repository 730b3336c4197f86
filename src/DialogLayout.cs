/*
 * Builds the parts of dialogs made in code: the fixed frame, labelled input fields, a read-only
 * text area, a bottom button row and text sections for lists. AddButtons docks its panel to the
 * bottom, and AddText docks to Fill and is brought to the front so it takes the space left over.
 * Because of that, the two can be called in either order. AddField places controls by absolute
 * coordinates from a given y.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LorroVel
{
    // Общая разметка диалогов, создаваемых в коде: рамка окна и кнопки внизу.
    internal static class DialogLayout
    {
        public static void Setup(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.ShowInTaskbar = false;
        }

        // Кнопки OK и (если cancelText не null) Отмена справа внизу.
        public static void AddButtons(Form form, string okText, string cancelText)
        {
            FlowLayoutPanel pnl = new FlowLayoutPanel();
            pnl.Dock = DockStyle.Bottom;
            // Right-to-left flow puts the first added button at the far right, so Cancel, added
            // first, ends up right of OK.
            pnl.FlowDirection = FlowDirection.RightToLeft;
            pnl.Height = 36;
            if (cancelText != null) form.CancelButton = AddButton(pnl, "btnCancel", cancelText, DialogResult.Cancel);
            Button ok = AddButton(pnl, "btnOk", okText, DialogResult.OK);
            form.AcceptButton = ok;
            if (cancelText == null)
            {
                // Окна сведений открываются немодально: для них кнопка сама закрывает окно.
                form.CancelButton = ok;
                ok.Click += delegate { form.Close(); };
            }
            form.Controls.Add(pnl);
        }

        private static Button AddButton(FlowLayoutPanel pnl, string name, string text, DialogResult result)
        {
            Button b = new Button();
            b.Name = name;
            b.Text = text;
            b.AutoSize = true;
            b.DialogResult = result;
            pnl.Controls.Add(b);
            return b;
        }

        // Подпись и поле ввода под ней, сверху вниз начиная с y.
        public static TextBox AddField(Form form, string name, string label, string value, int y)
        {
            Label lbl = new Label();
            lbl.Text = label;
            lbl.AutoSize = true;
            lbl.Location = new Point(12, y);
            TextBox txt = new TextBox();
            txt.Name = name;
            txt.Text = value ?? "";
            // The field sits 20 px below the top of its label, and its width leaves a 12 px margin
            // on each side.
            txt.Location = new Point(12, y + 20);
            txt.Width = form.ClientSize.Width - 24;
            form.Controls.Add(lbl);
            form.Controls.Add(txt);
            return txt;
        }

        // Многострочное поле только для чтения на всё окно над кнопками.
        public static TextBox AddText(Form form, string text)
        {
            TextBox txt = new TextBox();
            txt.Name = "txtText";
            txt.Multiline = true;
            txt.ReadOnly = true;
            txt.ScrollBars = ScrollBars.Both;
            txt.WordWrap = false;
            txt.Dock = DockStyle.Fill;
            txt.TabStop = false;
            txt.Text = text;
            form.Controls.Add(txt);
            // Bringing the Fill control to the front makes it dock last, so it fills only what the
            // bottom button panel leaves.
            txt.BringToFront();
            return txt;
        }

        // Раздел списка: "Заголовок (N):", строки с отступом, пустая строка.
        public static void AppendSection(StringBuilder sb, string title, List<string> items)
        {
            // A list of two items under "Title" gives "Title (2):", two indented lines and a blank
            // line; an empty list still prints "(0)" and the blank line.
            sb.AppendLine(title + " (" + items.Count + "):");
            foreach (string s in items) sb.AppendLine("  " + s);
            sb.AppendLine();
        }
    }
}
