using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Last-good server payload per key, stored as JSON with the UTC instant it was written.
/// A failed write or an unreadable entry never breaks the caller: it is just a miss.
/// </summary>
public sealed class OfflineCache
{
    private readonly LocalDb _db;

    public OfflineCache(LocalDb db)
    {
        _db = db;
    }

    /// <summary>Stores a serialized copy: later mutation of the same object must never rewrite history.</summary>
    public void Save<T>(string key, T value)
    {
        try
        {
            // Serialized before touching the database, so the stored copy reflects the value at
            // call time; serialization errors are swallowed too.
            var json = Json.Write(value);
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                // Upsert keeps one row per key; saving again replaces both payload and timestamp.
                cmd.CommandText = """
                    INSERT INTO cache_entry (key, json, updated_utc) VALUES ($k, $j, $u)
                    ON CONFLICT(key) DO UPDATE SET json = excluded.json, updated_utc = excluded.updated_utc;
                    """;
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$j", json);
                // Round-trip "O" format keeps the trailing Z, which LastWriteUtc relies on.
                cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                cmd.ExecuteNonQuery();
            });
        }
        catch
        {
            // A cache write must never break the screen that reads fresh data.
        }
    }

    /// <summary>The cached payload, or <c>default</c> when missing or unreadable (a poisoned entry is just a miss).</summary>
    public T? Load<T>(string key)
    {
        try
        {
            var json = _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT json FROM cache_entry WHERE key = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                // A missing row or non-text value yields null, treated as a miss.
                return cmd.ExecuteScalar() as string;
            });
            // A stored JSON null also comes back as default.
            return json is null ? default : Json.Read<T>(json);
        }
        catch
        {
            return default;
        }
    }

    public DateTime? LastWriteUtc(string key)
    {
        try
        {
            var stamp = _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT updated_utc FROM cache_entry WHERE key = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                return cmd.ExecuteScalar() as string;
            });
            // RoundtripKind restores DateTimeKind.Utc from the "O" stamp.
            return stamp is null ? null : DateTime.Parse(stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }
        catch
        {
            return null;
        }
    }
}
