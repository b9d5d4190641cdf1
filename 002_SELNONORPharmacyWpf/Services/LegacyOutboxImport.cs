using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Reprise one-shot des files de l'ancien poste (outbox.json et
/// outbox-rejected.json, à la racine du dossier de données). Les fichiers sont
/// renommés en .importe après import réussi. Idempotent : un fichier
/// absent ne fait rien, les opérations déjà importées sont ignorées (INSERT OR
/// IGNORE sur l'id).
/// </summary>
public static class LegacyOutboxImport
{
  private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web);

  public static void Run(LocalDb db)
  {
    // Pending operations are imported before rejected ones. Each file is handled on its own, so a
    // bad file does not block the other.
    Import(db, Path.Combine(db.DataDirectory, "outbox.json"), "pending");
    Import(db, Path.Combine(db.DataDirectory, "outbox-rejected.json"), "rejected");
  }

  private static void Import(LocalDb db, string file, string status)
  {
    List<OutboxOperation> items;
    try
    {
      if (!File.Exists(file)) return;
      items = System.Text.Json.JsonSerializer.Deserialize<List<OutboxOperation>>(
        File.ReadAllText(file), Options) ?? [];
      // All operations of a file go in one transaction. The file is renamed only after the commit.
      // If the rename fails, the next start re-imports harmlessly because INSERT OR IGNORE skips
      // known ids.
      db.InTransaction((cn, tx) =>
      {
        foreach (var op in items)
        {
          using var ins = cn.CreateCommand();
          ins.Transaction = tx;
          ins.CommandText = """
            INSERT OR IGNORE INTO outbox
                (id, idempotency_key, method, path, json_body, label, amount, created_utc, attempts, last_error, status)
            VALUES ($id, $k, $m, $p, $b, $l, $am, $c, $a, $e, $s);
            """;
          ins.Parameters.AddWithValue("$id", op.Id);
          // Without a stored key the operation id serves as the idempotency key, so a replay still
          // deduplicates.
          ins.Parameters.AddWithValue("$k", string.IsNullOrWhiteSpace(op.IdempotencyKey) ? op.Id : op.IdempotencyKey);
          ins.Parameters.AddWithValue("$m", op.Method);
          ins.Parameters.AddWithValue("$p", op.Path);
          ins.Parameters.AddWithValue("$b", op.JsonBody);
          // Label and detail are joined by "|". Any "|" inside them becomes a space so the first
          // one still separates them. A null detail leaves a trailing "|".
          ins.Parameters.AddWithValue("$l", op.Label.Replace("|", " ", StringComparison.Ordinal) + "|" + op.Detail?.Replace("|", " ", StringComparison.Ordinal));
          ins.Parameters.AddWithValue("$am", op.Amount?.ToString(CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
          ins.Parameters.AddWithValue("$c", op.CreatedUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
          ins.Parameters.AddWithValue("$a", op.Attempts);
          // last_error is cut to 500 characters.
          ins.Parameters.AddWithValue("$e", op.LastError is null ? DBNull.Value : (op.LastError.Length <= 500 ? op.LastError : op.LastError[..500]));
          ins.Parameters.AddWithValue("$s", status);
          ins.ExecuteNonQuery();
        }
      });
      var target = file + ".importe";
      // An earlier .importe file is never overwritten; the new copy gets a timestamped name
      // instead.
      if (File.Exists(target)) target = file + $".importe-{DateTime.Now:yyyyMMddHHmmss}";
      File.Move(file, target);
    }
    catch
    {
      // Un fichier illisible n'empêche pas le démarrage ; il reste en place
      // pour une reprise au prochain démarrage.
    }
  }
}
