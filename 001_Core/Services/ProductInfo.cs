namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Identité produit et réglages partagés des postes SELNONOR.
/// Chaque application les configure une fois au démarrage. Le serveur, la base de
/// données locale, le protocole d'impression et l'expérience de vente ne dépendent
/// donc pas du produit choisi au déploiement.
/// </summary>
public static class ProductInfo
{
    /// <summary>
    /// Guards Configure so the identity can be set once per process.
    /// </summary>
    private static bool _configured;

    public static void Configure(string productName, string appFolder, string databaseFile, string envPrefix, string defaultApiBaseUrl, string offlineEntropy)
    {
        // A second call throws, even with identical values.
        if (_configured)
            throw new InvalidOperationException("ProductInfo est deja configure.");

        ProductName = productName;
        AppFolder = appFolder;
        DatabaseFile = databaseFile;
        EnvPrefix = envPrefix;
        DefaultApiBaseUrl = defaultApiBaseUrl.TrimEnd('/');
        OfflineEntropy = offlineEntropy;
        // Set after every assignment. If TrimEnd throws on a null URL, the flag stays false.
        _configured = true;
    }

    /// <summary>Nom affiché dans les fenêtres et avis système.</summary>
    public static string ProductName { get; private set; } = "SELNONOR";

    /// <summary>Dossier local écrit par le chemin ordinaire de l'application.</summary>
    public static string AppFolder { get; private set; } = "SELNONOR.Desktop";

    /// <summary>Fichier SQLite partagé par l'application et ses installateurs offline.</summary>
    public static string DatabaseFile { get; private set; } = "selnonor.db";

    /// <summary>Préfixe des variables d'environnement (paramètres + derniers identifiants).</summary>
    public static string EnvPrefix { get; private set; } = "SELNONOR";

    /// <summary>URL publique de la plateforme si le poste ne reçoit pas d'environnement local.</summary>
    public static string DefaultApiBaseUrl { get; private set; } = "https://api.example";

    /// <summary>
    /// Matériau de chiffrement local sous Windows. Il est volontairement séparé par
    /// produit, mais les jetons restent stockés de manière compatible avec tous les
    /// postes d'un même produit.
    /// </summary>
    public static string OfflineEntropy { get; private set; } = "SELNONOR.OfflineSession.v1";
}
