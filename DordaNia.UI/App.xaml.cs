using System.Windows;
using DordaNia.Core.Licensing;
using DordaNia.Data;
using DordaNia.UI.Services;
using DordaNia.UI.Views;

namespace DordaNia.UI;

/// <summary>
/// Arranque: abre la base de datos, aplica los ajustes y pasa por la licencia; sin una licencia
/// válida el programa se cierra sin abrir la ventana principal.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppDbContext.Initialize();
        TimeFormat.Use12H = AppConfig.Load().Use12HourClock;

        if (!LicenseService.Validate().IsValid)
        {
            new LicenseWindow().ShowDialog();
            if (!LicenseService.Validate().IsValid)
            {
                Shutdown();
                return;
            }
        }

        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
