/*
 * Shows a resizable dialog listing a package's granted permissions and then its requested ones as
 * text, with a single close button.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace LorroVel
{
    // Разрешения приложения: выданные и запрошенные.
    public class PermissionsForm : Form
    {
        public PermissionsForm(string package, List<string> granted, List<string> requested)
        {
            DialogLayout.Setup(this, "Разрешения: " + package, 520, 400);
            FormBorderStyle = FormBorderStyle.Sizable;
            // Both sections go into one builder so they appear as a single text block, granted
            // first.
            StringBuilder sb = new StringBuilder();
            DialogLayout.AppendSection(sb, "Выданные", granted);
            DialogLayout.AppendSection(sb, "Запрошенные", requested);
            DialogLayout.AddText(this, sb.ToString());
            DialogLayout.AddButtons(this, "Закрыть", null);
        }
    }
}
