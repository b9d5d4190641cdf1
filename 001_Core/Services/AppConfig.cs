using System.IO;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Réglages du poste, lus dans appsettings.json à côté du programme. L'adresse du
/// serveur peut être remplacée par la variable d'environnement
/// <c>{EnvPrefix}_API_BASE_URL</c> ; sans l'une ni l'autre, l'adresse publique du produit.
/// </summary>
public sealed class AppConfig
{
    public const string FileName = "appsettings.json";

    public string ApiBaseUrl { get; set; } = "";

    /// <summary>Code de l'établissement, envoyé à la connexion.</summary>
    public string TenantCode { get; set; } = "";

    /// <summary>Flux Velopack des mises à jour ; vide sur un poste de développement.</summary>
    public string? UpdateFeedUrl { get; set; }

    public static AppConfig Load()
    {
        // A missing file, or a file holding JSON null, gives a default instance.
        var config = ReadSettings<AppConfig>();

        // Precedence: environment variable first, then the file, then the product default.
        var fromEnv = Environment.GetEnvironmentVariable(ProductInfo.EnvPrefix + "_API_BASE_URL");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            config.ApiBaseUrl = fromEnv;
        if (string.IsNullOrWhiteSpace(config.ApiBaseUrl))
            config.ApiBaseUrl = ProductInfo.DefaultApiBaseUrl;
        // The trailing slash is trimmed so ApiClient and ConnectivityService can append paths the
        // same way.
        config.ApiBaseUrl = config.ApiBaseUrl.Trim().TrimEnd('/');
        return config;
    }

    /// <summary>Lit appsettings.json à côté du programme ; les valeurs par défaut quand il manque.</summary>
    public static T ReadSettings<T>() where T : new()
    {
        var file = Path.Combine(AppContext.BaseDirectory, FileName);
        return File.Exists(file) ? Json.Read<T>(File.ReadAllText(file)) ?? new T() : new T();
    }
}
