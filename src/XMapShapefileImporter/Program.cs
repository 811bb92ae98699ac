/*
 * Starts the WPF application: Main creates the App, sets its startup window to frmMain.xaml, then
 * runs the message loop.
 */
using System;

namespace DeLorme_MassImport
{
    public class App : System.Windows.Application
    {
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("frmMain.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        public static void Main()
        {
            App app = new App();
            // Must come before Run, because Run opens the window that StartupUri names.
            app.InitializeComponent();
            app.Run();
        }
    }
}
