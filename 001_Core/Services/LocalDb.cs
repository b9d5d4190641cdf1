/*
 * Opens one SQLite file in a directory, by default under the user's local application data folder.
 * An existing file that fails a quick check is first moved aside together with its WAL and
 * shared-memory files. The schema is then brought up to version 1 plus the number of product
 * steps. After construction, all reads and writes go through Run or InTransaction. Both take the
 * same lock around the single shared connection, so callbacks never overlap. Exec and Scalar are
 * static helpers used by the migration and available to callers.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// SQLite store of the native POS: server data cache, offline outbox, device settings and the offline-login
/// directory. ONE connection, WAL, synchronous=FULL, foreign_keys=ON, busy_timeout=5000, all access under a
/// single mutex. Schema migrations are reproducible by replaying
/// every step from user_version 0; an unrecoverable file is moved aside instead of bricking startup.
/// </summary>
public sealed class LocalDb : IDisposable
{
    /// <summary>
    /// Guards _cn and is taken by every public accessor and by Dispose; Monitor is reentrant, so a
    /// callback may call Run again on the same thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly SqliteConnection _cn;
    /// <summary>
    /// Step k (0-based) moves the schema from version k+1 to k+2, so steps may only be appended,
    /// never reordered.
    /// </summary>
    private readonly IReadOnlyList<SchemaStep> _productSteps;

    public LocalDb(IReadOnlyList<SchemaStep> productSteps)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductInfo.AppFolder), productSteps)
    {
    }

    public LocalDb(string directory, IReadOnlyList<SchemaStep> productSteps)
    {
        _productSteps = productSteps;
        Directory.CreateDirectory(directory);
        DataDirectory = directory;
        FilePath = Path.Combine(directory, ProductInfo.DatabaseFile);

        // Only an existing file is probed; a missing one is created fresh by Open.
        if (File.Exists(FilePath) && !IsHealthy(FilePath))
        {
            var quarantined = Path.Combine(
                directory,
                $"{Path.GetFileNameWithoutExtension(FilePath)}.endommagee-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            File.Move(FilePath, quarantined);
            // The sidecar files move with the main file so the new database does not start beside
            // the old journal.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(FilePath + suffix))
                {
                    File.Move(FilePath + suffix, quarantined + suffix);
                }
            }
            RecoveredFromCorruption = quarantined;
        }

        _cn = Open(FilePath);
        // If migration throws, the connection is closed before the exception propagates, so the
        // file is not left open by a half-built instance.
        try
        {
            Migrate();
        }
        catch
        {
            _cn.Dispose();
            throw;
        }
    }

    public string DataDirectory { get; }
    public string FilePath { get; }

    /// <summary>Set when an unrecoverable file was quarantined at startup.</summary>
    public string? RecoveredFromCorruption { get; }

    public T Run<T>(Func<SqliteConnection, T> work)
    {
        lock (_lock)
        {
            return work(_cn);
        }
    }

    public void Run(Action<SqliteConnection> work)
    {
        lock (_lock)
        {
            work(_cn);
        }
    }

    public T InTransaction<T>(Func<SqliteConnection, SqliteTransaction, T> work)
    {
        lock (_lock)
        {
            // Microsoft.Data.Sqlite requires each command run while this transaction is open to
            // have its Transaction set to tx, as DeviceIdentity.Next does.
            using var tx = _cn.BeginTransaction();
            try
            {
                var result = work(_cn, tx);
                tx.Commit();
                return result;
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }
    }

    public void InTransaction(Action<SqliteConnection, SqliteTransaction> work)
        => InTransaction<object?>((cn, tx) => { work(cn, tx); return null; });

    public void Dispose()
    {
        lock (_lock)
        {
            // Taking the lock makes disposal wait for any callback still running.
            _cn.Dispose();
        }
    }

    private static SqliteConnection Open(string file)
    {
        // Pooling is off so disposing the connection really closes the file.
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
        }.ToString());
        conn.Open();
        Exec(conn, "PRAGMA journal_mode=WAL;");
        Exec(conn, "PRAGMA synchronous=FULL;");
        Exec(conn, "PRAGMA foreign_keys=ON;");
        Exec(conn, "PRAGMA busy_timeout=5000;");
        return conn;
    }

    private static bool IsHealthy(string file)
    {
        try
        {
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            // quick_check returns the single text "ok" when it finds nothing wrong; any other
            // result means damaged.
            return string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void Migrate()
    {
        // Example: with 3 product steps the target is 4; a fresh file creates the core tables and
        // runs steps 0 to 2, and a file at version 2 runs steps 1 and 2 only.
        var target = 1 + _productSteps.Count;
        var current = Convert.ToInt32(Scalar(_cn, "PRAGMA user_version;"));
        // A file at or above the target, including one written by newer code, is left unchanged.
        if (current >= target)
        {
            return;
        }

        // The tables, the steps and the version bump share one transaction, so a failure leaves
        // user_version unchanged and the next start replays from the same point.
        using var tx = _cn.BeginTransaction();
        if (current < 1)
        {
            CreateCoreTables(_cn, tx);
        }
        // Core tables count as version 1, so step replay begins at 1 even for a fresh file.
        for (var v = Math.Max(current, 1); v < target; v++)
        {
            _productSteps[v - 1](_cn, tx);
        }
        Exec(_cn, $"PRAGMA user_version={target};", tx);
        tx.Commit();
    }

    private static void CreateCoreTables(SqliteConnection cn, SqliteTransaction tx)
    {
        // Last good server payload per key.
        Exec(cn, """
            CREATE TABLE IF NOT EXISTS cache_entry (
                key          TEXT PRIMARY KEY,
                json         TEXT NOT NULL,
                updated_utc  TEXT NOT NULL
            );
            """, tx);

        // The outbox of writes waiting to be sent.
        Exec(cn, """
            CREATE TABLE IF NOT EXISTS outbox (
                seq              INTEGER PRIMARY KEY AUTOINCREMENT,
                id               TEXT NOT NULL UNIQUE,
                idempotency_key  TEXT NOT NULL UNIQUE,
                method           TEXT NOT NULL,
                path             TEXT NOT NULL,
                json_body        TEXT NOT NULL,
                label            TEXT NOT NULL,
                amount           TEXT NULL,
                created_utc      TEXT NOT NULL,
                attempts         INTEGER NOT NULL DEFAULT 0,
                last_error       TEXT NULL,
                status           TEXT NOT NULL DEFAULT 'pending'
            );
            CREATE INDEX IF NOT EXISTS ix_outbox_status_seq ON outbox(status, seq);
            """, tx);

        Exec(cn, """
            CREATE TABLE IF NOT EXISTS device_setting (
                key    TEXT PRIMARY KEY,
                value  TEXT NOT NULL
            );
            """, tx);

        Exec(cn, """
            CREATE TABLE IF NOT EXISTS offline_user (
                user_key           TEXT PRIMARY KEY,
                salt               TEXT NOT NULL,
                hash               TEXT NOT NULL,
                iterations         INTEGER NOT NULL,
                session_protected  TEXT NOT NULL,
                updated_utc        TEXT NOT NULL,
                display_name       TEXT NULL,
                pin_salt           TEXT NULL,
                pin_hash           TEXT NULL,
                pin_failures       INTEGER NOT NULL DEFAULT 0
            );
            """, tx);
    }

    /// <summary>
    /// Pass tx whenever a transaction is open on cn, since commands without it are rejected.
    /// </summary>
    public static void Exec(SqliteConnection cn, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, or null when there are no rows.
    /// </summary>
    public static object? Scalar(SqliteConnection cn, string sql, SqliteTransaction? tx = null)
    {
        using var cmd = cn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
