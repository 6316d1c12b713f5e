/*
 * Starts the WPF application on an STA thread, setting MainWindow.xaml as the startup window
 * before Run begins the message loop.
 */
using System;
using System.Diagnostics;

namespace RALRANOR_wpf_tester
{
    public class App : System.Windows.Application
    {


        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThreadAttribute()]
        [System.Diagnostics.DebuggerNonUserCode()]
        public static void Main()
        {
            RALRANOR_wpf_tester.App app = new RALRANOR_wpf_tester.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
