/*
 * Enables visual styles and the default text rendering before any window exists, then runs the
 * main form until it closes.
 */
using System;
using System.Windows.Forms;

namespace LorroVel
{
    internal static class Program
    {
        // Точка входа: запускает главное окно программы.
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
