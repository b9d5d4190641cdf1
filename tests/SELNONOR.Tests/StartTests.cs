/*
 * Checks the one-time import of outbox.json and outbox-rejected.json from the data directory into
 * the harness's outbox, after which the pending file is renamed with an .importe suffix.
 */
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Tests;

public sealed class StartTests
{
    [Fact]
    public void The_former_outbox_files_are_imported_once_and_renamed()
    {
        using var h = new Harness();
        var pending = new[] { new OutboxOperation { Label = "Vente A", Detail = "1 000 F", Amount = 1000m, Path = "api/pharmacy/sales", JsonBody = "{}" }, new OutboxOperation { Label = "Vente B" } };
        var rejected = new[] { new OutboxOperation { Label = "Vente C", LastError = "HTTP 400 : stock insuffisant" } };
        var outboxFile = Path.Combine(h.Db.DataDirectory, "outbox.json");
        File.WriteAllText(outboxFile, Json.Write(pending));
        File.WriteAllText(Path.Combine(h.Db.DataDirectory, "outbox-rejected.json"), Json.Write(rejected));

        LegacyOutboxImport.Run(h.Db);
        // Pending operations arrive in file order with their label, detail and amount; the
        // rejected one keeps its last error.
        Assert.Equal(["Vente A", "Vente B"], h.Outbox.Snapshot().Select(o => o.Label));
        Assert.Equal(("1 000 F", 1000m), (h.Outbox.Snapshot()[0].Detail, h.Outbox.Snapshot()[0].Amount));
        Assert.Equal("HTTP 400 : stock insuffisant", Assert.Single(h.Outbox.RejectedSnapshot()).LastError);
        Assert.False(File.Exists(outboxFile));
        Assert.True(File.Exists(outboxFile + ".importe"));

        // The same file found again adds nothing, and keeps the first copy.
        File.WriteAllText(outboxFile, Json.Write(pending));
        // A second run on the same content still leaves two operations, and its renamed file sits
        // beside the first .importe copy.
        LegacyOutboxImport.Run(h.Db);
        Assert.Equal(2, h.Outbox.Count);
        Assert.Equal(2, Directory.GetFiles(h.Db.DataDirectory, "outbox.json.importe*").Length);
    }
}
