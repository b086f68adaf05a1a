/*
 * Runs startup in order: a license check with an activation dialog on failure, then a login
 * dialog, then the main window. Declining either dialog ends the application.
 */
using System.Windows;
using PelmeZa.Core;

namespace PelmeZa;

/// <summary>Start: Lizenz prüfen (sonst freischalten), anmelden, Hauptfenster.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var lic = await LicenseService.RefreshAsync();
        if (!lic.Ok && new LicenseWindow(lic.Code == "none" ? "" : lic.Error).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var api = new ApiClient();
        if (new LoginWindow(api).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var main = new MainWindow(api);
        // MainWindow is set explicitly because Ui.NewDialog and ImageWindow use it as the owner of
        // later windows.
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }
}
