/*
 * Drives the main window after login. It holds the header information (user, tenant, pharmacy
 * name), the connection and pending-sales texts, and the module view model currently displayed.
 * Navigate builds a fresh view model for each module from the shared AppServices and stores it in
 * CurrentView, while CurrentKey tracks the active menu entry. Sync.Changed notifications and every
 * navigation recompute the status texts through UpdateConnectionState. Logout, manual or from
 * AutoLock, detaches from the sync service, logs out and raises LoggedOut for the host to switch
 * screens.
 */
using System.Diagnostics;
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    private readonly AppServices _services;
    private object? _currentView;
    private bool _isOnline;
    private string _officineName = "";
    private string _currentKey = "";
    private string _connectionText = "Connexion…";
    private string _lastSyncText = "Dernier envoi\u00A0: pas encore";
    private string _pendingText = "";
    private string _staleText = "";

    public ShellViewModel(AppServices services)
    {
        _services = services;
        DisplayName = _services.Session.DisplayName;
        TenantCode = _services.Session.TenantCode;
        // The pharmacy name is first applied from LoadOfficine. RefreshOfficineAsync then runs
        // without being awaited and applies the name again when the server answers, so the shell
        // opens without waiting on the network.
        ApplyOfficine(_services.Api.LoadOfficine());
        _ = RefreshOfficineAsync();
        IsOfflineSession = _services.Auth.IsOfflineSession;
        CanSell = _services.Session.Has("pharmacy.sales.create");
        NavigateCommand = new RelayCommand(key => Navigate(key as string));
        LogoutCommand = new RelayCommand(_ => Logout());
        OpenWebCommand = new RelayCommand(_ => OpenWeb());
        // This handler is subscribed before the first UpdateConnectionState and Navigate. Logout
        // removes it, so a logged-out shell stops reacting to sync events.
        _services.Sync.Changed += OnSyncChanged;
        UpdateConnectionState();
        // Users allowed to sell start on the counter; all others start on the dashboard.
        Navigate(CanSell ? "counter" : "dashboard");
    }

    public event Action? LoggedOut;

    public string DisplayName { get; }
    public string TenantCode { get; }
    public string OfficineName
    {
        get => _officineName;
        private set => SetProperty(ref _officineName, value);
    }

    /// <summary>Nom de l'officine pour la barre latérale et le haut de ticket.</summary>
    private void ApplyOfficine(Models.OfficineInfo? info)
    {
        // Without info, the name falls back to "Officine " plus the tenant code, and the printer
        // header is set to null.
        OfficineName = info?.DisplayName ?? "Officine " + TenantCode;
        _services.Printer.OfficineHeader = info?.ReceiptHeader();
    }

    private async Task RefreshOfficineAsync() => ApplyOfficine(await _services.Api.RefreshOfficineAsync(default));
    public bool IsOfflineSession { get; }
    public bool CanSell { get; }

    public RelayCommand NavigateCommand { get; }
    public RelayCommand LogoutCommand { get; }
    public RelayCommand OpenWebCommand { get; }

    public object? CurrentView
    {
        get => _currentView;
        private set => SetProperty(ref _currentView, value);
    }

    public string CurrentKey
    {
        get => _currentKey;
        private set => SetProperty(ref _currentKey, value);
    }

    /// <summary>État de la connexion serveur (synchronisation).</summary>
    public bool IsOnline
    {
        get => _isOnline;
        private set => SetProperty(ref _isOnline, value);
    }

    public string ConnectionText
    {
        get => _connectionText;
        private set => SetProperty(ref _connectionText, value);
    }

    public string LastSyncText
    {
        get => _lastSyncText;
        private set => SetProperty(ref _lastSyncText, value);
    }

    public string PendingText
    {
        get => _pendingText;
        private set => SetProperty(ref _pendingText, value);
    }

    /// <summary>Alerte quand une vente attend l'envoi depuis plus de 24 h.</summary>
    public string StaleText
    {
        get => _staleText;
        private set => SetProperty(ref _staleText, value);
    }

    // L'envoi peut notifier depuis un autre thread : le retour à l'affichage passe par le dispatcher.
    private void OnSyncChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no WPF application (dispatcher null), or when already on the UI thread, the update
        // runs inline.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(new Action(UpdateConnectionState));
        else
            UpdateConnectionState();
    }

    private void UpdateConnectionState()
    {
        IsOnline = _services.Sync.IsOnline;
        ConnectionText = _services.Sync.State switch
        {
            ConnectionState.Online => "En ligne",
            ConnectionState.ServerDown => "Serveur Pharméo indisponible, la vente continue",
            ConnectionState.NoInternet => "Pas d'Internet, la vente continue",
            _ => "Connexion…",
        };
        StaleText = _services.Sync.HasStalePending
            ? "Des ventes attendent depuis plus de 24\u00A0h. Connectez ce poste à Internet aujourd'hui."
            : "";
        // LastSyncUtc is a nullable UTC time, shown as local hours and minutes, e.g. 14:05.
        LastSyncText = _services.Sync.LastSyncUtc is DateTime at
            ? $"Dernier envoi\u00A0: {at.ToLocalTime():HH:mm}"
            : "Dernier envoi\u00A0: pas encore";
        var pending = _services.Sync.PendingCount;
        // For example, 0 pending clears the text, 1 gives the singular phrase and 3 gives "3
        // ventes à envoyer".
        PendingText = pending switch
        {
            0 => "",
            1 => "1 vente à envoyer",
            _ => $"{pending} ventes à envoyer",
        };
    }

    /// <summary>Rafraîchit le compteur d'envoi (à l'affichage du shell ou d'un module).</summary>
    public void RefreshPending() => UpdateConnectionState();

    private void Navigate(string? key)
    {
        key ??= "dashboard";
        // Reselecting the active module does nothing, except for "sync", which is rebuilt each
        // time so its screen reloads.
        if (key == CurrentKey && key != "sync")
            return;
        // Guards the counter key, since NavigateCommand can pass any key from the view.
        if (key == "counter" && !CanSell)
        {
            _services.Toast.Error("Vous n'avez pas le droit d'encaisser des ventes.");
            return;
        }
        // Each navigation constructs a new view model, so module state is not kept between visits.
        // Unknown or null keys produce the dashboard.
        object view = key switch
        {
            "counter" => new CounterViewModel(_services.Api, _services.Counter, _services.Sync, _services.Toast, _services.Printer, _services.Session),
            "journal" => new SalesJournalViewModel(_services.Journal, _services.Printer, _services.Session, _services.Toast, OpenRefund),
            "medications" => new MedicationsViewModel(_services.Api, _services.Toast),
            "expiry" => new ExpiryViewModel(_services.Api, _services.Toast),
            "sync" => new SyncViewModel(_services.Outbox, _services.Sync, _services.Device, _services.Tickets, _services.Db, _services.Api, _services.Toast, _services.Config),
            _ => new DashboardViewModel(_services.Session, _services.Api, _services.Toast),
        };
        CurrentView = view;
        // Normalises CurrentKey so that an unknown key marks the dashboard as active, matching the
        // view built above.
        CurrentKey = key is "counter" or "journal" or "medications" or "expiry" or "sync" ? key : "dashboard";
        UpdateConnectionState();
    }

    private void OpenRefund(string? localSaleId)
    {
        // The refund screen is opened here rather than through Navigate. It gets its own
        // RefundService and a callback that returns to the journal. Because CurrentKey "refund"
        // differs from every Navigate key, that return is never skipped as a repeat.
        var service = new RefundService(_services.Db, _services.Api, _services.Tickets, _services.Sync);
        CurrentView = new RefundViewModel(service, _services.Journal, _services.Printer, _services.Session, _services.Toast,
            () => Navigate("journal"), localSaleId);
        CurrentKey = "refund";
        UpdateConnectionState();
    }

    private void Logout(bool automatic = false)
    {
        var pending = _services.Sync.PendingCount;
        // Pending sales stay on the workstation. A manual logout only tells the user about them;
        // the automatic lock skips this message, since AutoLock shows its own.
        if (pending > 0 && !automatic)
        {
            _services.Toast.Info(pending == 1
                ? "1 vente n'est pas encore envoyée. Elle reste sur ce poste et partira avec le prochain vendeur connecté."
                : $"{pending} ventes ne sont pas encore envoyées. Elles restent sur ce poste et partiront avec le prochain vendeur connecté.");
        }
        _services.Sync.Changed -= OnSyncChanged;
        _services.Auth.Logout();
        LoggedOut?.Invoke();
    }

    /// <summary>Verrouillage après inactivité : retour à l'écran de connexion.</summary>
    public void AutoLock()
    {
        _services.Toast.Info("Poste verrouillé après inactivité.");
        Logout(automatic: true);
    }

    public int AutoLockMinutes => _services.Settings.AutoLockMinutes;

    private void OpenWeb()
    {
        try
        {
            // UseShellExecute lets the URL open in the default browser instead of being started as
            // an executable.
            Process.Start(new ProcessStartInfo(_services.Config.ApiBaseUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // On failure, the address is shown so the user can open it by hand.
            _services.Toast.Error("Impossible d'ouvrir le navigateur. Adresse de l'application web\u00A0: " + _services.Config.ApiBaseUrl);
        }
    }
}
