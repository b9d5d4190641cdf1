using System.Globalization;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Ticket numbering, written in the same transaction as the sale.
/// <para>
/// Shaped like "{prefix}-{year}-000042". The series key carries the terminal's
/// prefix, and so does the number itself, so two terminals never issue the same
/// ticket number.
/// </para>
/// </summary>
public sealed class TicketNumbering
{
    private const string PrefixKey = "ticket_prefix";

    private readonly DeviceIdentity _device;

    public TicketNumbering(DeviceIdentity device)
    {
        _device = device;
        var existing = device.Get(PrefixKey);
        TicketPrefix = string.IsNullOrEmpty(existing)
            // "P" and the first four characters of the device id, upper-cased.
            ? device.Set(PrefixKey, "P" + device.DeviceId[..4].ToUpperInvariant())
            : existing;
    }

    /// <summary>The terminal's prefix on every ticket number.</summary>
    public string TicketPrefix { get; private set; }

    /// <summary>Moves the terminal to another prefix. Existing tickets keep theirs.</summary>
    public void SetTicketPrefix(string prefix)
    {
        // A blank prefix is ignored and the current one stays.
        if (string.IsNullOrWhiteSpace(prefix)) return;
        TicketPrefix = _device.Set(PrefixKey, prefix.Trim().ToUpperInvariant());
    }

    public string NextNumber(SqliteConnection cn, SqliteTransaction tx, string series, int year)
    {
        // Prefix and year are both in the key, so changing the prefix or starting a new year
        // begins a fresh count at 1.
        var key = $"{series}:{TicketPrefix}:{year.ToString(CultureInfo.InvariantCulture)}";
        using (var c = cn.CreateCommand())
        {
            // Runs in the caller's transaction, so a rolled-back sale also undoes the increment.
            c.Transaction = tx;
            // Creates the row at 1 only the first time this key is seen, so the first ticket of a
            // new key is 000001.
            c.CommandText = "INSERT OR IGNORE INTO number_series (series, next_value) VALUES ($s, 1);";
            c.Parameters.AddWithValue("$s", key);
            c.ExecuteNonQuery();
        }
        long value;
        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "SELECT next_value FROM number_series WHERE series = $s;";
            c.Parameters.AddWithValue("$s", key);
            // The number handed out is the value before the increment below.
            value = Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        using (var c = cn.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "UPDATE number_series SET next_value = next_value + 1 WHERE series = $s;";
            c.Parameters.AddWithValue("$s", key);
            c.ExecuteNonQuery();
        }
        // D6 pads to six digits, so 42 becomes "000042"; values above 999999 print wider.
        return $"{TicketPrefix}-{year.ToString(CultureInfo.InvariantCulture)}-" +
               $"{value.ToString("D6", CultureInfo.InvariantCulture)}";
    }
}
