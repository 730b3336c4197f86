namespace LorroVel
{
    // Приложение устройства: пакет, путь к APK, системное ли, название (когда получено).
    public class AppItem
    {
        public string Package { get; private set; }
        public string ApkPath { get; private set; }
        public bool IsSystem { get; private set; }
        public string Label { get; set; }

        public AppItem(string package, string apkPath, bool isSystem)
        {
            Package = package;
            ApkPath = apkPath;
            IsSystem = isSystem;
        }
    }
}
