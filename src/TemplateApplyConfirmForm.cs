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
            AddSection(sb, "Установить", toInstall);
            AddSection(sb, "Удалить", toUninstall);
            AddSection(sb, "Отключить", toDisable);
            List<string> settings = new List<string>();
            foreach (string[] s in settingsLines) settings.Add(s[0] + "." + s[1] + " = " + s[2]);
            AddSection(sb, "Настройки", settings);
            sb.AppendLine("Домашний экран: " + (string.IsNullOrEmpty(launcher) ? "без изменений" : launcher));
            DialogLayout.AddText(this, sb.ToString());
            DialogLayout.AddButtons(this, "Применить", "Отмена");
        }

        private static void AddSection(StringBuilder sb, string title, List<string> items)
        {
            sb.AppendLine(title + " (" + items.Count + "):");
            foreach (string s in items) sb.AppendLine("  " + s);
            sb.AppendLine();
        }
    }
}
