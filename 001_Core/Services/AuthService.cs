/*
 * Login tries the server first; on success the reply becomes the session and OfflineCredentials
 * remembers it for later offline and PIN logins. When the server cannot be reached, the same user
 * name and password are checked against that local record instead. IsOfflineSession records which
 * path opened the current session; RefreshAsync and LoginWithPin clear it.
 */
using System.Net;
using System.Net.Http;
using SELNONOR.Desktop.Core.Models;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Connexion au serveur, avec repli hors ligne sur le vérificateur gardé par
/// <see cref="OfflineCredentials"/> quand le serveur est injoignable, et
/// connexion rapide par code à 4 chiffres.
/// </summary>
public sealed class AuthService
{
    private readonly ApiClient _api;
    private readonly SessionState _session;
    private readonly OfflineCredentials _offline;
    private readonly AppConfig _config;

    public AuthService(ApiClient api, SessionState session, OfflineCredentials offline, AppConfig config)
    {
        _api = api;
        _session = session;
        _offline = offline;
        _config = config;
    }

    /// <summary>Issue d'une connexion : <see cref="Offline"/> quand le serveur n'a pas été joint.</summary>
    public sealed record LoginResult(bool Offline);

    /// <summary>Vrai quand la session vient du vérificateur local, sans le serveur.</summary>
    public bool IsOfflineSession { get; private set; }

    public async Task<LoginResult> LoginAsync(string userName, string password)
    {
        LoginResponse? response;
        try
        {
            response = await _api.PostAsync<LoginResponse>(
                "api/auth/login", new LoginRequest(userName, password, _config.TenantCode));
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.BadRequest
                                                  or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new LoginRefusedException("Nom d'utilisateur ou mot de passe incorrect.");
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            var cached = _offline.TryLogin(userName, password);
            if (cached.Session is { } session)
            {
                // The session key is the one RefreshAsync later reads back from _session.UserKey.
                _session.Set(session, OfflineCredentials.Key(userName));
                IsOfflineSession = true;
                return new LoginResult(Offline: true);
            }

            // Known without a session means a local record exists but has expired or holds another
            // password, and each case gets its own message.
            if (cached.Known)
            {
                throw new LoginRefusedException(cached.Expired
                    ? $"Serveur injoignable, et l'accès hors ligne de ce poste a expiré ({_offline.ValidDays} jours sans connexion au serveur). Reconnectez-vous avec le réseau."
                    : "Serveur injoignable, et le mot de passe ne correspond pas à celui de la dernière connexion sur ce poste.");
            }

            // An unknown user with no server rethrows the original network error.
            throw;
        }

        if (response is null || string.IsNullOrEmpty(response.AccessToken))
            throw new LoginRefusedException("Réponse de connexion vide du serveur.");

        _session.Set(response, OfflineCredentials.Key(userName));
        IsOfflineSession = false;
        // The password is remembered only after the server has accepted it.
        _offline.Remember(userName, password, response);
        return new LoginResult(Offline: false);
    }

    /// <summary>Renouvelle le jeton d'accès ; faux si le serveur refuse ou ne répond pas.</summary>
    public async Task<bool> RefreshAsync()
    {
        if (string.IsNullOrWhiteSpace(_session.RefreshToken))
            return false;
        try
        {
            var response = await _api.PostAsync<LoginResponse>("api/auth/refresh", new RefreshRequest(_session.RefreshToken));
            if (response is null || string.IsNullOrEmpty(response.AccessToken))
                return false;

            _session.Set(response, _session.UserKey);
            // The cached copy takes the refresh token now in the session, not the reply's own,
            // which may be null.
            _offline.UpdateSession(_session.UserKey, response with { RefreshToken = _session.RefreshToken });
            IsOfflineSession = false;
            return true;
        }
        catch (Exception)
        {
            // Every exception, whether a refusal or a network failure, yields false.
            return false;
        }
    }

    public void Logout()
    {
        _session.Clear();
        IsOfflineSession = false;
    }

    public IReadOnlyList<OfflineCredentials.PinUser> PinUsers() => _offline.ListPinUsers();

    public OfflineCredentials.PinResult LoginWithPin(string userKey, string pin)
    {
        var result = _offline.TryPin(userKey, pin);
        if (result.Session is { } session)
        {
            _session.Set(session, userKey);
            // A PIN unlock clears IsOfflineSession even though no server call was made.
            IsOfflineSession = false;
        }
        return result;
    }
}
