using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using LorroVel;
using Xunit;

namespace LorroVel.Tests
{
    // Правила, на которых стоят задачи: чтение APK, шаблон, удаление.
    public class RulesTests
    {
        internal static readonly string DeviceFs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "stubs", "device", "data", "fs"));

        private static string Apk(string path) { return Path.Combine(DeviceFs, path); }

        [Fact]
        public void ApkReadersResolveManifestThroughResources()
        {
            string apk = Apk("data/app/com.example.notes-1/base.apk");
            Assert.Equal("Заметки", ApkLabelExtractor.GetLabel(apk));
            Assert.Equal("1.4.2", ApkLabelExtractor.GetVersionName(apk));
            Assert.Equal("Простые заметки на устройстве", ApkLabelExtractor.GetDescription(apk));
            // Иконка — PNG наибольшей плотности (xhdpi синий, mdpi зелёный).
            using (Bitmap icon = IconExtractor.Extract(apk, 16))
            {
                Assert.Equal(16, icon.Width);
                Color c = icon.GetPixel(8, 8);
                Assert.True(c.B > 200 && c.G < 160, c.ToString());
            }
        }

        [Fact]
        public void ApkReadersGiveNullForNonApk()
        {
            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "not a zip");
            Assert.Null(ApkLabelExtractor.GetLabel(bad));
            Assert.Null(IconExtractor.Extract(bad, 16));
            File.Delete(bad);
        }

        [Fact]
        public void TemplateRoundTripKeepsDataAndHasNoNullCollections()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tpl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            DeviceTemplate t = new DeviceTemplate();
            t.DeviceInfo["Модель"] = "Lorro Phone 5";
            t.System["screen_off_timeout"] = "60000";
            t.PackagePaths["com.example.notes"] = "/data/app/com.example.notes-1/base.apk";
            t.DisabledApps.Add("com.android.calculator2");
            t.DefaultLauncher = "com.android.launcher3/.Launcher";
            string json = Path.Combine(dir, "preset.json");
            DeviceTemplateIO.Save(t, json);
            DeviceTemplate back = DeviceTemplateIO.Load(json);
            Assert.Equal("Lorro Phone 5", back.DeviceInfo["Модель"]);
            Assert.Equal("60000", back.System["screen_off_timeout"]);
            Assert.Equal(new[] { "com.example.notes" }, back.Packages.ToArray());
            Assert.Equal("com.android.calculator2", back.DisabledApps[0]);
            Assert.Equal("com.android.launcher3/.Launcher", back.DefaultLauncher);
            Assert.Equal(Path.Combine(dir, "APK"), back.ApkFolder);

            File.WriteAllText(json, "{\"DefaultLauncher\":\"x/.Y\"}");
            DeviceTemplate partial = DeviceTemplateIO.Load(json);
            Assert.Empty(partial.Global);
            Assert.Empty(partial.Packages);
            Assert.Empty(partial.DisabledApps);
            Assert.Equal("", partial.LauncherInfo);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DeleteFailsUnlessPmSaysSuccess()
        {
            MethodInfo m = typeof(MainForm).GetMethod("IsDeleteFailed", BindingFlags.NonPublic | BindingFlags.Static);
            Func<string, bool> failed = delegate(string o) { return (bool)m.Invoke(null, new object[] { o }); };
            Assert.False(failed("Success"));
            Assert.True(failed("Failure [DELETE_FAILED_INTERNAL_ERROR]"));
            Assert.True(failed("(ошибка выполнения)"));
            Assert.True(failed(""));
        }
    }
}
