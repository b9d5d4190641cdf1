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

    public static AppConfig Load(string? file = null)
    {
        file ??= Path.Combine(AppContext.BaseDirectory, FileName);
        var config = File.Exists(file) ? Json.Read<AppConfig>(File.ReadAllText(file)) ?? new AppConfig() : new AppConfig();

        var fromEnv = Environment.GetEnvironmentVariable(ProductInfo.EnvPrefix + "_API_BASE_URL");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            config.ApiBaseUrl = fromEnv;
        if (string.IsNullOrWhiteSpace(config.ApiBaseUrl))
            config.ApiBaseUrl = ProductInfo.DefaultApiBaseUrl;
        config.ApiBaseUrl = config.ApiBaseUrl.Trim().TrimEnd('/');
        return config;
    }
}
