/*
 * Entry point: enables visual styles, then runs the main form with true passed to its constructor.
 */
using System;
using System.Windows.Forms;

namespace MiviVo {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(true));
        }
    }
}
