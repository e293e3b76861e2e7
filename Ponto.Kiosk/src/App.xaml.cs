using System.Windows;
using Ponto.Kiosk.Fingerprint;
using Ponto.Kiosk.Services;

namespace Ponto.Kiosk;

/// <summary>
/// Serviços compartilhados criados uma única vez e disponíveis por toda a vida do processo.
/// </summary>
public static class AppHost
{
    public static KioskSettings Settings = null!;
    public static LocalStore Store = null!;
    public static ApiClient Api = null!;
    public static SyncService Sync = null!;
    public static CameraService Camera = null!;
    public static IFingerprintReader Reader = null!;
    public static FingerprintIdentifier Identifier = null!;
    public static CancellationTokenSource AppCts = new();
}

public partial class App : System.Windows.Application
{
    private Mutex? _single;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // The global mutex allows one kiosk per machine; a second process finds it already exists
        // and shuts down at once.
        _single = new Mutex(true, @"Global\PontoKiosk", out var created);
        if (!created) { Shutdown(); return; }

        // Unhandled UI-thread exceptions are shown and marked handled, so the kiosk keeps running
        // instead of closing.
        DispatcherUnhandledException += (_, ex) =>
        {
            MessageBox.Show("Ocorreu um erro. O sistema foi mantido aberto.\n\n" + ex.Exception.Message,
                "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
            ex.Handled = true;
        };

        // Until the attendance window opens, a dialog may be the only window, and closing it must
        // not end the app; the shutdown mode changes once the attendance window is the main one.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        AppHost.Settings = KioskSettings.Load();
        AppHost.Api      = new ApiClient(AppHost.Settings);
        // The store belongs to a company, so a first run without one is activated before it opens.
        if (AppHost.Api.CompanyId is null && new ActivationWindow().ShowDialog() != true)
        {
            Shutdown();
            return;
        }
        AppHost.Store    = new LocalStore(AppHost.Api.CompanyId!.Value);
        AppHost.Sync     = new SyncService(AppHost.Store, AppHost.Api, AppHost.Settings);
        AppHost.Camera   = new CameraService();
        AppHost.Reader   = FingerprintReaderFactory.Create(AppHost.Settings);
        AppHost.Identifier = new FingerprintIdentifier();
        // Stored templates identify fingers before the first sync finishes.
        AppHost.Identifier.Reload();

        // Without a reachable server the kiosk shows a dialog and exits before sync or the
        // attendance window starts.
        if (!await AppHost.Sync.IsServerReachableAsync())
        {
            new DialogWindow("Conexão", "Não foi possível conectar ao servidor. Verifique a rede e reinicie o quiosque.", "Encerrar")
            { WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Cancelling the app token first stops the sync loop before the camera and reader are
        // disposed.
        AppHost.AppCts.Cancel();
        AppHost.Camera?.Dispose();
        AppHost.Reader?.Dispose();
        _single?.Dispose();
        base.OnExit(e);
    }
}
