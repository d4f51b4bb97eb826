using System;
using System.Windows.Forms;

namespace CyvaNex
{
    static class Program
    {
        /// <summary>
        /// Starts the app with its main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Mainframe());
        }
    }
}
