namespace LorroVel
{
    // Элемент списка устройств: отображаемый текст и серийный номер.
    public class DeviceItem
    {
        public string Display { get; private set; }
        public string Serial { get; private set; }

        public DeviceItem(string display, string serial)
        {
            Display = display;
            Serial = serial;
        }

        public override string ToString() { return Display; }
    }
}
