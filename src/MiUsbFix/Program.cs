using System;
using System.Windows.Forms;
using EvroMex;

namespace MiUsbFix {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainWindow window = new MainWindow();
            // The check starts only once the window is shown, so the report callback has a visible
            // window to act on.
            window.Shown += async delegate { await Updater.CheckAsync(window.ShowUpdate); };
            Application.Run(window);
        }
    }
}
