using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Sonde le serveur (<c>api/health</c>, sans jeton) au démarrage puis toutes les
/// quelques secondes, et distingue un poste sans réseau d'un serveur qui ne répond pas.
/// </summary>
public sealed class ConnectivityService : IDisposable
{
    /// <summary>
    /// Every probe times out after 4 seconds, before the next tick 5 seconds later.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private readonly HttpClient _http;
    private System.Threading.Timer? _timer;
    private bool? _online;
    private int _probing;

    public ConnectivityService(AppConfig config)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(4),
        };
    }

    public ConnectionState State { get; private set; } = ConnectionState.Unknown;

    public bool IsOnline => State == ConnectionState.Online;

    /// <summary>Levé à la première sonde, puis chaque fois que le poste passe en ligne ou hors ligne.</summary>
    public event Action<bool>? StatusChanged;

    /// <summary>Levé à chaque changement d'état.</summary>
    public event Action<ConnectionState>? StateChanged;

    public void Start()
        => _timer ??= new System.Threading.Timer(_ => _ = ProbeAsync(), null, TimeSpan.Zero, Interval);

    private async Task ProbeAsync()
    {
        // A tick that arrives while a probe is still running is skipped, so probes never overlap.
        if (Interlocked.Exchange(ref _probing, 1) == 1)
            return;
        try
        {
            var state = await ProbeStateAsync();
            if (state != State)
            {
                State = state;
                // Both events are raised on a timer thread, not on the UI thread.
                StateChanged?.Invoke(state);
            }

            var online = state == ConnectionState.Online;
            // Because _online starts null, the first probe always raises StatusChanged.
            if (_online != online)
            {
                _online = online;
                StatusChanged?.Invoke(online);
            }
        }
        catch (Exception)
        {
            // Un abonné en erreur ne doit pas arrêter la sonde.
        }
        finally
        {
            Interlocked.Exchange(ref _probing, 0);
        }
    }

    private async Task<ConnectionState> ProbeStateAsync()
    {
        try
        {
            using var response = await _http.GetAsync("api/health");
            // Any non-2xx answer means the server is reachable but unhealthy.
            return response.IsSuccessStatusCode ? ConnectionState.Online : ConnectionState.ServerDown;
        }
        catch (Exception ex)
        {
            // Sans réseau, ou sans résolution du nom du serveur : c'est la connexion du poste.
            var local = !NetworkInterface.GetIsNetworkAvailable() || ex.InnerException is SocketException
            {
                SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain
                    or SocketError.NetworkUnreachable or SocketError.NetworkDown
            };
            return local ? ConnectionState.NoInternet : ConnectionState.ServerDown;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}
