using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Recent local sales, read straight from the local table. Available offline
/// and with zero HTTP, so the journal opens instantly everywhere.
/// </summary>
public sealed class SalesJournal
{
    /// <summary>
    /// Web defaults read property names case-insensitively, so the camelCase JSON in the lines_json
    /// columns maps onto these records.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private readonly LocalDb _db;

    public SalesJournal(LocalDb db)
    {
        _db = db;
    }

    public IReadOnlyList<LocalSaleRow> Recent(int days = 7)
    {
        // The cutoff is sent to SQL as round-trip "O" text and compared as text, in the same
        // format the rows are parsed back from. With days = 7 it is the UTC instant seven days
        // before now.
        var since = DateTime.UtcNow.AddDays(-days).ToString("O", CultureInfo.InvariantCulture);
        return _db.Run<IReadOnlyList<LocalSaleRow>>(cn =>
        {
            // Units returned, grouped by sale, stored as JSON on local_return.
            var returnLines = new Dictionary<string, List<ReturnedUnits>>();
            using (var command = cn.CreateCommand())
            {
                command.CommandText = "SELECT sale_id, lines_json FROM local_return;";
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    List<ReturnedUnits>? decoded;
                    try
                    {
                        // One malformed return row is skipped rather than failing the whole
                        // journal. A JSON "null" also decodes to null and is skipped.
                        decoded = JsonSerializer.Deserialize<List<ReturnedUnits>>(reader.GetString(1), Web);
                    }
                    catch (JsonException)
                    {
                        decoded = null;
                    }
                    if (decoded is null) continue;

                    // A sale with several returns gets all their units concatenated under its id.
                    var saleId = reader.GetString(0);
                    if (!returnLines.TryGetValue(saleId, out var bucket))
                    {
                        bucket = new List<ReturnedUnits>();
                        returnLines[saleId] = bucket;
                    }
                    bucket.AddRange(decoded);
                }
            }

            using var c = cn.CreateCommand();
            // Newest first and capped at 500 rows, so in a busy week the oldest sales drop off.
            // The last column counts return rows, not returned units.
            c.CommandText = """
                SELECT s.id, s.ticket_number, s.created_utc, s.total, s.received, s.change_due,
                       s.payment_method, s.lines_json, s.created_offline, o.status, o.last_error,
                       s.amo_covered, s.amo_patient, s.amo_insured,
                       s.server_sale_id, s.server_number, s.refunded_utc, s.refund_reason,
                       s.refund_method, s.refund_by, s.credit_note_number,
                       (SELECT COUNT(*) FROM local_return r WHERE r.sale_id = s.id)
                FROM local_sale s
                LEFT JOIN outbox o ON o.id = s.outbox_id
                WHERE s.created_utc >= $since
                ORDER BY s.created_utc DESC
                LIMIT 500;
                """;
            c.Parameters.AddWithValue("$since", since);
            using var r = c.ExecuteReader();
            var list = new List<LocalSaleRow>();
            while (r.Read())
            {
                List<CounterSaleLine> lines;
                // A null or unreadable lines_json still lists the sale, with no lines. Its
                // returned value then counts nothing unless it is fully refunded.
                try { lines = JsonSerializer.Deserialize<List<CounterSaleLine>>(r.GetString(7), Web) ?? new(); }
                catch { lines = new(); }
                var row = new LocalSaleRow
                {
                    Id = r.GetString(0),
                    TicketNumber = r.GetString(1),
                    CreatedLocal = DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    Total = decimal.Parse(r.GetString(3), CultureInfo.InvariantCulture),
                    Received = decimal.Parse(r.GetString(4), CultureInfo.InvariantCulture),
                    ChangeDue = decimal.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                    PaymentMethod = r.GetString(6),
                    Lines = lines,
                    CreatedOffline = r.GetInt64(8) == 1,
                    SyncState = r.IsDBNull(9) ? "sent" : r.GetString(9),
                    SyncError = r.IsDBNull(10) ? null : r.GetString(10),
                    AmoCovered = r.IsDBNull(11) ? 0m : decimal.Parse(r.GetString(11), CultureInfo.InvariantCulture),
                    AmoPatient = r.IsDBNull(12) ? null : r.GetString(12),
                    AmoInsuredNumber = r.IsDBNull(13) ? null : r.GetString(13),
                    ServerSaleId = r.IsDBNull(14) || !Guid.TryParse(r.GetString(14), out var serverSaleId) ? null : serverSaleId,
                    ServerNumber = r.IsDBNull(15) ? null : r.GetString(15),
                    RefundedLocal = r.IsDBNull(16) ? null : DateTime.Parse(r.GetString(16), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime(),
                    RefundReason = r.IsDBNull(17) ? null : r.GetString(17),
                    RefundMethod = r.IsDBNull(18) ? null : r.GetString(18),
                    RefundBy = r.IsDBNull(19) ? null : r.GetString(19),
                    CreditNoteNumber = r.IsDBNull(20) ? null : r.GetString(20),
                    ReturnCount = (int)r.GetInt64(21),
                };
                // Runs after the row is built, because it reads the row's Lines, Total and refund
                // state.
                row.ReturnedValue = ReturnedValueOf(row, returnLines);
                list.Add(row);
            }
            return list;
        });
    }

