namespace SELNONOR.Desktop.Core.Services;

/// <summary>État de la connexion du poste.</summary>
public enum ConnectionState
{
    /// <summary>
    /// Listed first, so Unknown is the default (zero) value.
    /// </summary>
    Unknown,
    Online,
    NoInternet,
    ServerDown,
}
