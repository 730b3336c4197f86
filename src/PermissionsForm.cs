using System;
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
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Выданные (" + granted.Count + "):");
            foreach (string p in granted) sb.AppendLine("  " + p);
            sb.AppendLine();
            sb.AppendLine("Запрошенные (" + requested.Count + "):");
            foreach (string p in requested) sb.AppendLine("  " + p);
            DialogLayout.AddText(this, sb.ToString());
            DialogLayout.AddButtons(this, "Закрыть", null);
        }
    }
}
