using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>Une ligne de vente au comptoir (communes ou alimentaires).</summary>
/// <param name="MedicationId">Référence produit.</param>
/// <param name="Label">Libellé affiché sur le ticket.</param>
/// <param name="Quantity">Quantité vendue EN UNITÉS CANAL.</param>
/// <param name="UnitPriceTtc">Prix unitaire canal TTC.</param>
/// <param name="UnitsPerQuantity">Conditionnement : unités par paquet/bouteille (1 = vente à l'unité).</param>
public sealed record CounterSaleLine(Guid MedicationId, string Label, int Quantity, decimal UnitPriceTtc, int UnitsPerQuantity = 1)
{
  /// <summary>
  /// Uses the channel quantity. Packaging only affects SellQuantity, which is what goes to stock.
  /// </summary>
  public decimal Total => UnitPriceTtc * Quantity;
  /// <summary>Quantité en unités de mouvement de stock (canal × conditionnement).</summary>
  public int SellQuantity => Quantity * Math.Max(1, UnitsPerQuantity);
}

/// <summary>
/// Vente prise en charge par la mutuelle (AMO) enregistrée au comptoir ; la part
/// patient est encaissée ici.
/// </summary>
public sealed record CounterAmo(Guid CustomerId, string? PatientName, string? InsuredNumber, decimal CoveredAmount);

/// <summary>Résultat d'une vente encaissée au comptoir.</summary>
/// <param name="TicketNumber">Numéro de ticket.</param>
/// <param name="Total">Total TTC de la vente.</param>
/// <param name="Received">Montant versé par le patient (part patient hors espèces).</param>
/// <param name="ChangeDue">Monnaie à rendre (espèces, 0 hors espèces ou versement exact).</param>
/// <param name="Offline">Vrai : mis en file (pas de réseau) sous idempotency key.</param>
/// <param name="AmoCovered">Part prise en charge par la mutuelle (0 pour une vente libre).</param>
public sealed record CounterSaleResult(string TicketNumber, decimal Total, decimal Received, decimal ChangeDue, bool Offline, decimal AmoCovered = 0)
{
  /// <summary>Part effectivement due par le patient (total − part AMO).</summary>
  public decimal PatientAmount => Total - AmoCovered;
}

/// <summary>
/// Encaissement comptoir : numérotation propre au poste, vente persistée
/// sous event_id stable dans la file sortante (un POST idempotent par la clé
/// d'idempotence, rejoué au retour du réseau) et une copie de reçu locale.
/// Enregistrée même hors ligne.
/// </summary>
public sealed class CounterService
{
  private readonly LocalDb _db;
  private readonly OutboxQueue _outbox;
  private readonly TicketNumbering _tickets;
  private readonly SyncService _sync;

  public CounterService(LocalDb db, OutboxQueue outbox, TicketNumbering tickets, SyncService sync)
  {
    _db = db;
    _outbox = outbox;
    _tickets = tickets;
    _sync = sync;
  }

