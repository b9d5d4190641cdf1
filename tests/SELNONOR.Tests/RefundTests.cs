using SELNONOR.Desktop.Core.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

public sealed class RefundTests
{
    private const string Seller = "Dr Aminata Sow";

    /// <summary>
    /// Sells one box of 16 at 800 and 2 at 71, a total of 942, pushes it and returns its journal
    /// row.
    /// </summary>
    private static async Task<LocalSaleRow> SentSaleAsync(Harness h)
    {
        await h.OnlineAsync();
        h.Counter.RecordSale(
            [new CounterSaleLine(Seed.Doliprane, "Doliprane (boîte de 16)", 1, 800m, 16), new CounterSaleLine(Seed.Advil, "Advil", 2, 71m)],
            CounterPaymentMethod.Cash, 1000m);
        await h.PushAllAsync();
        return h.Journal.Recent().Single();
    }

    [Fact]
    public async Task A_sale_is_returned_in_two_steps_the_last_one_completing_it()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        var row = await SentSaleAsync(h);
        Assert.Null(h.Refunds.LocalBlockReason(row, canRefund: true));

        var preview = (await h.Refunds.PreviewAsync(row)).Preview!;
        Assert.True(preview.CanReturn);
        var doliprane = preview.Lines.Single(l => l.MedicationId == Seed.Doliprane);
        // The box counts as 16 units, refunded at 800 / 16 = 50 each.
        Assert.Equal((16, 16, 50m), (doliprane.SoldQuantity, doliprane.ReturnableQuantity, doliprane.UnitRefund));

        var first = await h.Refunds.ReturnAsync(row, [new ReturnChoice(Seed.Doliprane, "Doliprane", 4, 50m)],
            "Erreur de délivrance", CounterPaymentMethod.Cash, Seller, 200m);
        Assert.True(first.Done, first.Message);
        // 4 units × 50 = 200, short of the 942 total, so the sale is not complete.
        Assert.Equal((200m, false), (first.Return!.Amount, first.Return.CompletesSale));
        row = h.Journal.Recent().Single();
        Assert.Equal((1, 200m, false), (row.ReturnCount, row.ReturnedValue, row.IsRefunded));

        var rest = (await h.Refunds.PreviewAsync(row)).Preview!.Lines
            .Select(l => new ReturnChoice(l.MedicationId, l.Name, l.ReturnableQuantity, l.UnitRefund)).ToList();
        // What remains returnable is 16 − 4 = 12 units plus the 2 of the second line, worth 12 ×
        // 50 + 2 × 71 = 742.
        Assert.Equal(12 + 2, rest.Sum(l => l.Quantity));
        var last = await h.Refunds.ReturnAsync(row, rest, "Traitement arrêté", CounterPaymentMethod.Cash, Seller, 742m);
        Assert.True(last.Done, last.Message);
        Assert.Equal((742m, true), (last.Return!.Amount, last.Return.CompletesSale));

        row = h.Journal.Recent().Single();
        Assert.True(row.IsRefunded);
        // 200 + 742 = 942. Once everything is returned, the sale is marked refunded and carries
        // the last return's number as its credit note.
        Assert.Equal(row.Total, row.ReturnedValue);
        Assert.Equal(last.Return.Number, row.CreditNoteNumber);
        Assert.Equal(2, h.Refunds.LocalReturns(row).Count);
        // A fully refunded sale now gets a local reason blocking any further refund.
        Assert.NotNull(h.Refunds.LocalBlockReason(row, canRefund: true));
    }

    [Fact]
    public async Task A_request_left_without_answer_is_kept_and_resent_with_its_stored_key()
    {
        await using var server = await StandIn.StartAsync();
        using var h = new Harness(server.Url);
        var row = await SentSaleAsync(h);

        // A stale token: the server answers 401 and the request waits on the post.
        h.Session.Set(new LoginResponse("stale", null, null, Seller, "PLATEAU01", ["pharmacy.sales.refund"]), "titulaire");
        ReturnChoice[] all = [new(Seed.Doliprane, "Doliprane", 16, 50m), new(Seed.Advil, "Advil", 2, 71m)];
        var waiting = await h.Refunds.ReturnAsync(row, all, "Erreur de délivrance", CounterPaymentMethod.Cash, Seller, 942m);
        Assert.False(waiting.Done);
        Assert.True(waiting.Pending);
        var pending = h.Refunds.GetPending(row)!;
        // While a request is pending, a new return for the same sale is answered as pending, not
        // done.
        var refused = await h.Refunds.ReturnAsync(row, all, "Autre", CounterPaymentMethod.Cash, Seller, 942m);
        Assert.True(refused.Pending && !refused.Done);

        // The server did take that request after all; resending it must not return twice.
        await h.Auth.LoginAsync("titulaire", "Titulaire#2025");
        // Sending the stored body and key directly plays the part of the server having taken the
        // first request.
        var (taken, first) = await h.Api.ReturnSaleAsync(row.ServerSaleId!.Value, pending.BodyJson, pending.IdempotencyKey);
        Assert.Equal(SELNONOR.Desktop.Core.Services.ReplayStatus.Sent, taken.Status);
        h.Refunds.MarkRefundedElsewhere(row);   // the screen sees the sale refunded on the server
        var resent = await h.Refunds.ResendPendingAsync(row, Seller);
        Assert.True(resent.Done, resent.Message);
        // The resend reuses the stored key, so the server replays the credit note it already made,
        // and only one return exists afterwards.
        Assert.Equal(first!.Number, resent.Return!.Number);
        Assert.Equal(first.Number, h.Journal.Recent().Single().CreditNoteNumber);
        Assert.Null(h.Refunds.GetPending(row));
        Assert.Single((await h.Refunds.PreviewAsync(row)).Preview!.Returns);
    }
}
