/*
 * Modal dialog that asks for one line of text, sized to fit a label that may span several lines.
 */
using System.Windows.Forms;

namespace LorroVel
{
    // Окно ввода одной строки.
    public class InputDialog : Form
    {
        private readonly TextBox _txt;

        public InputDialog(string title, string label, string value)
        {
            DialogLayout.Setup(this, title, 420, 130);
            // Подпись может быть в несколько строк: поле ставится под ней.
            int lines = label.Split('\n').Length;
            _txt = DialogLayout.AddField(this, "txtValue", label, value, 10);
            // Each label line takes 16 px: a two-line label puts the field at 46.
            _txt.Top = 14 + lines * 16;
            // The height adds 50 px below the field to leave room for the 36 px button panel.
            ClientSize = new System.Drawing.Size(420, _txt.Bottom + 50);
            DialogLayout.AddButtons(this, "OK", "Отмена");
        }

        public string Value
        {
            get { return _txt.Text; }
        }
    }
}
