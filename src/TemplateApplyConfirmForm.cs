/*
 * Builds a preview of what applying a template will do: packages to install, uninstall and
 * disable, setting values, and the home screen. The caller acts on the Apply or Cancel result.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace LorroVel
{
    // Предварительный просмотр применения шаблона; OK — выполнить.
    public class TemplateApplyConfirmForm : Form
    {
        public TemplateApplyConfirmForm(List<string> toInstall, List<string> toUninstall, List<string> toDisable,
            List<string[]> settingsLines, string launcher)
        {
            DialogLayout.Setup(this, "Применение шаблона", 560, 440);
            FormBorderStyle = FormBorderStyle.Sizable;
            StringBuilder sb = new StringBuilder();
            DialogLayout.AppendSection(sb, "Установить", toInstall);
            DialogLayout.AppendSection(sb, "Удалить", toUninstall);
            DialogLayout.AppendSection(sb, "Отключить", toDisable);
            List<string> settings = new List<string>();
            // Each settings array needs at least three items: the first two are joined by a dot
            // and the third follows " = ". For example, {"a","b","1"} gives "a.b = 1", and a
            // shorter array throws.
            foreach (string[] s in settingsLines) settings.Add(s[0] + "." + s[1] + " = " + s[2]);
            DialogLayout.AppendSection(sb, "Настройки", settings);
            // A null or empty launcher is shown as "no change" rather than as a blank value.
            sb.AppendLine("Домашний экран: " + (string.IsNullOrEmpty(launcher) ? "без изменений" : launcher));
            DialogLayout.AddText(this, sb.ToString());
            DialogLayout.AddButtons(this, "Применить", "Отмена");
        }
    }
}
