using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LorroVel
{
    // Шаблон устройства: сведения, настройки, приложения, лаунчер (preset.json).
    [DataContract]
    public class DeviceTemplate
    {
        [DataMember] public Dictionary<string, string> DeviceInfo = new Dictionary<string, string>();
        [DataMember] public Dictionary<string, string> Global = new Dictionary<string, string>();
        [DataMember] public Dictionary<string, string> Secure = new Dictionary<string, string>();
        [DataMember] public Dictionary<string, string> System = new Dictionary<string, string>();
        // пакет -> путь к APK на устройстве
        [DataMember] public Dictionary<string, string> PackagePaths = new Dictionary<string, string>();
        [DataMember] public List<string> DisabledApps = new List<string>();
        [DataMember] public string DefaultLauncher = "";
        [DataMember] public string LauncherInfo = "";

        // Папка APK рядом с загруженным preset.json; не сохраняется.
        public string ApkFolder = "";

        // Имена пакетов шаблона.
        public List<string> Packages
        {
            get { return new List<string>(PackagePaths.Keys); }
        }
    }

    public static class DeviceTemplateIO
    {
        public static void Save(DeviceTemplate t, string path)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DeviceTemplate));
            using (FileStream fs = File.Create(path)) ser.WriteObject(fs, t);
        }

        public static DeviceTemplate Load(string path)
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DeviceTemplate));
            DeviceTemplate t;
            using (FileStream fs = File.OpenRead(path)) t = (DeviceTemplate)ser.ReadObject(fs);
            // Десериализация не вызывает инициализаторы полей: отсутствующие секции заменяются пустыми.
            if (t.DeviceInfo == null) t.DeviceInfo = new Dictionary<string, string>();
            if (t.Global == null) t.Global = new Dictionary<string, string>();
            if (t.Secure == null) t.Secure = new Dictionary<string, string>();
            if (t.System == null) t.System = new Dictionary<string, string>();
            if (t.PackagePaths == null) t.PackagePaths = new Dictionary<string, string>();
            if (t.DisabledApps == null) t.DisabledApps = new List<string>();
            if (t.DefaultLauncher == null) t.DefaultLauncher = "";
            if (t.LauncherInfo == null) t.LauncherInfo = "";
            t.ApkFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "APK");
            return t;
        }
    }
}
