using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorroVel
{
    // Сведения о приложении: иконка 64x64, название, версия, описание.
    public class AppInfoForm : Form
    {
        public AppInfoForm(AppItem app, string label, string version, string description, Bitmap icon)
        {
            DialogLayout.Setup(this, "О приложении: " + app.Package, 480, 300);
            string nl = Environment.NewLine;
            string text =
                "Название: " + (label ?? app.Label ?? app.Package) + nl +
                "Пакет: " + app.Package + nl +
                "Версия: " + (version ?? "Недоступно") + nl +
                "Тип: " + (app.IsSystem ? "системное" : "пользовательское") + nl +
                "Путь APK: " + app.ApkPath + nl + nl +
                "Описание: " + (description ?? "Недоступно");
            TextBox txt = DialogLayout.AddText(this, text);
            txt.WordWrap = true;
            txt.ScrollBars = ScrollBars.Vertical;
            if (icon != null)
            {
                PictureBox pic = new PictureBox();
                pic.Name = "picIcon";
                pic.Image = icon;
                pic.Size = new Size(72, 72);
                pic.SizeMode = PictureBoxSizeMode.CenterImage;
                pic.Dock = DockStyle.Left;
                Controls.Add(pic);
            }
            DialogLayout.AddButtons(this, "Закрыть", null);
        }
    }
}
