using SELNONOR.Desktop.Core.Models;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// État d'authentification partagé. Les jetons vivent en mémoire pour l'affichage et
/// sont persistés chiffrés (DPAPI) par <see cref="AuthService"/> pour la session
/// hors ligne.
/// </summary>
public sealed class SessionState
{
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public string UserKey { get; private set; } = "";
    public string UserId { get; private set; } = "";
    public string DisplayName { get; private set; } = "";
    public string TenantCode { get; private set; } = "";
    public string[] Permissions { get; private set; } = [];

    /// <summary>
    /// Depends only on the access token being non-empty. Clear makes it false.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

    /// <summary>
    /// Exact, case-sensitive string match.
    /// </summary>
    public bool Has(string permission) => Array.IndexOf(Permissions, permission) >= 0;

    public void Set(LoginResponse r, string userKey)
    {
        AccessToken = r.AccessToken;
        // Un rafraîchissement ne renvoie pas toujours de refresh token : on garde alors
        // le précédent plutôt que de le perdre.
        RefreshToken = string.IsNullOrWhiteSpace(r.RefreshToken) ? RefreshToken : r.RefreshToken;
        UserKey = userKey;
        // Null becomes "", so callers never see a null user id.
        UserId = r.UserId ?? "";
        // Falls back to the user key when the server sends no display name.
        DisplayName = string.IsNullOrWhiteSpace(r.DisplayName) ? userKey : r.DisplayName!;
        TenantCode = r.TenantCode;
        // Null becomes an empty array, so Has returns false for every permission.
        Permissions = r.Permissions ?? [];
    }

    public void Clear()
    {
        // The refresh token is dropped too, so the next Set cannot carry over the previous user's
        // token.
        AccessToken = null;
        RefreshToken = null;
        UserKey = "";
        UserId = "";
        DisplayName = "";
        TenantCode = "";
        Permissions = [];
    }
}
