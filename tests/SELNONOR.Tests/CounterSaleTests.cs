using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

public sealed class CounterSaleTests
{
    [Fact]
    public void A_sale_recorded_offline_is_kept_with_its_ticket_and_its_outbox_operation()
    {
        using var h = new Harness();
        var med = Guid.NewGuid();
        var result = h.Counter.RecordSale(
            [new CounterSaleLine(med, "Doliprane 1000", 2, 1500m), new CounterSaleLine(med, "Doliprane 1000 (unité)", 3, 200m)],
            CounterPaymentMethod.Cash, 5000m);

        Assert.True(result.Offline);
        Assert.Equal((3600m, 1400m), (result.Total, result.ChangeDue));
        Assert.Equal($"{h.Tickets.TicketPrefix}-{DateTime.Now.Year}-000001", result.TicketNumber);

        var row = Assert.Single(h.Journal.Recent());
        Assert.Equal((result.TicketNumber, 3600m, "pending", true), (row.TicketNumber, row.Total, row.SyncState, row.CreatedOffline));
        Assert.Equal(2, row.Lines.Count);
        var op = Assert.Single(h.Outbox.Snapshot());
        Assert.Equal(PharmacyApi.SalesPath, op.Path);
        Assert.Contains("\"offline\":true", op.JsonBody);
    }
}
