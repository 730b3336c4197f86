using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace LorroVel
{
    // Иконка приложения из APK: android:icon элемента application, через resources.arsc —
    // PNG наибольшей плотности, масштабированный до size x size.
    public static class IconExtractor
    {
        public static Bitmap Extract(string apkPath, int size)
        {
            try
            {
                ResValue icon = ApkLabelExtractor.ReadManifestAttribute(apkPath, "application", "icon", ApkLabelExtractor.AttrIcon);
                if (icon == null || icon.Type != ApkLabelExtractor.TypeReference) return null;
                byte[] arsc = MiniZip.ReadEntryData(apkPath, "resources.arsc");
                if (arsc == null) return null;
                List<ResValue> files = ApkLabelExtractor.ResolveAll(arsc, icon.Data, 0);
                // Плотности 0xFFFE/0xFFFF (any/none) — обычно векторные XML, они идут в конце.
                files.Sort(delegate(ResValue a, ResValue b) { return Rank(b.Density).CompareTo(Rank(a.Density)); });
                foreach (ResValue f in files)
                {
                    if (f.Type != ApkLabelExtractor.TypeString || f.Text == null) continue;
                    if (!f.Text.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                    byte[] png = MiniZip.ReadEntryData(apkPath, f.Text);
                    if (png == null) continue;
                    try
                    {
                        using (MemoryStream ms = new MemoryStream(png))
                        using (Bitmap src = new Bitmap(ms))
                        {
                            Bitmap dst = new Bitmap(size, size);
                            using (Graphics g = Graphics.FromImage(dst))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(src, 0, 0, size, size);
                            }
                            return dst;
                        }
                    }
                    catch (Exception) { /* не декодируется — следующий */ }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static int Rank(int density)
        {
            if (density >= 0xFFFE) return -1;
            return density == 0 ? 160 : density;
        }
    }
}
