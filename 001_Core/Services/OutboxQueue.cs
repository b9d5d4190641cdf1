using System.Data;
using Microsoft.Data.Sqlite;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// File d'opérations en attente de synchronisation, persistée dans SQLite.
/// <para>
/// Persister dans le même fichier que le cache (plutôt que dans un JSON séparé)
/// permet d'écrire un enregistrement <b>et</b> l'opération correspondante dans une
/// seule transaction : impossible d'enregistrer une vente hors ligne sans qu'elle
/// soit aussi mise en file.
/// </para>
/// </summary>
public sealed class OutboxQueue(LocalDb db)
{
    /// <summary>
    /// These values are stored in the status column. RetryRejected repeats them as SQL literals, so
    /// the two must stay identical.
    /// </summary>
    private const string Pending = "pending";
    private const string Rejected = "rejected";

    private readonly LocalDb _db = db;

    /// <summary>
    /// Returns 0 if the query fails, so display counters never throw.
    /// </summary>
    public int Count => CountWhere(Pending);

    public int RejectedCount => CountWhere(Rejected);

    public void Enqueue(OutboxOperation op)
    {
        // Opens its own transaction. Use the overload below when the insert must share one with
        // other writes.
        _db.InTransaction((cn, tx) => Enqueue(op, cn, tx));
    }

    /// <summary>Met une opération en file dans la transaction d'appelant. Sert aux
    /// cas où l'enregistrement local et la mise en file doivent aboutir ensemble :
    /// une vente hors ligne ne peut pas exister sans sa ligne de file.</summary>
    public void Enqueue(OutboxOperation op, SqliteConnection cn, SqliteTransaction tx)
    {
        // INSERT OR IGNORE makes a second enqueue with the same Id a no-op. The existing row keeps
        // its status and attempts.
        Insert(cn, tx, op, Pending);
    }

    /// <summary>
    /// The result is read into a list in seq order. Callers can therefore remove or update rows
    /// while iterating without disturbing the read.
    /// </summary>
    public IReadOnlyList<OutboxOperation> Snapshot() => ListByStatus(Pending);

    public IReadOnlyList<OutboxOperation> RejectedSnapshot() => ListByStatus(Rejected);

