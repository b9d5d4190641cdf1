using System.Windows;
using System.Windows.Threading;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;
using SELNONOR.Pharmacy.Wpf.ViewModels;
using Velopack;

namespace SELNONOR.Pharmacy.Wpf;

/// <summary>
/// Démarrage de Pharméo : identité du produit, réglages, base locale, reprise de
/// l'ancienne file, services construits une fois, puis l'écran de verrouillage ou
/// de connexion dans la fenêtre principale.
/// </summary>
public partial class App : Application
{
    private AppServices _services = null!;
    private ConnectivityService _connectivity = null!;
    private OfflineCredentials _credentials = null!;
    private DispatcherTimer _pushTimer = null!;
    private Window _window = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack d'abord : l'installateur reprend la main avant l'ouverture du schéma local.
        VelopackApp.Build().Run();
        base.OnStartup(e);

        // This must run before any service is built. OfflineCredentials copies
        // ProductInfo.OfflineEntropy into a static field once, and UpdateService reads
        // ProductInfo.ProductName.
        ProductInfo.Configure("Pharméo", "SELNONOR.Pharmeo", "pharmeo.db", "PHARMEO",
            "http://localhost:5080", "SELNONOR.Pharmeo.OfflineSession.v1");
        var config = AppConfig.Load();
        var settings = PharmeoSettings.Load();
        var db = new LocalDb(PharmacySchema.Steps);
        // Runs right after the schema is opened, before any service reads the database.
        LegacyOutboxImport.Run(db);

        var device = new DeviceIdentity(db);
        var tickets = new TicketNumbering(device);
        var session = new SessionState();
        var toast = new ToastService();
        var api = new ApiClient(config, session);
        _connectivity = new ConnectivityService(config);
        // The settings' OfflineValidDays decides when cached passwords and PINs expire.
        _credentials = new OfflineCredentials(db, settings.OfflineValidDays);
        var auth = new AuthService(api, session, _credentials, config);
        var pharmacy = new PharmacyApi(api, new OfflineCache(db));
        var outbox = new OutboxQueue(db);
        var journal = new SalesJournal(db);
        var sync = new SyncService(_connectivity, pharmacy, outbox, toast, journal);
        var counter = new CounterService(db, outbox, tickets, sync);
        var printer = new ReceiptPrinter(settings.Printer);
        _services = new AppServices(config, settings, db, device, tickets, session, auth, pharmacy,
            outbox, sync, counter, journal, printer, toast);

        _connectivity.Start();
        // The task is not awaited. CheckAsync catches its own failures, so discarding it loses no
        // exception.
        _ = new UpdateService(config, toast).CheckAsync();

        // Tant que des ventes attendent, l'envoi est retenté toutes les 30 secondes,
        // même quand la connexion ne change pas.
        _pushTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // A tick with nothing pending does nothing.
        _pushTimer.Tick += (_, _) =>
        {
            if (sync.PendingCount > 0)
                _ = sync.PushPendingAsync();
        };
        _pushTimer.Start();

        _window = new Window { Title = ProductInfo.ProductName, Width = 1280, Height = 800, WindowState = WindowState.Maximized };
        MainWindow = _window;
        ShowStart();
        _window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null-conditional because OnExit can run after OnStartup failed partway, leaving fields
        // unset.
        _pushTimer?.Stop();
        _connectivity?.Dispose();
        _services?.Db.Dispose();
        base.OnExit(e);
    }

    /// <summary>Le code à 4 chiffres quand un compte en a un, sinon le mot de passe.</summary>
    private void ShowStart()
    {
        // The lock screen appears as soon as at least one account has a PIN.
        if (_services.Auth.PinUsers().Count > 0)
            ShowLock();
        else
            ShowLogin();
    }

    private void ShowLock()
    {
        var lockScreen = new LockViewModel(_services.Auth, _services.Sync, _services.Toast);
        lockScreen.Unlocked += ShowShell;
        lockScreen.PasswordRequested += ShowLogin;
        _window.Content = lockScreen;
    }

    private void ShowLogin()
    {
        var login = new LoginViewModel(_services.Auth, _services.Toast);
        // The name is trimmed here; HasPin and SetPin still normalise it through Key.
        login.LoggedIn += () => AfterLogin(login.UserName.Trim());
        _window.Content = login;
    }

    /// <summary>Après une connexion en ligne d'un compte sans code, proposer d'en choisir un.</summary>
    private void AfterLogin(string userName)
    {
        // An offline session skips PIN setup: a PIN is only proposed after an online sign-in.
        if (_services.Auth.IsOfflineSession || _credentials.HasPin(userName))
        {
            ShowShell();
            return;
        }

        var pin = new PinSetupViewModel(_credentials, userName, _services.Toast);
        pin.Done += ShowShell;
        _window.Content = pin;
    }

    private void ShowShell()
    {
        var shell = new ShellViewModel(_services);
        // Logging out goes back through ShowStart, so a PIN set during this session brings up the
        // lock screen next.
        shell.LoggedOut += ShowStart;
        _window.Content = shell;
        // La synchronisation du démarrage a pu tourner sans jeton : la relancer une fois la session ouverte.
        _ = _services.Sync.SyncAsync();
    }
}