    /// <summary>The money value a sale has given back, capped at the sale's total.
    /// Prices are re-read from the ticket line because the return does not carry them.</summary>
    private static decimal ReturnedValueOf(LocalSaleRow row, Dictionary<string, List<ReturnedUnits>> returnLines)
    {
        if (row.IsRefunded) return row.Total;   // a full refund takes the whole ticket back
        if (!returnLines.TryGetValue(row.Id, out var units)) return 0m;

        var value = 0m;
        foreach (var unit in units)
        {
            // If a medication sits on two lines, the first line's price is used.
            var line = row.Lines.FirstOrDefault(l => l.MedicationId == unit.MedicationId);
            if (line is null) continue;                       // not on the ticket
            // A zero or negative pack size would divide by zero, so it counts as 1. Example: a
            // pack at 3000 holding 10 units gives 300 per unit, and 4 returned units are worth
            // 1200.
            var unitsPerQuantity = Math.Max(1, line.UnitsPerQuantity);
            value += unit.Quantity * (line.UnitPriceTtc / unitsPerQuantity);
        }
        // Rounded to a whole amount, halves away from zero (1234.5 becomes 1235), and never more
        // than the ticket's total.
        return Math.Min(row.Total, decimal.Round(value, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// The server's id and ticket number for an operation that just replayed, so the
    /// journal can open the sale on the server and reason about it later. Keyed on the
    /// operation id : a sale creates its outbox row in the same transaction as its
    /// local_sale row, so the two always match.
    /// </summary>
    public void AttachServerSale(string outboxId, Guid serverSaleId, string? serverNumber)
    {
        _db.Run(cn =>
        {
            using var command = cn.CreateCommand();
            // The IS NULL guard keeps the first link if the same operation is attached twice.
            command.CommandText = """
                UPDATE local_sale SET server_sale_id = $sid, server_number = $num
                WHERE outbox_id = $o AND server_sale_id IS NULL;
                """;
            // "D" is the hyphenated form that Guid.TryParse reads back in Recent.
            command.Parameters.AddWithValue("$sid", serverSaleId.ToString("D"));
            // A missing number is stored as SQL NULL and read back as null.
            command.Parameters.AddWithValue("$num", (object?)serverNumber ?? DBNull.Value);
            command.Parameters.AddWithValue("$o", outboxId);
            command.ExecuteNonQuery();
        });
    }

    /// <summary>Units coming back, mirroring the <c>lines_json</c> JSON column on
    /// <c>local_return</c>. Mirrors only what the money computation reads.</summary>
    private sealed record ReturnedUnits(Guid MedicationId, int Quantity);
}
