/*
 * Checks four sets of rules: how a counter cart line prices and covers its sale unit, how an
 * interaction row is cleared by severity, how a refund line clamps its quantity, and how ticket
 * numbers count per prefix and year. The cart and ticket tests also build a Harness, whose
 * database holds the offline catalogue and the ticket counter.
 */
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;
using SELNONOR.Pharmacy.Wpf.ViewModels;

namespace SELNONOR.Tests;

/// <summary>The counter's and the refund screen's rules, and the ticket series.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Unit price 50, 16 units a box and 8 a blister, AMO base 40 a unit: every amount below is a
    /// multiple of these.
    /// </summary>
    private static MedicationItem Doliprane() => new()
    {
        Id = Seed.Doliprane, CommercialName = "Doliprane", Dosage = "500 mg", SellPrice = 50m, UnitsPerPack = 16, UnitsPerBlister = 8,
        CoveredByAmo = true, AmoCode = "AMO-N02BE01", AmoReimbursementBase = 40m, IsActive = true,
    };

    [Fact]
    public void A_cart_line_prices_and_covers_the_unit_it_sells()
    {
        // A new line sells by the box: 16 × 50 = 800 a box, 1 600 for two, and an AMO share of 16
        // × 40 × 2 = 1 280.
        var line = new CounterCartLine(Doliprane()) { Quantity = 2 };
        Assert.Equal((800m, 1600m, 16, 1280m), (line.UnitPrice, line.LineTotal, line.UnitsPerQuantity, line.AmoShare));
        Assert.Equal("Doliprane 500 mg (boîte de 16)", line.Name);

        // NextUnit steps from box to blister, 8 × 50 = 400 and AMO 8 × 40 × 2 = 640; by the unit
        // it is 50 and 40 × 2 = 80.
        line.Unit = line.NextUnit;
        Assert.Equal((SaleUnit.Blister, 400m, 640m), (line.Unit, line.UnitPrice, line.AmoShare));
        line.Unit = SaleUnit.Unit;
        Assert.Equal((50m, 80m), (line.UnitPrice, line.AmoShare));

        // The AMO base never pays more than the line; a product without blister sells by the unit instead.
        var dear = Doliprane();
        dear.AmoReimbursementBase = 60m;
        dear.UnitsPerBlister = null;
        // A base of 60 above the price of 50 caps the share at 50, and asking for a blister with
        // no blister size leaves the line on Unit.
        var capped = new CounterCartLine(dear) { Unit = SaleUnit.Blister };
        Assert.Equal((SaleUnit.Unit, 50m), (capped.Unit, capped.AmoShare));

        // The VAT is added to the price: 60.17 × 1.18 = 71.0006 shows as 71, and a product not
        // covered by AMO has no share.
        var taxed = new MedicationItem { SellPrice = 60.17m, VatRate = 0.18m };
        Assert.Equal(71m, new CounterCartLine(taxed).UnitPrice);
        Assert.Equal(0m, new CounterCartLine(taxed).AmoShare);

        // A scanned EAN shared by a withdrawn reference and the one still sold adds the latter; a newer
        // catalogue that reprices the cart while typing a search refreshes the total on screen.
        using var h = new Harness();
        var withdrawn = Doliprane();
        (withdrawn.Id, withdrawn.IsActive, withdrawn.EanCode, withdrawn.OnHandQuantity) = (Guid.NewGuid(), false, "3400900000011", 5);
        var sold = Doliprane();
        (sold.EanCode, sold.OnHandQuantity) = ("3400900000011", 5);
        var cache = new OfflineCache(h.Db);
        cache.Save(PharmacyApi.CatalogKey, new[] { withdrawn, sold });
        var counter = new CounterViewModel(h.Api, h.Counter, h.Sync, h.Toast, new ReceiptPrinter(new PrinterSettings()), h.Session);
        counter.Search = "3400900000011";
        counter.AddFirstCommand.Execute(null);
        Assert.Equal(Seed.Doliprane, Assert.Single(counter.Cart).Medication.Id);
        var changed = new List<string?>();
        counter.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The repriced catalogue is saved first; the Total notification is checked only after the
        // search text changes.
        sold.SellPrice = 60m;
        cache.Save(PharmacyApi.CatalogKey, new[] { withdrawn, sold });
        counter.Search = "Dol";
        Assert.Contains(nameof(CounterViewModel.Total), changed);
    }

    [Fact]
    public void An_interaction_is_resolved_by_a_reason_an_acknowledgement_or_nothing_as_its_severity_asks()
    {
        var changes = 0;
        // Every row shares one change counter and the same ATC pair, so only the severity differs.
        InteractionRow Row(DrugInteractionSeverity s) => new(new DetectedInteraction { AtcA = "B01AA03", AtcB = "N02BA01", Severity = s }, () => changes++);

        var block = Row(DrugInteractionSeverity.Contraindication);
        // A contraindication is not cleared by acknowledging it; it needs one of the listed
        // reasons, which the trace note carries after a non-breaking space and colon.
        block.Acknowledge();
        Assert.False(block.IsResolved);
        block.Reason = InteractionRow.ContraindicationReasons[0];
        Assert.True(block.IsResolved);
        Assert.Equal("Contre-indication B01AA03 x N02BA01\u00A0: " + InteractionRow.ContraindicationReasons[0], block.TraceNote);

        var alert = Row(DrugInteractionSeverity.Disadvised);
        Assert.True(alert.NeedsAck);
        alert.Acknowledge();
        Assert.True(alert.IsResolved);
        // The three actions above gave only two change notifications.
        Assert.Equal(2, changes);

        Assert.True(Row(DrugInteractionSeverity.PrecautionForUse).IsResolved);

        var again = Row(DrugInteractionSeverity.Contraindication);
        // A second contraindication row takes over the first row's reason and is resolved without
        // another choice.
        again.CopyDecisionFrom(block);
        Assert.True(again.IsResolved);
    }

    [Fact]
    public void A_return_line_keeps_its_quantity_within_what_can_be_returned()
    {
        var changes = 0;
        var line = new ReturnLineViewModel(new ReturnPreviewLine { Name = "Doliprane", SoldQuantity = 16, ReturnedQuantity = 10, ReturnableQuantity = 6, UnitRefund = 50m }, 16, () => changes++);
        // Asking 9 with 6 still returnable (16 sold, 10 returned) gives 6, refunded 6 × 50 = 300,
        // and the increase button is off at that limit.
        line.Quantity = 9;
        Assert.Equal((6, 300m), (line.Quantity, line.Amount));
        Assert.False(line.IncreaseCommand.CanExecute(null));
        // Below zero stops at 0; the two changes of value gave two notifications.
        line.Quantity = -1;
        Assert.Equal(0, line.Quantity);
        Assert.Equal(2, changes);

        // A line flagged not returnable stays at 0 whatever is asked, and is shown dimmed.
        var blocked = new ReturnLineViewModel(new ReturnPreviewLine { SoldQuantity = 1, ReturnableQuantity = 1, NotReturnable = true }, 1, () => { });
        blocked.Quantity = 1;
        Assert.Equal(0, blocked.Quantity);
        Assert.True(blocked.IsDimmed);
    }

    [Fact]
    public void Ticket_numbers_run_per_prefix_and_year_and_the_prefix_stays_with_the_post()
    {
        using var h = new Harness();
        // Each number is drawn inside a database transaction from the "ticket" series.
        string Next(int year) => h.Db.InTransaction((cn, tx) => h.Tickets.NextNumber(cn, tx, "ticket", year));

        var prefix = h.Tickets.TicketPrefix;
        Assert.Matches("^P[0-9A-F]{4}$", prefix);
        // Prefix, year, then a six-digit count that restarts at 1 for a new year.
        Assert.Equal($"{prefix}-2026-000001", Next(2026));
        Assert.Equal($"{prefix}-2026-000002", Next(2026));
        Assert.Equal($"{prefix}-2027-000001", Next(2027));

        // The prefix is trimmed and upper-cased and starts its own count, and a new
        // TicketNumbering over the same device reads it back.
        h.Tickets.SetTicketPrefix(" p2 ");
        Assert.Equal("P2-2026-000001", Next(2026));
        Assert.Equal("P2", new TicketNumbering(h.Device).TicketPrefix);
    }
}
