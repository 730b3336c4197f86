/*
 * Modal dialog with seven section checkboxes, all ticked at first, for choosing what goes into a
 * device template or is applied from one. The caller reads the Save… properties once the dialog
 * closes. The tests find the boxes by their control names.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorroVel
{
    // Что сохранить в шаблон (или применить из него): семь разделов.
    public class TemplateSaveOptionsForm : Form
    {
        private readonly CheckBox _device, _global, _secure, _system, _userApps, _sysApps, _launcher;
        /// <summary>
        /// Vertical position of the next checkbox. It starts just under the prompt and grows by 24
        /// per box, so the seven boxes land at 36, 60, … 180.
        /// </summary>
        private int _y = 36;

        /// <summary>
        /// Uses the saving wording by default. The other constructor takes the title, prompt and OK
        /// text for any other use of the same seven choices.
        /// </summary>
        public TemplateSaveOptionsForm()
            : this("Что сохранить", "Выберите, что сохранить в шаблон устройства:", "Сохранить")
        {
        }

        public TemplateSaveOptionsForm(string title, string prompt, string okText)
        {
            DialogLayout.Setup(this, title, 400, 250);
            Label lbl = new Label();
            lbl.Text = prompt;
            lbl.AutoSize = true;
            lbl.Location = new Point(12, 10);
            Controls.Add(lbl);
            _device = Add("chkDevice", "Сведения об устройстве");
            _global = Add("chkGlobal", "Системные настройки (global)");
            _secure = Add("chkSecure", "Системные настройки (secure)");
            _system = Add("chkSystem", "Системные настройки (system)");
            _userApps = Add("chkUserApps", "Пользовательские приложения");
            _sysApps = Add("chkSysApps", "Системные приложения");
            _launcher = Add("chkLauncher", "Лаунчер (домашний экран)");
            DialogLayout.AddButtons(this, okText, "Отмена");
        }

        private CheckBox Add(string name, string text)
        {
            CheckBox chk = new CheckBox();
            chk.Name = name;
            chk.Text = text;
            // Every box starts ticked, so pressing OK without changes selects all seven sections.
            chk.Checked = true;
            chk.AutoSize = true;
            chk.Location = new Point(20, _y);
            _y += 24;
            Controls.Add(chk);
            return chk;
        }

        public bool SaveDevice { get { return _device.Checked; } }
        public bool SaveGlobal { get { return _global.Checked; } }
        public bool SaveSecure { get { return _secure.Checked; } }
        public bool SaveSystem { get { return _system.Checked; } }
        public bool SaveUserApps { get { return _userApps.Checked; } }
        public bool SaveSysApps { get { return _sysApps.Checked; } }
        public bool SaveLauncher { get { return _launcher.Checked; } }
    }
}
