using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

// Tout ce dont les écrans ont besoin.
public sealed record AppServices(
    AppConfig Config,
    PharmeoSettings Settings,
    LocalDb Db,
    DeviceIdentity Device,
    TicketNumbering Tickets,
    SessionState Session,
    AuthService Auth,
    PharmacyApi Api,
    OutboxQueue Outbox,
    SyncService Sync,
    CounterService Counter,
    SalesJournal Journal,
    ReceiptPrinter Printer,
    ToastService Toast);