    /// <summary>
    /// An unknown id deletes nothing and raises no error.
    /// </summary>
    public void Remove(string id)
    {
        _db.Run(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "DELETE FROM outbox WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Compte une tentative raisonnable échouée, par exemple un réseau
    /// interrompu ou un serveur momentanément indisponible.</summary>
    public void MarkAttempt(string id, string? error)
    {
        Update(id, error, Pending);
    }

    /// <summary>Remettre une refusée dans la boucle de rejeu.</summary>
    public void RetryRejected(string id)
    {
        _db.Run(cn =>
        {
            using var cmd = cn.CreateCommand();
            // Reprend la place en queue pour ne pas passer devant les opérations
            // plus récentes : l'ordre chronologique compte pour les clôtures.
            cmd.CommandText = "UPDATE outbox SET status = 'pending', seq = (SELECT COALESCE(MAX(seq), 0) + 1 FROM outbox)\nWHERE id = $id AND status = 'rejected';";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>Marque une opération refusée de façon définitive : authentification
    /// expirée ou invalide, bloqué par licence ou validation serveur.
    /// Elle sort de la boucle de relecture pour garder les serveurs au calme et
    /// rester visible à l'utilisateur dans “À vérifier”.
    /// </summary>
    public void MoveToRejected(string id, string? error)
    {
        Update(id, error, Rejected);
    }

    /// <summary>
    /// The attempt counter goes up for both retryable and permanent failures. An unknown id updates
    /// nothing.
    /// </summary>
    private void Update(string id, string? error, string status)
    {
        _db.Run(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "UPDATE outbox SET attempts = attempts + 1, last_error = $e, status = $s\nWHERE id = $id;";
            cmd.Parameters.AddWithValue("$e", Truncate(error) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$s", status);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        });
    }

    private int CountWhere(string status)
    {
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM outbox WHERE status = $s;";
                cmd.Parameters.AddWithValue("$s", status);
                return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            });
        }
        catch
        {
            // Any database error is reported as zero, so the banner counters never break the
            // display.
            return 0;
        }
    }

    private IReadOnlyList<OutboxOperation> ListByStatus(string status)
    {
        return _db.Run<IReadOnlyList<OutboxOperation>>(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT id, idempotency_key, method, path, json_body, label, amount, created_utc, attempts, last_error\nFROM outbox WHERE status = $s ORDER BY seq;";
            cmd.Parameters.AddWithValue("$s", status);
            using var r = cmd.ExecuteReader();
            var list = new List<OutboxOperation>();
            while (r.Read())
            {
                // The label column holds "Label|Detail". Insert replaces any '|' in either part
                // with a space, so splitting at the first '|' is unambiguous. Example:
                // "Vente|12,50 €" gives Label "Vente" and Detail "12,50 €". A row without a
                // separator gets an empty Detail.
                var rawLabel = r.GetString(5);
                var sep = rawLabel.IndexOf('|', StringComparison.Ordinal);
                list.Add(new OutboxOperation
                {
                    Id = r.GetString(0),
                    IdempotencyKey = r.GetString(1),
                    Method = r.GetString(2),
                    Path = r.GetString(3),
                    JsonBody = r.GetString(4),
                    Label = sep < 0 ? rawLabel : rawLabel[..sep],
                    Detail = sep < 0 ? "" : rawLabel[(sep + 1)..],
                    Amount = r.IsDBNull(6) ? null : decimal.Parse(r.GetString(6), System.Globalization.CultureInfo.InvariantCulture),
                    CreatedUtc = DateTime.Parse(r.GetString(7), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
                    Attempts = r.GetInt32(8),
                    LastError = r.IsDBNull(9) ? null : r.GetString(9)
                });
            }
            return list;
        });
    }

    private static void Insert(SqliteConnection cn, SqliteTransaction tx, OutboxOperation op, string status)
    {
        using var cmd = cn.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is given that transaction.
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR IGNORE INTO outbox\n    (id, idempotency_key, method, path, json_body, label, amount, created_utc, attempts, last_error, status)\nVALUES ($id, $k, $m, $p, $b, $l, $am, $c, $a, $e, $s);";
        cmd.Parameters.AddWithValue("$id", op.Id);
        // A blank key falls back to the operation Id. Every stored row therefore has a key that
        // all replays reuse.
        cmd.Parameters.AddWithValue("$k", string.IsNullOrWhiteSpace(op.IdempotencyKey) ? op.Id : op.IdempotencyKey);
        cmd.Parameters.AddWithValue("$m", op.Method);
        cmd.Parameters.AddWithValue("$p", op.Path);
        cmd.Parameters.AddWithValue("$b", op.JsonBody);
        cmd.Parameters.AddWithValue("$l", op.Label.Replace("|", " ", StringComparison.Ordinal) + "|" + op.Detail.Replace("|", " ", StringComparison.Ordinal));
        // Invariant text such as "12.5" is what decimal.Parse reads back with InvariantCulture,
        // whatever the machine culture.
        cmd.Parameters.AddWithValue("$am", op.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
        // Round-trip "O" format. It is read back with RoundtripKind, so the value comes back with
        // Kind Utc.
        cmd.Parameters.AddWithValue("$c", op.CreatedUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$a", op.Attempts);
        cmd.Parameters.AddWithValue("$e", Truncate(op.LastError) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$s", status);
        cmd.ExecuteNonQuery();
    }

    // Un message d'erreur peut être très long ; on le borne pour ne pas alourdir SQLite.
    private static string? Truncate(string? s) => s is { Length: > 500 } ? s[..500] : s;
}
