/*
 * Keeps per-install settings as key/value rows in device_setting, with every access going through
 * LocalDb. The constructor reads the stored device id, or creates and persists a new one, so the
 * id stays the same across restarts. It also loads any stored terminal binding. Get, Set and
 * Remove each run a single statement under LocalDb's lock. Next does its read and its write inside
 * one transaction.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>Device identity + durable settings (device_setting): stable uuid per install, bound cash
/// terminal, and persistent counters. The counter read+update is one mutex
/// + transaction so two POS sales in a row never share a number after an offline crash.</summary>
public sealed class DeviceIdentity
{
    private const string DeviceIdKey = "device_id";
    private const string TerminalKey = "cash_terminal_id";

    private readonly LocalDb _db;

    public DeviceIdentity(LocalDb db)
    {
        _db = db;
        var id = Get(DeviceIdKey);
        if (id is null)
        {
            // First run only: a GUID in "N" format (32 hex digits, no hyphens) is stored; Set
            // returns its value so it can be assigned directly.
            id = Set(DeviceIdKey, Guid.NewGuid().ToString("N"));
        }
        DeviceId = id;
        // A missing or unparseable stored value gives null, so a damaged entry reads as "no
        // terminal bound" instead of throwing.
        TerminalId = Guid.TryParse(Get(TerminalKey), out var t) ? t : null;
    }

    public string DeviceId { get; }
    public Guid? TerminalId { get; private set; }

    public void SetTerminal(Guid? terminalId)
    {
        // Null unbinds by deleting the row rather than storing an empty value, so the
        // constructor's parse later sees nothing.
        if (terminalId is { } id) Set(TerminalKey, id.ToString("D"));
        else Remove(TerminalKey);
        // The property changes only after the store call returns; if the write throws, the old
        // binding stays in memory.
        TerminalId = terminalId;
    }

    public string? Get(string key) => _db.Run(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = "SELECT value FROM device_setting WHERE key = $k;";
        c.Parameters.AddWithValue("$k", key);
        // ExecuteScalar gives null when no row matches, and the cast keeps that as null.
        return c.ExecuteScalar() as string;
    });

    public string Set(string key, string value)
    {
        _db.Run(cn =>
        {
            using var c = cn.CreateCommand();
            c.CommandText = """
                INSERT INTO device_setting (key, value) VALUES ($k, $v)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value;
                """;
            c.Parameters.AddWithValue("$k", key);
            c.Parameters.AddWithValue("$v", value);
            c.ExecuteNonQuery();
        });
        return value;
    }

    public void Remove(string key) => _db.Run(cn =>
    {
        using var c = cn.CreateCommand();
        c.CommandText = "DELETE FROM device_setting WHERE key = $k;";
        c.Parameters.AddWithValue("$k", key);
        c.ExecuteNonQuery();
    });

    /// <summary>Increments and returns the persistent counter for <paramref name="key"/>.</summary>
    public int Next(string key) => _db.InTransaction((cn, tx) =>
    {
        using var read = cn.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT value FROM device_setting WHERE key = $k;";
        read.Parameters.AddWithValue("$k", key);
        var current = read.ExecuteScalar() as string;
        // A missing or non-numeric value counts as 0, so the first call returns 1; a stored "41"
        // becomes 42.
        var next = (int.TryParse(current, out var n) ? n : 0) + 1;

        using var write = cn.CreateCommand();
        write.Transaction = tx;
        write.CommandText = """
            INSERT INTO device_setting (key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        write.Parameters.AddWithValue("$k", key);
        write.Parameters.AddWithValue("$v", next.ToString(CultureInfo.InvariantCulture));
        write.ExecuteNonQuery();
        // The number is kept only if the transaction commits; a failure rolls back and nothing is
        // consumed.
        return next;
    });
}
