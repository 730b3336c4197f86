/*
 * Shows a device screenshot scaled to fit a resizable window and lets the user save it. The bitmap
 * is only displayed. The PNG bytes kept alongside it are what gets written, so the saved file is
 * exactly the captured data.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace LorroVel
{
    // Скриншот устройства; "Сохранить" пишет исходный PNG без пересжатия.
    public class ScreenshotForm : Form
    {
        private readonly byte[] _png;
        private readonly string _deviceName;

        public ScreenshotForm(Bitmap bitmap, byte[] pngBytes, string deviceName)
        {
            _png = pngBytes;
            _deviceName = deviceName;
            DialogLayout.Setup(this, "Скриншот: " + deviceName, 420, 700);
            FormBorderStyle = FormBorderStyle.Sizable;
            PictureBox pic = new PictureBox();
            pic.Name = "picScreen";
            pic.Dock = DockStyle.Fill;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.Image = bitmap;
            Controls.Add(pic);
            DialogLayout.AddButtons(this, "Закрыть", null);
            // The save button is created after AddButtons because the next step takes the form's
            // accept button, casts it to a control and adds this button to that button's parent.
            // It therefore relies on that call having set the accept button.
            Button save = new Button();
            save.Name = "btnSave";
            save.Text = "Сохранить...";
            save.AutoSize = true;
            save.Click += delegate { SaveAs(); };
            ((Control)AcceptButton).Parent.Controls.Add(save);
        }

        private void SaveAs()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "PNG (*.png)|*.png";
                // Имя файла: устройство и время снимка.
                dlg.FileName = _deviceName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                // Cancelling writes nothing. A chosen file that already exists is overwritten with
                // the PNG bytes.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllBytes(dlg.FileName, _png);
            }
        }
    }
}
