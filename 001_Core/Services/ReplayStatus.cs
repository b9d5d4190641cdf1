namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Résultat du rejeu d'une mutation envoyée au serveur.
/// </summary>
public enum ReplayStatus
{
    /// <summary>
    /// Listed first, so Sent is the default (zero) value.
    /// </summary>
    Sent,
    Retry,
    Rejected,
}
