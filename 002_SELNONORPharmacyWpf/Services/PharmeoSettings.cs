using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>Réglages propres à Pharméo, lus dans le même appsettings.json que <see cref="AppConfig"/>.</summary>
public sealed class PharmeoSettings
{
    /// <summary>Minutes sans clavier ni souris avant le verrouillage du poste.</summary>
    public int AutoLockMinutes { get; set; } = 5;

    /// <summary>Jours pendant lesquels la connexion hors ligne reste permise après une connexion au serveur.</summary>
    public int OfflineValidDays { get; set; } = 7;

    /// <summary>Section Printer : l'imprimante des tickets et des avoirs.</summary>
    public PrinterSettings Printer { get; set; } = new();

    /// <summary>
    /// The defaults above only hold for keys the file does not set.
    /// </summary>
    public static PharmeoSettings Load() => AppConfig.ReadSettings<PharmeoSettings>();
}
