using System;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
    static class Program
    {
        /// <summary>
        /// Загрузчик клиента на ТСД. Ключ /id &lt;Id&gt; выбирает установленное приложение.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }
    }
}
