using Velopack;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Mise à jour automatique des postes via Velopack.
/// <para>
/// Un poste SELNONOR est installé hors ligne, sans magasin d'applications : il ne
/// recevrait jamais les corrections de sécurité sans mécanisme intégré. Au démarrage,
/// l'application interroge le flux configuré dans appsettings.json (UpdateFeedUrl) ; si
/// une version plus récente existe, elle la télécharge en arrière-plan puis
/// l'installe à la prochaine fermeture — la caisse n'est jamais coupée en pleine vente.
/// </para>
/// <para>
/// Doit être invoqué en premier dans <c>App.OnStartup</c> (VelopackApp.Build().Run())
/// pour que l'installateur prenne la main sur les anciens processus avant l'ouverture
/// du schéma local.
/// </para>
/// </summary>
public sealed class UpdateService
{
    private readonly AppConfig _config;
    private readonly ToastService _toast;

    public UpdateService(AppConfig config, ToastService toast)
    {
        _config = config;
        _toast = toast;
    }

    /// <summary>Vérifie, télécharge et prépare la prochaine installation. Ne lève
    /// jamais : une coupure réseau ou un dépôt temporairement indisponible ne doit
    /// pas empêcher la caisse de démarrer.</summary>
    public async Task CheckAsync()
    {
        // Sans flux configuré (poste de développement), on ne fait rien.
        if (string.IsNullOrWhiteSpace(_config.UpdateFeedUrl))
            return;

        try
        {
            var mgr = new UpdateManager(_config.UpdateFeedUrl);
            // IsInstalled is false when the app runs outside a Velopack installation, for example
            // from build output, and there is nothing to update then.
            if (!mgr.IsInstalled)
                return;

            // After ConfigureAwait(false) the rest of this method may run on a thread-pool thread,
            // including the toast call below.
            var update = await mgr.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
                return;

            await mgr.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // The update is applied only once this process has exited. restart: false means the
            // app is not relaunched afterwards.
            mgr.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: false);

            _toast.Info($"Une nouvelle version de {ProductInfo.ProductName} ({update.TargetFullRelease.Version}) est prête. Elle s'installera à la prochaine fermeture.");
        }
        catch (Exception)
        {
            // Réseau/flux indisponible : la prochaine ouverture retentera.
        }
    }
}
