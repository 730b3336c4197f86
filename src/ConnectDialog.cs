using System.Windows.Forms;

namespace LorroVel
{
    // Подключение по Wi-Fi: код пары и порты (подставлены найденные через mDNS).
    public class ConnectDialog : Form
    {
        private readonly TextBox _code;
        private readonly TextBox _port;
        private readonly TextBox _pairPort;

        public ConnectDialog(string port, string pairPort)
        {
            DialogLayout.Setup(this, "Подключение по Wi-Fi", 420, 200);
            _code = DialogLayout.AddField(this, "txtCode", "Код пары (пусто — без сопряжения):", "", 10);
            _port = DialogLayout.AddField(this, "txtPort", "Порт подключения:", port, 55);
            _pairPort = DialogLayout.AddField(this, "txtPairPort", "Порт пары:", pairPort, 100);
            DialogLayout.AddButtons(this, "Подключить", "Отмена");
        }

        public string Code { get { return _code.Text.Trim(); } }
        public string Port { get { return _port.Text.Trim(); } }
        public string PairPort { get { return _pairPort.Text.Trim(); } }
    }
}
