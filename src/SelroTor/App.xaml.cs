/*
 * Handles application startup: only the first command-line argument is checked, and when it equals
 * LANCE after trimming and upper-casing, the main window starts the download at once; otherwise it
 * waits for the button.
 */
using System;
using System.Linq;
using System.Windows;

namespace SelroTor
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            bool AutoStart = false;
            if (e.Args != null && e.Args.Length != 0)
            {
                string FirstArg = e.Args.First().Trim().ToUpper();
                if (FirstArg == "LANCE")
                {
                    AutoStart = true;
                }
            }
            MainWindow w=new MainWindow(AutoStart);
            w.Show();
        }
    }
}
