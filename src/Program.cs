using System;
using System.Windows.Forms;
using QBXMLRP2Lib;

namespace EcfQuickBooks
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        // El SDK de QuickBooks está instalado si se puede crear su procesador de solicitudes.
        public static bool SdkDisponible()
        {
            try { new RequestProcessor2(); return true; }
            catch { return false; }
        }
    }
}
