using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace TubeScanCalib
{
    /// <summary>
    /// Wellelin main Program.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// This is the main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            //Workaround for set culture back to English to prevent code runing error because of other language setting
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en");
            // Only this thread is set; threads started later keep the system culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en");

            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until TubeScanMain closes.
            Application.Run(new TubeScanMain());

            }
        }
    }
