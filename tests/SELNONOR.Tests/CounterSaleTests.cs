using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

public sealed class CounterSaleTests
{
    [Fact]
    public async Task A_sale_online_reaches_the_server_with_its_total_and_stock_and_the_journal_learns_its_number()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        await h.OnlineAsync();

        var result = h.Counter.RecordSale(
            [new CounterSaleLine(Seed.Doliprane, "Doliprane 500 mg (boîte de 16)", 1, 800m, 16), new CounterSaleLine(Seed.Advil, "Advil 400 mg", 3, 71m)],
            CounterPaymentMethod.Cash, 2000m);
        Assert.False(result.Offline);
        // 1 × 800 + 3 × 71 = 1013, and 2000 handed over leaves 987 to give back.
        Assert.Equal((1013m, 987m), (result.Total, result.ChangeDue));

        await h.PushAllAsync();
        var row = Assert.Single(h.Journal.Recent());
        Assert.Equal(("sent", result.TicketNumber), (row.SyncState, row.TicketNumber));
        Assert.NotNull(row.ServerSaleId);
        Assert.StartsWith("VTE-", row.ServerNumber);

        var preview = (await h.Refunds.PreviewAsync(row)).Preview!;
        Assert.Equal((1013m, row.ServerNumber), (preview.Total, preview.Number));
        var doliprane = (await h.Api.GetMedicationsAsync("Doliprane", 1, 10)).Value!.Items.Single();
        // The box line carries 16 units, so one box takes 16 off the 184 in stock.
        Assert.Equal(184 - 16, doliprane.OnHandQuantity);
    }

    [Fact]
    public async Task A_sale_recorded_offline_is_kept_then_sent_once_when_the_server_is_back()
    {
        var port = StandIn.FreePort();
        using var h = new Harness($"http://127.0.0.1:{port}");
        h.Connectivity.Start();
        await Harness.Until(() => h.Sync.State == ConnectionState.ServerDown);

        var result = h.Counter.RecordSale([new CounterSaleLine(Seed.Doliprane, "Doliprane (plaquette de 8)", 2, 400m, 8)], CounterPaymentMethod.Cash, 1000m);
        Assert.True(result.Offline);
        // On a fresh database the first ticket ends in 000001. Two blisters at 400 give 800, and
        // 1000 handed over leaves 200 change.
        Assert.Equal($"{h.Tickets.TicketPrefix}-{DateTime.Now.Year}-000001", result.TicketNumber);
        var row = Assert.Single(h.Journal.Recent());
        Assert.Equal(("pending", true, 800m, 200m), (row.SyncState, row.CreatedOffline, row.Total, row.ChangeDue));
        var op = Assert.Single(h.Outbox.Snapshot());
        Assert.Contains("\"offline\":true", op.JsonBody);

        await using var server = await StandIn.StartAsync(port);
        await h.Auth.LoginAsync("titulaire", "Titulaire#2025");
        await Harness.Until(() => h.Sync.IsOnline);
        await h.PushAllAsync();
        var serverId = h.Journal.Recent().Single().ServerSaleId;

        // The same operation sent again (an answer lost on the way): the server replays its first answer.
        var (again, created) = await h.Api.ReplaySaleAsync(op);
        Assert.Equal(ReplayStatus.Sent, again.Status);
        Assert.Equal(serverId, created!.SaleId);
        // Two blisters of 8 also remove 16 units, so stock still at 168 shows the replay did not
        // sell a second time.
        Assert.Equal(184 - 16, (await h.Api.GetMedicationsAsync("Doliprane", 1, 10)).Value!.Items.Single().OnHandQuantity);
    }

    [Fact]
    public async Task A_sale_waits_out_an_expired_session_and_a_refused_one_is_set_aside_then_queued_again()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        await h.OnlineAsync();
        h.Auth.Logout();

        h.Counter.RecordSale([new CounterSaleLine(Seed.DiAntalvic, "Di-Antalvic", 1, 500m)], CounterPaymentMethod.Cash, 500m);
        // A 401 leaves the operation at the head of the queue with that error instead of setting
        // it aside, so it waits for a new sign-in.
        await Harness.Until(() => h.Outbox.Snapshot()[0].LastError == "HTTP 401", () => h.Sync.PushPendingAsync());
        Assert.Equal(0, h.Outbox.RejectedCount);

        await h.Auth.LoginAsync("titulaire", "Titulaire#2025");
        await h.PushAllAsync();
        var rejected = Assert.Single(h.Outbox.RejectedSnapshot());
        // Once signed in, the server refuses the inactive medication with a 400, and both the
        // operation and the journal row move to rejected.
        Assert.StartsWith("HTTP 400", rejected.LastError);
        Assert.Contains("inactif", rejected.LastError);
        Assert.Equal("rejected", h.Journal.Recent().Single().SyncState);

        h.Outbox.RetryRejected(rejected.Id);
        Assert.Equal(rejected.Id, Assert.Single(h.Outbox.Snapshot()).Id);
    }
}
