using System;
using System.Windows.Forms;

namespace FourPortViewer
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any form is created; false makes controls draw text with GDI
            // TextRenderer.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FourPortViewer());
        }
    }
}
