/*
 * Runs the single-instance check, then builds the main window inside a try block, so an exception
 * thrown while constructing it is shown in a message box.
 */
using System;
using System.Windows;

using TubeBase;

namespace TubeCalibration {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application {

        private void Application_Startup(object sender, StartupEventArgs e) {

            nqSingleInstance.EnsureSingleInstance();

            try {
                MainWindow frmMain = new MainWindow();
            } catch (Exception ex) {
                System.Windows.MessageBox.Show("An unhandled exception occured.\r\n" + ex.ToString());
            }
        }
    }
}
