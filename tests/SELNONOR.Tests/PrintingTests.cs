/*
 * Checks the receipt and credit-note layouts of the pharmacy printer, the Code 128 encoder, and
 * the ESC/POS bytes of both printers, all built in memory without a device.
 */
using System.Text;
using SELNONOR.Desktop.Core.Printing;
using SELNONOR.Pharmacy.Wpf.Services;
using PharmacyPrinterSettings = SELNONOR.Pharmacy.Wpf.Services.PrinterSettings;

namespace SELNONOR.Tests;

public sealed class PrintingTests
{
    private static readonly CounterSaleLine[] Lines =
        [new(Seed.Doliprane, "Doliprane (boîte de 16)", 1, 800m, 16), new(Seed.Advil, "Advil", 3, 71m)];

    private static ReceiptPrinter Printer() => new(new PharmacyPrinterSettings { Name = "TM-T20", Columns = 32 })
    {
        OfficineHeader = ["Pharmacie du Plateau"],
    };

    [Fact]
    public void A_receipt_shows_the_amo_share_the_change_and_ends_with_the_ticket_barcode()
    {
        // Of the 1013 total the AMO covers 640, so the patient owes 373. The 500 handed over gives
        // 127 change, and the true flag marks the sale as recorded offline.
        var receipt = new ReceiptData("PAB12-2026-000042", new DateTime(2026, 12, 10, 9, 5, 0), "Ibrahima Fall",
            Lines, 1013m, "Espèces", 500m, 127m, true, 640m, "Awa Diop", "IPM-2019-004512");
        var lines = Printer().Compose(receipt, 32);
        var text = lines.Select(l => l.Text).ToList();

        Assert.Equal("Pharmacie du Plateau", text[0]);
        Assert.Contains(text, t => t.StartsWith("Part AMO") && t.EndsWith(" 640"));
        Assert.Contains(text, t => t.StartsWith("PART PATIENT") && t.EndsWith("373 F CFA"));
        Assert.Contains(text, t => t.StartsWith("Monnaie rendue") && t.EndsWith("127"));
        Assert.Contains("Vente enregistrée hors ligne.", text);
        Assert.Equal("PAB12-2026-000042", lines[^1].Barcode);

        var bytes = Printer().Build(receipt);
        // ESC @ resets the printer and ESC t 19 selects the code page before any text.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19 }, bytes[..5]);
        // GS V 66 0, the feed-and-cut command, closes the ticket.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, bytes[^4..]);
        // GS k 73 prints Code 128 with a length byte of 19: the 2 bytes of "{B", which select set
        // B, plus the 17 characters of the ticket number.
        var barcode = new byte[] { 0x1D, 0x6B, 0x49, 19 }.Concat(Encoding.ASCII.GetBytes("{BPAB12-2026-000042")).ToArray();
        Assert.True(bytes.AsSpan().IndexOf(barcode) > 0);
    }

    [Fact]
    public void A_credit_note_splits_the_credit_from_what_is_handed_back()
    {
        // Of the 1013 returned, 300 lowers what the patient owed and the remaining 713 is handed
        // back.
        var note = new CreditNoteData("RET-2026-00001", DateTime.Now, "Dr Aminata Sow", "PAB12-2026-000042", "VTE-2026-00007",
            DateTime.Now, Lines, 1013m, 300m, "Espèces", "Erreur de délivrance", CompletesSale: true);
        var text = Printer().ComposeCreditNote(note, 48).Select(l => l.Text).ToList();

        Assert.Contains("N° RET-2026-00001", text);
        Assert.Contains("Retour complet de la vente.", text);
        Assert.Contains(text, t => t.StartsWith("Dette du patient diminuée") && t.EndsWith("300 F CFA"));
        Assert.Contains(text, t => t.StartsWith("Rendu (Espèces)") && t.EndsWith("713 F CFA"));
    }

    [Fact]
    public void Code128_encodes_set_b_with_its_check_symbol_and_the_search_matches_typed_or_scanned_numbers()
    {
        // Start B, "A" (33), "B" (34), check (104 + 33 + 2 × 34) mod 103 = 102, stop.
        var expected = "211214" + "111323" + "131123" + "411131" + "2331112";
        Assert.Equal(expected.Select(c => c - '0'), Code128.Widths("AB"));
        // Each symbol is 11 modules wide and the stop 13, so four symbols plus the stop make 57.
        Assert.Equal(expected.Sum(c => c - '0'), Code128.TotalModules("AB"));
        Assert.Equal("{BAB", Encoding.ASCII.GetString(Code128.EscPosData("AB")));
        Assert.Equal("PAB12-2026-000042", Code128.Normalize(" pab12-2026-000042 "));
        // Normalizing trims and upper-cases. Text that is not a ticket number gives an empty
        // string.
        Assert.Equal("", Code128.Normalize("Ticket n° 42"));

        Assert.True(Code128.Matches("PAB12-2026-000042", "000042"));
        Assert.True(Code128.Matches("PAB12-2026-000042", "pab12 2026000042"));
        Assert.False(Code128.Matches("PAB12-2026-000042", "000043"));
        // The search ignores case, spaces and dashes and matches a tail such as 000042. A query
        // made only of separators matches nothing.
        Assert.False(Code128.Matches("PAB12-2026-000042", " - "));
    }

    [Fact]
    public void The_core_printer_builds_an_escpos_ticket_with_its_qr_code()
    {
        var printer = new PosPrinter(new SELNONOR.Desktop.Core.Printing.PrinterSettings { Name = "TM-T20" });
        var bytes = printer.BuildEscPos([new PrintLine("Pharmacie", Bold: true, Center: true), new PrintLine("Total 1 013")],
            cut: true, drawer: true, qr: "VTE-2026-00007");

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19 }, bytes[..5]);
        // GS ( k stores QR data whose length of 17 is 3 header bytes plus the 14 characters. The
        // next command prints the stored symbol.
        var store = new byte[] { 0x1D, 0x28, 0x6B, 17, 0, 0x31, 0x50, 0x30 }.Concat(Encoding.ASCII.GetBytes("VTE-2026-00007")).ToArray();
        Assert.True(bytes.AsSpan().IndexOf(store) > 0);
        Assert.True(bytes.AsSpan().IndexOf(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 }) > 0);
        // The ticket ends with the cut and then ESC p, the drawer pulse asked for by drawer: true.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00, 0x1B, 0x70, 0x00, 0x19, 0xFA }, bytes[^9..]);

        // The ESC t table typed in the encoding field falls back to 858 instead of failing the build.
        var mistyped = new PosPrinter(new SELNONOR.Desktop.Core.Printing.PrinterSettings { Name = "TM-T20", Encoding = 19 });
        // In code page 858 the euro sign is 0xD5.
        Assert.Equal(0xD5, mistyped.BuildEscPos([new PrintLine("€")], cut: false, drawer: false)[14]);
    }
}
