using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Connectivity, automatic synchronisation, reference-data refresh and the
/// toast voice of the app. Replaying an operation is the desktop app's job
/// (ReplayAsync); writing is done by the server. Silence at most, a single
/// calm toast when something fails for real.
/// </summary>
public sealed class SyncService
{
    private readonly ConnectivityService _connectivity;
    private readonly PharmacyApi _api;
    private readonly OutboxQueue _outbox;
    private readonly ToastService _toast;
    private readonly SalesJournal _journal;
    /// <summary>
    /// A 0/1 flag set with Interlocked.Exchange. SyncAsync and PushPendingAsync share it, so only
    /// one replay runs at a time.
    /// </summary>
    private int _syncing;             // mutex
    private bool _sessionWarned;
    private bool _firstEvent = true;

    public SyncService(ConnectivityService connectivity, PharmacyApi api,
        OutboxQueue outbox, ToastService toast, SalesJournal journal)
    {
        _connectivity = connectivity;
        _api = api;
        _outbox = outbox;
        _toast = toast;
        _journal = journal;
        _connectivity.StatusChanged += OnStatusChanged;
        // State changes only refresh the UI. Toasts come from StatusChanged alone.
        _connectivity.StateChanged += _ => Changed?.Invoke();
    }

    public bool IsOnline => _connectivity.IsOnline;

    public ConnectionState State => _connectivity.State;

    public event Action? Changed;

    private void OnStatusChanged(bool online)
    {
        // The first status event reports the starting state, not a change, so it never toasts.
        var quiet = _firstEvent;
        _firstEvent = false;
        if (online)
        {
            if (!quiet) _toast.Info("Connexion revenue. Envoi des opérations en attente.");
            // Not awaited. SyncAsync catches its own failures.
            _ = SyncAsync();
        }
        else if (!quiet)
        {
            // A server that is down is no more the pharmacist's fault than a
            // cut line, and saying so stops them phoning the local IT help desk.
            _toast.Info(_connectivity.State == ConnectionState.ServerDown
                ? "Le serveur Pharméo ne répond pas. Rien à faire de votre côté\u00A0: les ventes sont gardées sur ce poste."
                : "Pas d'Internet. La vente continue, les ventes partiront au retour de la connexion.");
        }
        Changed?.Invoke();
    }

    /// <summary>How many operations are waiting, for the sidebar badge.</summary>
    public int PendingCount => _outbox.Count;

    /// <summary>Pushes the backlog without pulling the reference data, for the
    /// start of a business day : sales retried overnight should not wait for
    /// the first catalogue refresh of the day.</summary>
    public async Task PushPendingAsync(CancellationToken ct = default)
    {
        if (!_connectivity.IsOnline) { return; }
        // A call made while another replay runs returns at once, with nothing done and no signal.
        if (Interlocked.Exchange(ref _syncing, 1) == 1) { return; }
        try
        {
            await ReplayOutboxAsync(ct);
            Changed?.Invoke();
        }
        catch { /* the next cycle or the explicit sync retries */ }
        finally { Interlocked.Exchange(ref _syncing, 0); }
    }

    /// <summary>Replays the outbox then refreshes reference data, without toast
    /// noise when there is nothing to say. Serialised, reentrant calls skip.</summary>
    public async Task SyncAsync(CancellationToken ct = default)
    {
        if (!_connectivity.IsOnline) { return; }
        if (Interlocked.Exchange(ref _syncing, 1) == 1) { return; }     // mutex
        try
        {
            var sent = await ReplayOutboxAsync(ct);

            await _api.GetMedicationsAsync(null, 1, 50, ct);
            await _api.RefreshCatalogAsync(ct);
            await _api.RefreshOfficineAsync(ct);
            await _api.RefreshPatientsAsync(ct);
            await _api.GetDashboardAsync(30, ct);
            await _api.GetExpiryAsync(ct);
            // Set only after every refresh succeeded. A failure leaves the previous value.
            LastSyncUtc = DateTime.UtcNow;
            _toast.Sync(sent > 0
                ? $"Envoi terminé\u00A0: {sent} opération(s) envoyée(s)."
                : "Données à jour.");
            Changed?.Invoke();
        }
        catch
        {
            // Background failures stay quiet apart from the calm toast.
            _toast.Error("Envoi interrompu. Nouvel essai automatique dans quelques secondes.");
        }
        finally
        {
            Interlocked.Exchange(ref _syncing, 0);
        }
    }