  /// <summary>Encaisse une vente et la met en file idempotente.</summary>
  /// <param name="lines">Lignes vendues (total = produits − remise ramené aux lignes par l'appelant).</param>
  /// <param name="method">Moyen d'encaissement.</param>
  /// <param name="received">Montant versé (ignoré hors espèces : la part à payer est encaissée).</param>
  /// <param name="amo">Part mutuelle confiée (ordonnance AMO) ou null pour une vente libre.</param>
  /// <param name="customerId">Client rattaché (ignoré si une part AMO est fournie) ou null.</param>
  /// <param name="extraNote">Note déjà mise en forme, ajoutée au libellé de la vente.</param>
  public CounterSaleResult RecordSale(
    IReadOnlyList<CounterSaleLine> lines,
    CounterPaymentMethod method,
    decimal received,
    CounterAmo? amo = null,
    Guid? customerId = null,
    string? extraNote = null)
  {
    // Any line with zero or a negative quantity rejects the whole sale, not just that line.
    if (lines.Count == 0 || lines.Any(l => l.Quantity <= 0))
    {
      throw new ArgumentException("La vente ne contient aucun produit valide.");
    }

    var total = lines.Sum(l => l.Total);
    // The AMO share is clamped between 0 and the total, so a negative or oversized coverage can
    // never make the patient share negative.
    var amoCovered = amo is null ? 0m : Math.Clamp(amo.CoveredAmount, 0m, total);
    var due = total - amoCovered;
    // With AMO the patient share must stay positive. A free sale is not held to this rule.
    if (amo is not null && due <= 0)
    {
      throw new ArgumentException("La part patient est nulle\u00A0: encaissement impossible au comptoir.");
    }
    // Only cash checks the amount handed over; other methods are taken as paying exactly the share
    // due.
    if (method == CounterPaymentMethod.Cash && received < due)
    {
      throw new ArgumentException("Le montant reçu ne couvre pas la part à payer.");
    }

    // Example: 80 due, 100 in cash: 100 is recorded as received and 20 as change. By card, 80 and
    // 0.
    var paid = method == CounterPaymentMethod.Cash ? received : due;
    var change = method == CounterPaymentMethod.Cash ? received - due : 0m;
    // Sampled once before the transaction, so the request body, the local row and the result all
    // carry the same value.
    var offline = !_sync.IsOnline;
    var saleId = Guid.NewGuid().ToString("N");
    var nowUtc = DateTime.UtcNow;

    // The outbox entry and the local_sale row are written in one transaction, so outbox_id always
    // points to an entry committed together with the sale.
    var ticketNumber = _db.InTransaction((cn, tx) =>
    {
      // The series year comes from local time, while created_utc is stored in UTC.
      var ticket = _tickets.NextNumber(cn, tx, "ticket", DateTime.Now.Year);
      var note = $"Ticket {ticket} (poste {_tickets.TicketPrefix})";
      if (amo is not null)
      {
        note += " | AMO\u00A0: ordonnance vérifiée, feuille signée";
      }
      if (!string.IsNullOrWhiteSpace(extraNote))
      {
        note += $" | {extraNote.Trim()}";
      }
      // The sale note is capped at 1000 characters. The poste prefix and the AMO tag come first,
      // so only the end of the extra note can be lost.
      if (note.Length > 1000)
      {
        note = note[..1000];
      }

      // The server gets stock quantities (SellQuantity) and the patient share as the payment
      // amount, not the cash handed over. An AMO customer takes precedence over customerId.
      var op = new OutboxOperation
      {
        Method = "POST",
        Path = PharmacyApi.SalesPath,
        JsonBody = JsonSerializer.Serialize(new
        {
          customerId = amo?.CustomerId ?? customerId,
          prescriptionId = (Guid?)null,
          loyaltyRedeemPoints = 0m,
          discountReason = note,
          offline,
          lines = lines.Select(l => new { medicationId = l.MedicationId, quantity = l.SellQuantity, unitPrice = 0m }),
          payments = new[] { new { method = method.ToString(), amount = due, reference = (string?)null } },
          amoPrescription = amo is not null,
        }, Web),
        Label = amo is null
          ? $"Vente {ticket} ({Money.WithUnit(total)})"
          : $"Vente {ticket} ({Money.WithUnit(total)}, AMO {amo.PatientName})",
        CreatedUtc = nowUtc,
      };

      _outbox.Enqueue(op, cn, tx);

      using var cmd = cn.CreateCommand();
      cmd.Transaction = tx;
      cmd.CommandText = """
        INSERT INTO local_sale
            (id, ticket_number, created_utc, total, received, change_due, payment_method, lines_json, outbox_id, created_offline,
             amo_covered, amo_patient, amo_insured)
        VALUES ($id, $t, $c, $tot, $rec, $chg, $m, $l, $o, $off, $amo, $amop, $amon);
        """;
      cmd.Parameters.AddWithValue("$id", saleId);
      cmd.Parameters.AddWithValue("$t", ticket);
      cmd.Parameters.AddWithValue("$c", nowUtc.ToString("O", CultureInfo.InvariantCulture));
      cmd.Parameters.AddWithValue("$tot", total.ToString(CultureInfo.InvariantCulture));
      cmd.Parameters.AddWithValue("$rec", paid.ToString(CultureInfo.InvariantCulture));
      cmd.Parameters.AddWithValue("$chg", change.ToString(CultureInfo.InvariantCulture));
      cmd.Parameters.AddWithValue("$m", method.ToString());
      // Stores the lines as entered, in channel units with their prices, unlike the request body.
      cmd.Parameters.AddWithValue("$l", JsonSerializer.Serialize(lines, Web));
      cmd.Parameters.AddWithValue("$o", op.Id);
      cmd.Parameters.AddWithValue("$off", offline ? 1 : 0);
      cmd.Parameters.AddWithValue("$amo", amo is null ? DBNull.Value : amoCovered.ToString(CultureInfo.InvariantCulture));
      cmd.Parameters.AddWithValue("$amop", (object?)amo?.PatientName ?? DBNull.Value);
      cmd.Parameters.AddWithValue("$amon", (object?)amo?.InsuredNumber ?? DBNull.Value);
      cmd.ExecuteNonQuery();

      return ticket;
    });

    // Fire-and-forget push after the commit. It is not awaited, so its failures do not reach the
    // sale, which is already safe in the outbox.
    if (!offline)
    {
      // Poussée immédiate.
      _ = _sync.PushPendingAsync();
    }
    // Raised even offline, so views showing pending operations pick up the new entry.
    _sync.NotifyChanged();
    return new CounterSaleResult(ticketNumber, total, paid, change, offline, amoCovered);
  }

  /// <summary>
  /// Web defaults write camelCase property names, both for the request body and for lines_json.
  /// </summary>
  private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
}
