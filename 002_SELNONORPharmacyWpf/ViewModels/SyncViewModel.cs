/*
 * Drives the sync screen from the outbox queue and the sync service. It shows queued operations,
 * sorts rejected operations into messages the pharmacist can act on, and adds a connection
 * headline, a warning about old pending sales, and a line naming the device and its catalog. Load
 * rebuilds all of this from fresh snapshots. It runs in the constructor, after a manual send,
 * after each retry and on refresh, so the screen shows the state as of the last Load. Rejected
 * rows go either to the web stock page or back into the queue through Retry.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

// Écran Sync.
//
// Les trois choses que le pharmacien doit voir :
//   1. est-ce que les ventes sont parties ?
//   2. est-ce que je dois agir ?
//   3. sous quel identifiant ce poste envoie-t-il ?
//
// Les opérations rejetées restent affichées ici, en attente d'une action du
// pharmacien, jusqu'à ce qu'il les remette en file.
public sealed class SyncViewModel : ObservableObject
{
    private readonly OutboxQueue _outbox;
    private readonly SyncService _sync;
    private readonly DeviceIdentity _device;
    private readonly TicketNumbering _tickets;
    private readonly LocalDb _db;
    private readonly PharmacyApi _api;
    private readonly ToastService _toast;
    private readonly AppConfig _config;

    private bool _busy;
    private bool _isOnline;
    private string _stateTitle = "";
    private string _stateDetail = "";
    private string _staleText = "";
    private string _pendingTitle = "";
    private string _checkTitle = "";
    private string _deviceText = "";

    public SyncViewModel(
        OutboxQueue outbox, SyncService sync, DeviceIdentity device, TicketNumbering tickets,
        LocalDb db, PharmacyApi api, ToastService toast, AppConfig config)
    {
        _outbox = outbox;
        _sync = sync;
        _device = device;
        _tickets = tickets;
        _db = db;
        _api = api;
        _toast = toast;
        _config = config;

        Pending = [];
        ToCheck = [];

        // When offline, this only explains the situation and returns. Busy is set around the await
        // so the view can show that work is running, and Load afterwards moves sent operations off
        // the pending list.
        SendNowCommand = new RelayCommand(async _ =>
        {
            if (!_sync.IsOnline)
            {
                // ServerDown gets its own message, and every other offline state gets the
                // no-Internet message.
                _toast.Info(_sync.State == ConnectionState.ServerDown
                    ? "Le serveur Pharméo ne répond pas. L'envoi repartira tout seul dès qu'il répondra."
                    : "Pas d'Internet. L'envoi repartira tout seul au retour de la connexion.");
                return;
            }

            Busy = true;
            await _sync.SyncAsync();
            Busy = false;
            Load();
        });

        // This is the main button of a rejected row. Stock rows open the web stock page and stay
        // rejected, because the stock must be fixed before the pharmacist requeues them through
        // RetryCommand. Any other row is requeued at once.
        ActionCommand = new RelayCommand(p =>
        {
            if (p is not CheckRow row)
            {
                return;
            }

            if (row.OpensStock)
            {
                OpenWeb("/stock");
                _toast.Info("Corrigez le stock dans l'application web, puis touchez «\u00A0Réessayer l'envoi\u00A0».");
            }
            else
            {
                Retry(row);
            }
        });

        // This requeues any row whatever its classification, which is how a stock row gets resent
        // after the correction.
        RetryCommand = new RelayCommand(p =>
        {
            if (p is CheckRow row)
            {
                Retry(row);
            }
        });

        RefreshCommand = new RelayCommand(_ => Load());

        Load();
    }

    public ObservableCollection<PendingRow> Pending { get; }
    public ObservableCollection<CheckRow> ToCheck { get; }

    public RelayCommand SendNowCommand { get; }
    public RelayCommand ActionCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand RefreshCommand { get; }

    public bool Busy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    public string StateTitle
    {
        get => _stateTitle;
        private set => SetProperty(ref _stateTitle, value);
    }

    public string StateDetail
    {
        get => _stateDetail;
        private set => SetProperty(ref _stateDetail, value);
    }

    public bool IsOnline
    {
        get => _isOnline;
        private set => SetProperty(ref _isOnline, value);
    }

    public string StaleText
    {
        get => _staleText;
        private set => SetProperty(ref _staleText, value);
    }

    public string PendingTitle
    {
        get => _pendingTitle;
        private set => SetProperty(ref _pendingTitle, value);
    }

    public string CheckTitle
    {
        get => _checkTitle;
        private set => SetProperty(ref _checkTitle, value);
    }

    /// <summary>
    /// This value is computed, so clearing or filling ToCheck raises no notification for it. Load
    /// raises the notification itself.
    /// </summary>
    public bool HasToCheck => ToCheck.Count > 0;

    // L'identifiant du poste est affiché en clair.
    public string DeviceText
    {
        get => _deviceText;
        private set => SetProperty(ref _deviceText, value);
    }

    /// <summary>
    /// Both collections are cleared and refilled from new snapshots, so operations that left the
    /// outbox or the rejected list disappear from the screen.
    /// </summary>
    private void Load()
    {
        Pending.Clear();
        foreach (var op in _outbox.Snapshot())
        {
            Pending.Add(new PendingRow(op.Label, Time(op.CreatedUtc), op.Attempts));
        }

        ToCheck.Clear();
        foreach (var op in _outbox.RejectedSnapshot())
        {
            ToCheck.Add(Classify(op));
        }

        OnPropertyChanged(nameof(HasToCheck));

        // For example, three pending operations give "En attente : partiront toutes seules (3)".
        PendingTitle = Pending.Count == 0
            ? "Rien en attente\u00A0: tout est parti au serveur."
            : $"En attente\u00A0: partiront toutes seules ({Pending.Count})";

        CheckTitle = $"À vérifier ({ToCheck.Count})";

        IsOnline = _sync.IsOnline;

        // The invariant culture with a literal 'h' turns a last send at 14:05 local time into "14
        // h 05". A null LastSyncUtc means nothing has been sent yet.
        var last = _sync.LastSyncUtc.HasValue
            ? "Dernier envoi réussi\u00A0: "
              + _sync.LastSyncUtc.Value.ToLocalTime().ToString("HH 'h' mm", System.Globalization.CultureInfo.InvariantCulture) + "."
            : "Pas encore d'envoi depuis l'ouverture de Pharméo.";

        // Online shows only the last-send line, and the two offline states put a reassurance
        // before it. The discard arm covers any other state with a checking message.
        var (title, detail) = _sync.State switch
        {
            ConnectionState.Online => ("En ligne.", last),
            ConnectionState.ServerDown => (
                "Le serveur Pharméo ne répond pas.",
                "Rien à faire de votre côté\u00A0: les ventes sont gardées sur ce poste. " + last),
            ConnectionState.NoInternet => (
                "Pas d'Internet. La vente continue.",
                "Les ventes partiront toutes seules au retour de la connexion. " + last),
            _ => ("Vérification de la connexion…", last),
        };

        StateTitle = title;
        StateDetail = detail;
        StaleText = _sync.HasStalePending
            ? "Des ventes attendent depuis plus de 24\u00A0h. Connectez ce poste à Internet aujourd'hui."
            : "";

        // When no catalog date is cached, LoadCatalog is not called. Otherwise the catalog is
        // loaded on every Load just to count its references.
        var cached = _api.CatalogUpdatedUtc();
        DeviceText = $"Poste {_tickets.TicketPrefix} (identifiant {_device.DeviceId}). "
            + (cached.HasValue
                ? $"Catalogue du {cached.Value.ToLocalTime():dd/MM/yyyy} à {cached.Value.ToLocalTime():HH:mm}, "
                  + $"{_api.LoadCatalog().Count} références. "
                : "Catalogue jamais téléchargé. ")
            + "Base locale\u00A0: " + _db.FilePath;
    }

    private void Retry(CheckRow row)
    {
        // The order matters: requeue, notify the sync service, tell the user, then reload so the
        // row moves from ToCheck to Pending. The push starts only when online and is not awaited;
        // offline, the operation just waits in the queue.
        _outbox.RetryRejected(row.Id);
        _sync.NotifyChanged();
        _toast.Info("Remis en file. L'envoi repartira tout seul.");
        Load();

        if (_sync.IsOnline)
        {
            _ = _sync.PushPendingAsync();
        }
    }

    // On classe sur le texte de l'erreur renvoyée par le serveur, pour donner
    // au pharmacien un message qu'il comprend.
    private static CheckRow Classify(OutboxOperation op)
    {
        // A null error becomes empty, so no keyword matches and the generic message appears
        // without parentheses. Matching uses a lowercased copy, while the original text is what
        // gets displayed.
        var reason = op.LastError ?? "";
        var key = reason.ToLowerInvariant();
        var when = Time(op.CreatedUtc);

        // The stock check comes first, so an error mentioning both "stock" and "not found" is
        // treated as a stock problem.
        if (key.Contains("stock"))
        {
            return new CheckRow(op.Id, op.Label, when,
                "Le serveur indiquait un stock insuffisant. La vente est gardée, rien n'est perdu.",
                "Corriger le stock", OpensStock: true);
        }

        // These are HTTP 403 and 404 texts plus English and French words for missing, inactive or
        // forbidden. They lead to a retry row that asks the pharmacist to check with the owner.
        if (key.Contains("http 403") || key.Contains("http 404")
            || key.Contains("inactive") || key.Contains("not found")
            || key.Contains("introuvable") || key.Contains("inactif")
            || key.Contains("désactivé") || key.Contains("forbidden"))
        {
            return new CheckRow(op.Id, op.Label, when,
                "Un produit a été retiré du catalogue ou vos droits ont changé. Voyez avec le titulaire, puis réessayez.",
                "Réessayer l'envoi", OpensStock: false);
        }

        // For example, the error "timeout" shows as "Le serveur a refusé cette opération
        // (timeout)."
        return new CheckRow(op.Id, op.Label, when,
            "Le serveur a refusé cette opération" + (reason.Length > 0 ? " (" + Short(reason) + ")." : "."),
            "Réessayer l'envoi", OpensStock: false);
    }

    /// <summary>
    /// A reason of 200 characters becomes its first 140 characters plus an ellipsis. Reasons of 140
    /// characters or fewer are kept unchanged.
    /// </summary>
    private static string Short(string s) => s.Length <= 140 ? s : s[..140] + "…";

    /// <summary>
    /// This gives the local day and month, then the hour and minute with a literal "h", in the same
    /// style as the last-send line.
    /// </summary>
    private static string Time(DateTime utc) =>
        utc.ToLocalTime().ToString("dd/MM 'à' HH 'h' mm", System.Globalization.CultureInfo.InvariantCulture);

    private void OpenWeb(string path)
    {
        try
        {
            // The path is appended to the configured API base URL, and shell execute lets the
            // default browser open it. On failure, the full address is shown so it can be typed by
            // hand.
            _ = Process.Start(new ProcessStartInfo(_config.ApiBaseUrl + path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            _toast.Error("Impossible d'ouvrir le navigateur. Adresse\u00A0: " + _config.ApiBaseUrl + path);
        }
    }
}