    /// <summary>When the last full synchronisation ran; null before any.</summary>
    public DateTime? LastSyncUtc { get; private set; }

    /// <summary>Sends queued operations in order with stop-on-transient semantics.
    /// Returns the number of operations that reached the server.</summary>
    private async Task<int> ReplayOutboxAsync(CancellationToken ct)
    {
        var sent = 0;
        var rejected = 0;
        // An empty queue at the start means the last episode is over.
        if (_outbox.Count == 0) _sessionWarned = false;     // new episode, warn again if it expires
        // OldestPendingUtc reads the first entry of this same snapshot as the oldest.
        foreach (var op in _outbox.Snapshot())
        {
            var result = await ReplayOneAsync(op, ct);
            if (result.Status == ReplayStatus.Sent)
            {
                _outbox.Remove(op.Id);
                sent++;
                _sessionWarned = false;     // the session works again: warn when it next expires
            }
            else if (result.Status == ReplayStatus.Rejected)
            {
                // A rejection does not stop the loop. Later operations are still tried.
                _outbox.MoveToRejected(op.Id, result.Error!);
                rejected++;
            }
            else
            {
                _outbox.MarkAttempt(op.Id, result.Error);
                // One warning per expired session, not one per queued sale.
                if (result.Error == "HTTP 401" && !_sessionWarned)
                {
                    _sessionWarned = true;
                    _toast.Error("Session expirée\u00A0: reconnectez-vous avec votre mot de passe et le réseau (Changer de vendeur, puis Mot de passe) pour envoyer les ventes en attente.");
                }
                // Stopping keeps the order: nothing after this operation is sent before it.
                break;   // a transient failure stops the queue
            }
        }
        if (rejected > 0)
        {
            // A sale the server refuses for good is not "retry later" : it is
            // money recorded in the wrong place, waiting for a decision.
            _toast.Error(rejected == 1
                ? "1 opération a été refusée par le serveur. Elle est conservée pour correction."
                : $"{rejected} opérations ont été refusées par le serveur. Elles sont conservées pour correction.");
        }
        return sent;
    }

    /// <summary>
    /// A sale creation also teaches the local database the server's ticket number
    /// and id, so the journal can later look up and refund it on the server.
    /// </summary>
    private async Task<ReplayResult> ReplayOneAsync(OutboxOperation op, CancellationToken ct)
    {
        // Only operations on the sales path go through the sale replay. The path match ignores
        // case.
        if (!string.Equals(op.Path, PharmacyApi.SalesPath, StringComparison.OrdinalIgnoreCase))
            return await _api.ReplayAsync(op, ct);

        var (result, created) = await _api.ReplaySaleAsync(op, ct);
        // A sale sent without a usable id leaves its local row unlinked.
        if (result.Status == ReplayStatus.Sent && created is not null && created.SaleId != Guid.Empty)
        {
            // If this threw, the delivered sale would stay queued and be sent again on the next
            // cycle.
            try { _journal.AttachServerSale(op.Id, created.SaleId, created.Number); }
            catch { /* the ticket is on the server, whatever this cache holds */ }
        }
        return result;
    }

    /// <summary>How long the oldest unsent operation has been waiting, for the
    /// offline clock in the status dock; null when nothing is pending.</summary>
    public DateTime? OldestPendingUtc
    {
        get
        {
            try
            {
                var snapshot = _outbox.Snapshot();
                // Any failure reads as "nothing pending", so the status dock never throws.
                return snapshot.Count == 0 ? null : snapshot[0].CreatedUtc;
            }
            catch { return null; }
        }
    }

    /// <summary>Gone past 24 h: worth saying so out loud, someone may be offline without knowing.</summary>
    public bool HasStalePending
    {
        get
        {
            var oldest = OldestPendingUtc;
            // Strictly over 24 h: an operation created 25 h ago counts, one created exactly 24 h
            // ago does not.
            return oldest is { } time && DateTime.UtcNow - time > TimeSpan.FromHours(24);
        }
    }

    /// <summary>Called by a view after it queues an operation, to refresh the badge.</summary>
    public void NotifyChanged() => Changed?.Invoke();
}
