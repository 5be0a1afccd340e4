/*
 * Installs a handler that shows unhandled UI-thread exceptions instead of crashing, loads the
 * saved theme, then opens the main window.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MelroZo.WebFilter.Admin;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.ToString(), "Admin hatası");
            // Marking it handled keeps the application running after the message box closes.
            args.Handled = true;
        };
        base.OnStartup(e);
        ThemeService.LoadSaved();
        new MainWindow().Show();
    }
}
