using System.Runtime.CompilerServices;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

/// <summary>The program's services, built as App.OnStartup builds them, over a fresh database.</summary>
internal sealed class Harness : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pharmeo-" + Guid.NewGuid().ToString("N"));

    public Harness(string apiBaseUrl = "http://127.0.0.1:9")
    {
        Config = new AppConfig { ApiBaseUrl = apiBaseUrl, TenantCode = "PHARMEO-TEST" };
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

    public void Dispose()
    {
        Connectivity.Dispose();
        Db.Dispose();
        Directory.Delete(_dir, recursive: true);
    }
}
