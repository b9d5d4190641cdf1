namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Rejoue la file d'attente vers le serveur dès que la connexion est de retour.
/// <para>
/// Quand un envoi échoue parce qu'il n'y a plus le réseau, l'opération n'est pas
/// perdue : elle reste dans la file locale. Ce service la renvoie automatiquement
/// au retour du réseau, sans que l'utilisateur ait à réessayer chaque vente.
/// </para>
/// </summary>
public sealed class OutboxSender : IDisposable
{
    private readonly OutboxQueue _outbox;
    private readonly ApiClient _api;
    private readonly AuthService _auth;
    private readonly SessionState _session;
    private readonly ConnectivityService _connectivity;
    private readonly ToastService _toast;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// 0 means idle and 1 means a pass is running. It is only switched with Interlocked.
    /// </summary>
    private int _running;

    /// <summary>Déclenché après chaque passe, pour rafraîchir l'affichage (bandeau,
    /// compteur des opérations en attente).</summary>
    public event Action? Changed;

    public OutboxSender(OutboxQueue outbox, ApiClient api, AuthService auth, SessionState session,
                        ConnectivityService connectivity, ToastService toast)
    {
        _outbox = outbox;
        _api = api;
        _auth = auth;
        _session = session;
        _connectivity = connectivity;
        _toast = toast;

        // Fire-and-forget. FlushAsync catches its own errors and ignores a call that arrives while
        // a pass is running.
        _connectivity.StatusChanged += online => { if (online) _ = FlushAsync(); };

        // Filet de sécurité : tente périodiquement même sans signal "online", au cas
        // où la détection manquerait un retour réseau.
        _timer = new System.Threading.Timer(_ => _ = FlushAsync(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>Vrai pendant qu'une passe d'envoi est en cours.</summary>
    public bool IsSyncing => _running == 1;

    /// <summary>Date de la dernière synchronisation réussie (UTC).</summary>
    public DateTime? LastSyncUtc { get; private set; }

    public int PendingCount => _outbox.Count;

    public int RejectedCount => _outbox.RejectedCount;

    public async Task<int> FlushAsync(CancellationToken ct = default)
    {
        // Returns early without touching the queue or raising Changed.
        if (!_session.IsAuthenticated || !_connectivity.IsOnline)
            return 0;

        // Une seule passe à la fois : évite d'envoyer deux fois la même opération.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return 0;

        var sent = 0;
        var rejected = 0;
        try
        {
            Changed?.Invoke();

            // The token refresh is tried at most once per pass, even if several operations get
            // 401.
            var refreshed = false;
            foreach (var op in _outbox.Snapshot())
            {
                var result = await _api.PostRawAsync(op.Path, op.JsonBody, op.IdempotencyKey, ct);

                // Session expirée pendant que l'utilisateur travaillait hors ligne :
                // on tente un renouvellement UNE fois, puis on rejoue. Sans ça, toute
                // la file reste bloquée alors que les données sont saines.
                if (result.Status == ReplayStatus.Retry && result.Error == "HTTP 401" && !refreshed)
                {
                    refreshed = true;
                    if (await _auth.RefreshAsync())
                        result = await _api.PostRawAsync(op.Path, op.JsonBody, op.IdempotencyKey, ct);
                }

                switch (result.Status)
                {
                    case ReplayStatus.Sent:
                        _outbox.Remove(op.Id);
                        sent++;
                        break;

                    case ReplayStatus.Rejected:
                        _outbox.MoveToRejected(op.Id, result.Error);
                        rejected++;
                        break;

                    // Stops at the first retryable failure, so later operations are never sent
                    // ahead of an earlier one. LastSyncUtc is left unchanged.
                    default:
                        _outbox.MarkAttempt(op.Id, result.Error);
                        return sent; // on reprendra à la prochaine passe
                }
            }

            // Only reached when every operation in the snapshot was sent or rejected.
            LastSyncUtc = DateTime.UtcNow;
        }
        catch (Exception)
        {
            // Erreur applicative inattendue : on garde les opérations et on attend
            // la prochaine passe, plutôt que de planter en arrière-plan.
        }
        finally
        {
            // Cleared before the toasts so a new pass can start. This runs on early return and on
            // exceptions too.
            _ = Interlocked.Exchange(ref _running, 0);

            // Counts only operations sent in this pass, including those sent before a stop or an
            // exception.
            if (sent > 0)
                _toast.Sync(sent == 1 ? "1 opération envoyée au serveur." : $"{sent} opérations envoyées au serveur.");

            if (rejected > 0)
                _toast.Error(rejected == 1
                    ? "1 opération a été refusée par le serveur\u00A0: voir Synchronisation, À vérifier."
                    : $"{rejected} opérations ont été refusées par le serveur\u00A0: voir Synchronisation, À vérifier.");

            Changed?.Invoke();
        }

        return sent;
    }

    public void Dispose() => _timer.Dispose();
}
