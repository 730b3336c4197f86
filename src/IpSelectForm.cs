using System.Collections.Generic;
using System.Windows.Forms;

namespace LorroVel
{
    // Выбор IP-адреса устройства из найденных.
    public class IpSelectForm : Form
    {
        private readonly CheckedListBox _list;

        public IpSelectForm(string title, List<string> labels, List<int> checkedIndexes)
        {
            DialogLayout.Setup(this, title, 360, 220);
            _list = new CheckedListBox();
            _list.Name = "lstIps";
            _list.Dock = DockStyle.Fill;
            _list.CheckOnClick = true;
            for (int i = 0; i < labels.Count; i++) _list.Items.Add(labels[i], checkedIndexes.Contains(i));
            Controls.Add(_list);
            DialogLayout.AddButtons(this, "Подключить", "Отмена");
        }

        // Отмеченные строки в порядке списка.
        public List<string> Selected
        {
            get
            {
                List<string> result = new List<string>();
                foreach (object item in _list.CheckedItems) result.Add(item.ToString());
                return result;
            }
        }
    }
}
