using System.Net;
using System.Net.Http;
using System.Text.Json;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Appels API pharmacie avec repli sur le cache local.
/// Chaque lecture réussie rafraîchit le cache ; sur erreur réseau, on
/// resert le dernier cache connu avec un drapeau <see cref="ApiResult{T}.FromCache"/>.
/// </summary>
public sealed class PharmacyApi
{
    private readonly ApiClient _api;
    private readonly OfflineCache _cache;

    public PharmacyApi(ApiClient api, OfflineCache cache)
    {
        _api = api;
        _cache = cache;
    }

    public Task<ApiResult<DashboardMetrics>> GetDashboardAsync(int periodDays = 30, CancellationToken ct = default)
        => GetCachedAsync<DashboardMetrics>($"api/pharmacy/dashboard/decision?periodDays={periodDays}", ct);

    public async Task<ApiResult<Paged<MedicationItem>>> GetMedicationsAsync(string? search, int page, int pageSize, CancellationToken ct = default)
    {
        var path = $"api/pharmacy/medications?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrWhiteSpace(search))
            path += "&search=" + Uri.EscapeDataString(search.Trim());
        // Catalogue fallback is used only when neither the API nor a cached response for this
        // exact path is available.
        var fromApi = await GetCachedAsync<Paged<MedicationItem>>(path, ct);
        if (fromApi.Ok)
            return fromApi;

        var all = LoadCatalog();
        // Without a catalogue the original failure is returned unchanged.
        if (all.Count == 0)
            return fromApi;

        var term = search?.Trim();
        var filtered = string.IsNullOrEmpty(term)
            ? all
            : all.FindAll(m => m.CommercialName.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || m.Inn.Contains(term, StringComparison.OrdinalIgnoreCase)
                            || (m.EanCode?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        // Example: 45 matches, pageSize 20: 3 pages. Page 5 is clamped to 3 and the slice is items
        // 40 to 44. No match gives page 1 and an empty slice.
        var ps = Math.Max(1, pageSize);
        var totalPages = Math.Max(1, (filtered.Count + ps - 1) / ps);
        var p = Math.Clamp(page, 1, totalPages);
        var slice = filtered.GetRange((p - 1) * ps, Math.Min(ps, Math.Max(0, filtered.Count - (p - 1) * ps)));
        return ApiResult<Paged<MedicationItem>>.Success(
            new Paged<MedicationItem> { Items = slice.ToArray(), Page = p, PageSize = ps, TotalCount = filtered.Count, TotalPages = totalPages },
            fromCache: true);
    }

    public Task<ApiResult<ExpiryInsights>> GetExpiryAsync(CancellationToken ct = default)
        => GetCachedAsync<ExpiryInsights>("api/pharmacy/expiry/insights", ct);

    /// <summary>
    /// Télécharge la fiche officine, la met en cache, et retombe sur le
    /// cache local si le serveur est injoignable (au démarrage d'une
    /// install sans connexion, le POS doit pouvoir tourner quand même).
    /// </summary>
    public async Task<OfficineInfo?> RefreshOfficineAsync(CancellationToken ct = default)
    {
        try
        {
            var office = await _api.GetAsync<OfficineInfo>("api/pharmacy/settings", ct);
            if (office is not null)
                _cache.Save(OfficineKey, office);
            // An empty response leaves the cache untouched and serves the previous copy.
            return office ?? LoadOfficine();
        }
        catch (Exception)
        {
            return LoadOfficine();
        }
    }

    /// <summary>Dernière fiche officine en cache, <c>null</c> si jamais chargée.</summary>
    public OfficineInfo? LoadOfficine() => _cache.Load<OfficineInfo>(OfficineKey);

    /// <summary>
    /// Télécharge toutes les spécialités actives (pages successives) et les
    /// met en cache. Retourne le nombre chargé, ou <c>null</c> si le
    /// téléchargement a échoué — le cache précédent reste alors en place.
    /// </summary>
    public async Task<int?> RefreshCatalogAsync(CancellationToken ct = default)
        => (await RefreshCatalogWithReasonAsync(ct)).Count;

    /// <summary>
    /// Comme <see cref="RefreshCatalogAsync"/>, mais distingue les causes
    /// d'échec pour que l'appelant (écran Stock) affiche un message
    /// utilisable : serveur injoignable, délai dépassé, ou JSON
    /// incompatible.
    /// </summary>
    public async Task<(int? Count, string? Error)> RefreshCatalogWithReasonAsync(CancellationToken ct = default)
    {
        try
        {
            var all = new List<MedicationItem>();
            var page = 1;
            // Capped at 100 pages of 200, i.e. 20,000 items; anything beyond that is not loaded.
            while (page <= 100)
            {
                var slice = await _api.GetAsync<Paged<MedicationItem>>(
                    $"api/pharmacy/medications?page={page}&pageSize=200", ct);
                if (slice is null || slice.Items.Length == 0)
                    break;
                all.AddRange(slice.Items);
                // Le serveur annonce lui-même le nombre de pages : inutile
                // de sonder une dernière fois une page systématiquement
                // vide.
                if (page >= slice.TotalPages)
                    break;
                page++;
            }
            // Overwrites the cache even when the first page came back empty, leaving an empty
            // catalogue.
            _cache.Save(CatalogKey, all);
            return (all.Count, null);
        }
        catch (HttpRequestException ex)
        {
            // Only these three exception types are caught; any other one reaches the caller.
            // Cancellation through ct also lands in the timeout branch.
            return (null, MessageFor(ex));
        }
        catch (TaskCanceledException)
        {
            return (null, $"Le serveur {_api.BaseUrl} met trop de temps à répondre.");
        }
        catch (JsonException)
        {
            return (null, "Réponse du serveur illisible\u00A0: versions de l'application et du serveur différentes\u00A0?");
        }
    }

    /// <summary>Dernier catalogue en cache (vide si jamais téléchargé).</summary>
    public List<MedicationItem> LoadCatalog()
        => _cache.Load<List<MedicationItem>>(CatalogKey) ?? [];

    /// <summary>Date (UTC) du dernier téléchargement du catalogue, ou <c>null</c>.</summary>
    public DateTime? CatalogUpdatedUtc() => _cache.LastWriteUtc(CatalogKey);

    /// <summary>
    /// Clés de cache dédiées, stables entre sessions (le chemin API varie avec les filtres).
    /// </summary>
    public const string OfficineKey = "officine:info";
    /// <summary>
    /// Fixed keys, unlike API paths, so one catalogue survives changes of page or filter.
    /// </summary>
    public const string CatalogKey = "catalog:all";
    public const string PatientsKey = "patients:all";

    /// <summary>
    /// Path of the queued sale; a replay posts back to this same path.
    /// </summary>
    public const string SalesPath = "api/pharmacy/sales";

    /// <summary>
    /// Télécharge les clients actifs (pages successives) et les met en cache,
    /// pour l'affichage hors ligne et la saisie des ordonnances
    /// (<c>PatientPickerControl</c>).
    /// </summary>
    public async Task<int?> RefreshPatientsAsync(CancellationToken ct = default)
    {
        try
        {
            var all = new List<PatientItem>();
            var page = 1;
            while (page <= 50)
            {
                var slice = await _api.GetAsync<Paged<PatientItem>>(
                    $"api/pharmacy/customers?page={page}&pageSize=200", ct);
                if (slice is null || slice.Items.Length == 0)
                    break;
                // Only active customers are kept and counted. Capped at 50 pages of 200.
                all.AddRange(slice.Items.Where(p => p.IsActive));
                if (page >= slice.TotalPages)
                    break;
                page++;
            }
            _cache.Save(PatientsKey, all);
            return all.Count;
        }
        catch (Exception)
        {
            // Any failure returns null and the previous cache stays in place.
            return null;
        }
    }

    /// <summary>Derniers clients en cache (vide si jamais téléchargé).</summary>
    public List<PatientItem> LoadPatients()
        => _cache.Load<List<PatientItem>>(PatientsKey) ?? [];

    /// <summary>
    /// Interactions détectées entre les médicaments donnés. <c>null</c> si le
    /// serveur est injoignable : la caisse doit pouvoir valider en hors ligne.
    /// </summary>
    public async Task<IReadOnlyList<DetectedInteraction>?> CheckInteractionsAsync(
        IReadOnlyList<Guid> medicationIds, CancellationToken ct = default)
    {
        // Fewer than two medications cannot interact, so the server is not called.
        if (medicationIds.Count < 2)
            return [];

        try
        {
            return await _api.PostAsync<List<DetectedInteraction>>(
                "api/pharmacy/interactions/check",
                new { medicationIds }, ct)
                   ?? new List<DetectedInteraction>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Rejoue une opération en attente sur <b>son</b> chemin d'origine,
    /// avec sa clé d'idempotence — un rejeu doit rester un dédoublonnage
    /// et non créer un second encaissement.
    /// </summary>
    public Task<ReplayResult> ReplayAsync(OutboxOperation op, CancellationToken ct = default)
        => _api.PostRawAsync(op.Path, op.JsonBody, op.IdempotencyKey, ct);

    /// <summary>
    /// Comme <see cref="ReplayAsync"/>, mais renvoie aussi la vente créée
    /// quand le corps est du JSON valide. Si le JSON stocké est illisible,
    /// l'opération est rejouée telle quelle, sans vente en retour.
    /// </summary>
    public async Task<(ReplayResult Result, CreatedSale? Sale)> ReplaySaleAsync(
        OutboxOperation op, CancellationToken ct = default)
    {
        JsonElement body;
        try
        {
            using var doc = JsonDocument.Parse(op.JsonBody);
            // Cloned so the element outlives the disposed document.
            body = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // An unreadable body is still sent raw, with the same key.
            var r = await ReplayAsync(op, ct);
            return (r, null);
        }

        return await _api.PostIdempotentAsync<CreatedSale>(op.Path, body, op.IdempotencyKey, ct);
    }

    /// <summary>
    /// Aperçu d'un retour : ce qui serait remis en stock, sans rien écrire.
    /// </summary>
    /// <remarks>
    /// <b>Ne met jamais en cache</b> un aperçu : un chiffre <i>périmé</i> annule
    /// les garde-fous. En cas de refus ou de panne, <see cref="ReturnPreviewResult.Preview"/>
    /// est <c>null</c> et <see cref="ReturnPreviewResult.Error"/> porte le motif.
    /// </remarks>
    public async Task<ReturnPreviewResult> GetReturnPreviewAsync(Guid saleId, CancellationToken ct = default)
    {
        try
        {
            var preview = await _api.GetAsync<ReturnPreview>(
                $"api/pharmacy/sales/{saleId:D}/return-preview", ct);
            return preview is null
                ? new ReturnPreviewResult(null, "Réponse vide du serveur.", null)
                : new ReturnPreviewResult(preview, null, HttpStatusCode.OK);
        }
        catch (HttpRequestException ex)
        {
            var error = ex.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Votre profil ne peut pas rembourser de vente (droit pharmacy.sales.refund).",
                HttpStatusCode.NotFound => "Vente introuvable sur le serveur.",
                _ => MessageFor(ex),
            };
            return new ReturnPreviewResult(null, error, ex.StatusCode);
        }
        catch (TaskCanceledException)
        {
            return new ReturnPreviewResult(null, $"Le serveur {_api.BaseUrl} met trop de temps à répondre.", null);
        }
        catch (JsonException)
        {
            return new ReturnPreviewResult(null, "Réponse du serveur illisible\u00A0: versions de l'application et du serveur différentes\u00A0?", null);
        }
    }

    /// <summary>
    /// Enregistre un retour (remise en stock + note de crédit sauvée côté
    /// serveur), avec la clé d'idempotence du retour : une double validation
    /// ne rembourse pas deux fois.
    /// </summary>
    public Task<(ReplayResult Result, ReturnSaleResult? Returned)> ReturnSaleAsync(
        Guid saleId, string jsonBody, string idempotencyKey, CancellationToken ct = default)
    {
        // An invalid body throws here, to the caller, before any call. The root is cloned before
        // the document is disposed.
        using var doc = JsonDocument.Parse(jsonBody);
        return _api.PostIdempotentAsync<ReturnSaleResult>(
            $"api/pharmacy/sales/{saleId:D}/returns", doc.RootElement.Clone(), idempotencyKey, ct);
    }

    // Lecture avec repli sur le cache local quand le serveur ne répond pas.
    private async Task<ApiResult<T>> GetCachedAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            var data = await _api.GetAsync<T>(path, ct);
            _cache.Save(path, data);
            return ApiResult<T>.Success(data!, fromCache: false);
        }
        catch (HttpRequestException ex)
        {
            var cached = _cache.Load<T>(path);
            if (cached is not null)
                return ApiResult<T>.Success(cached, fromCache: true);
            return ApiResult<T>.Fail(MessageFor(ex));
        }
        catch (OperationCanceledException)
        {
            var cached = _cache.Load<T>(path);
            return cached is not null
                ? ApiResult<T>.Success(cached, fromCache: true)
                : ApiResult<T>.Fail("Delai depasse. Verifiez la connexion.");
        }
        catch (Exception)
        {
            var cached = _cache.Load<T>(path);
            return cached is not null
                ? ApiResult<T>.Success(cached, fromCache: true)
                : ApiResult<T>.Fail("Erreur inattendue lors de l'appel au serveur.");
        }
    }

    /// <summary>
    /// A null status code means no HTTP response at all, so the server was not reached.
    /// </summary>
    private string MessageFor(HttpRequestException ex) => ex.StatusCode switch
    {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            "Session expirée ou accès refusé. Reconnectez-vous.",
        HttpStatusCode.NotFound =>
            "Ressource introuvable sur le serveur.",
        null =>
            $"Serveur {_api.BaseUrl} injoignable. Vérifiez que l'API tourne et l'adresse dans appsettings.json.",
        _ =>
            $"Le serveur a répondu {(int)ex.StatusCode}. Données non disponibles hors ligne.",
    };

    /// <summary>Résultat d'un appel API, avec le drapeau de cache offline.</summary>
    public readonly record struct ApiResult<T>(T? Value, string? Error, bool FromCache)
    {
        /// <summary>
        /// Ok depends only on Error, so a value served from cache is still Ok; check FromCache to
        /// tell them apart.
        /// </summary>
        public bool Ok => Error is null;
        public static ApiResult<T> Success(T v, bool fromCache) => new(v, null, fromCache);
        public static ApiResult<T> Fail(string e) => new(default, e, false);
    }

    /// <summary>Résultat d'un aperçu de retour — distingue un refus serveur d'une panne.</summary>
    public readonly record struct ReturnPreviewResult(ReturnPreview? Preview, string? Error, HttpStatusCode? Status);
}
