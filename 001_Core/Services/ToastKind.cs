namespace SELNONOR.Desktop.Core.Services;

/// <summary>Nature du message.</summary>
public enum ToastKind
{
    /// <summary>
    /// Listed first, so Info is the default (zero) value.
    /// </summary>
    Info,
    Success,
    Error,
    Sync,
}
