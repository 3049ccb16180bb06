/*
 * Starts the WPF application by opening MainWindow with the command-line arguments.
 */
using System.Windows;

namespace LanneRex
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow(e.Args).Show();
        }
    }
}
