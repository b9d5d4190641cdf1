using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using PharmeoServer;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

/// <summary>The program's services, built as App.OnStartup builds them, over a fresh database.</summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// Each harness has its own folder, deleted in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pharmeo-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The default URL serves tests that make no server call.
    /// </summary>
    public Harness(string apiBaseUrl = "http://127.0.0.1:9")
    {
        Config = new AppConfig { ApiBaseUrl = apiBaseUrl, TenantCode = "PLATEAU01" };
        Db = new LocalDb(_dir, PharmacySchema.Steps);
        Device = new DeviceIdentity(Db);
        Tickets = new TicketNumbering(Device);
        // No WPF here: a ToastService that is never asked to show anything.
        Toast = (ToastService)RuntimeHelpers.GetUninitializedObject(typeof(ToastService));
        Client = new ApiClient(Config, Session);
        Connectivity = new ConnectivityService(Config);
        Credentials = new OfflineCredentials(Db, 7);
        Auth = new AuthService(Client, Session, Credentials, Config);
        Api = new PharmacyApi(Client, new OfflineCache(Db));
        Outbox = new OutboxQueue(Db);
        Journal = new SalesJournal(Db);
        Sync = new SyncService(Connectivity, Api, Outbox, Toast, Journal);
        Counter = new CounterService(Db, Outbox, Tickets, Sync);
        Refunds = new RefundService(Db, Api, Tickets, Sync);
    }

    public AppConfig Config { get; }
    public LocalDb Db { get; }
    public DeviceIdentity Device { get; }
    public TicketNumbering Tickets { get; }
    /// <summary>
    /// A property initializer runs before the constructor body, so Client and Auth get this same
    /// session.
    /// </summary>
    public SessionState Session { get; } = new();
    public ToastService Toast { get; }
    public ApiClient Client { get; }
    public ConnectivityService Connectivity { get; }
    public OfflineCredentials Credentials { get; }
    public AuthService Auth { get; }
    public PharmacyApi Api { get; }
    public OutboxQueue Outbox { get; }
    public SalesJournal Journal { get; }
    public SyncService Sync { get; }
    public CounterService Counter { get; }
    public RefundService Refunds { get; }

    /// <summary>Signs in as the titulaire (sale and refund rights) and waits until the post sees the server.</summary>
    public async Task OnlineAsync(string user = "titulaire", string password = "Titulaire#2025")
    {
        await Auth.LoginAsync(user, password);
        Connectivity.Start();
        await Until(() => Sync.IsOnline);
    }

    /// <summary>Waits for what background work (probe, replay) brings about, retrying a step meanwhile
    /// as the start's timer does (a push skips while another one runs).</summary>
    public static async Task Until(Func<bool> condition, Func<Task>? retry = null)
    {
        // Polls every 50 ms and fails after 20 s; a condition already true returns before any
        // wait.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20000, "condition not reached in time");
            // The retry runs before each pause, so a push happens as soon as the condition is
            // first found false.
            if (retry is not null) await retry();
            await Task.Delay(50);
        }
    }

    /// <summary>Sends the outbox until it is empty.</summary>
    public Task PushAllAsync() => Until(() => Outbox.Count == 0, () => Sync.PushPendingAsync());

    public void Dispose()
    {
        // The folder is deleted last, after the probe and the database that use it are closed.
        Connectivity.Dispose();
        Db.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}

/// <summary>The server stand-in, started in-process on a loopback port, with its own fresh state.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _app = ServerApp.Build(["--urls", Url]);
    }

    public string Url { get; }

    public static async Task<StandIn> StartAsync(int port = 0)
    {
        // A real port is picked first so that Url, which the app is given, holds the actual
        // number.
        var server = new StandIn(port == 0 ? FreePort() : port);
        await server._app.StartAsync();
        return server;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose an unused loopback port; it is released at once so a
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>Products and patients of the stand-in's data file.</summary>
internal static class Seed
{
    public static readonly Guid Doliprane = Id(1);      // 50 F a unit, pack 16, blister 8, AMO base 40, 184 in stock
    public static readonly Guid Advil = Id(3);          // 71 F a unit
    public static readonly Guid Coumadine = Id(4);      // warfarin
    public static readonly Guid Aspirine = Id(5);       // contra-indicated with warfarin
    public static readonly Guid DiAntalvic = Id(8);     // inactive

    /// <summary>
    /// Id(3) gives a1000000-0000-4000-8000-000000000003: n padded to the last 12 digits.
    /// </summary>
    private static Guid Id(int n) => Guid.Parse($"a1000000-0000-4000-8000-{n:D12}");
}
