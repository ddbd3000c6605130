/*
 * Entry point of the WPF application: builds the main window, wires it to MainController and
 * TrayController, which share MainController's Languages, then shows it.
 */
using System;
using System.Windows;

namespace GarroNo
{
    public sealed class App : Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow window = new MainWindow();
            MainController controller = new MainController(window);
            new TrayController(window, controller.Languages);
            window.Show();
        }
    }
}
