/*
 * Runs counter-sale returns from the station: it checks whether a locally stored sale may be
 * returned, asks the server for a preview, sends the return, and then records the confirmed result
 * locally. LocalSaleRow carries one local sale along with the display text the refund screen binds
 * to. ReturnAsync first writes the request, including its idempotency key, request body and
 * display data, to return_pending, then calls SendAsync. On confirmation, Record writes
 * local_return, marks local_sale when the server says the sale is settled, and deletes the pending
 * row. When no answer comes back, the pending row stays, and ResendPendingAsync replays the same
 * body and key.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>Vente retrouvée dans les ventes locales : l'objet de l'écran Remboursement.</summary>
public sealed class LocalSaleRow
{
    /// <summary>
    /// Local sale key, used as sale_id in return_pending and local_return and as id in local_sale.
    /// </summary>
    public string Id { get; init; } = "";

    public string TicketNumber { get; init; } = "";

    public DateTime CreatedLocal { get; init; }

    public decimal Total { get; init; }

    public string PaymentMethod { get; init; } = "";

    public decimal Received { get; init; }

    public decimal ChangeDue { get; init; }

    public bool CreatedOffline { get; init; }

    /// <summary>
    /// Summed by ItemCount and shown on the refund screen.
    /// </summary>
    public IReadOnlyList<CounterSaleLine> Lines { get; init; } = [];

    /// <summary>
    /// Subtracted from Total in PatientPaid, which is floored at zero when coverage exceeds the
    /// total.
    /// </summary>
    public decimal AmoCovered { get; init; }

    public string? AmoPatient { get; init; }

    public string? AmoInsuredNumber { get; init; }

    /// <summary>sent | pending | rejected : un retour ne se fait qu'une fois la vente au serveur.</summary>
    public string SyncState { get; init; } = "sent";

    public string? SyncError { get; init; }

    /// <summary>
    /// When null, LocalBlockReason, PreviewAsync and ReturnAsync all refuse the return, because
    /// every server call needs this id.
    /// </summary>
    public Guid? ServerSaleId { get; init; }

    public string? ServerNumber { get; init; }

    /// <summary>
    /// Any value here makes IsRefunded true, and RefundText then shows this date instead of the
    /// partial-return count.
    /// </summary>
    public DateTime? RefundedLocal { get; init; }

    /// <summary>Entièrement reprise sur ce poste.</summary>
    public bool IsRefunded => RefundedLocal is not null;

    public string? RefundReason { get; init; }

    public string? RefundMethod { get; init; }

    public string? RefundBy { get; init; }

    public string? CreditNoteNumber { get; init; }

    /// <summary>Retours enregistrés sur ce poste pour cette vente (complets ou partiels).</summary>
    public int ReturnCount { get; init; }

    /// <summary>Ce que le patient a versé sur place (le reste est la part AMO).</summary>
    public decimal PatientPaid => Math.Max(0m, Total - AmoCovered);

    /// <summary>Ce qui a déjà été repris sur cette vente.</summary>
    public decimal ReturnedValue { get; set; }

    /// <summary>
    /// A full refund takes precedence over the count. For example, RefundedLocal null and
    /// ReturnCount 3 gives "3 retours partiels", ReturnCount 1 gives "Retour partiel", and 0 gives
    /// an empty string.
    /// </summary>
    public string RefundText => RefundedLocal is { } when
        ? "Remboursée le " + when.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)
        : ReturnCount switch
        {
            0 => "",
            1 => "Retour partiel",
            _ => ReturnCount + " retours partiels"
        };

    public string RefundMethodLabel =>
        RefundMethod is null ? "" : PaymentLabelFor(RefundMethod);

    /// <summary>
    /// Maps the enum names of CounterPaymentMethod to labels. Any other string is returned
    /// unchanged, so an unknown method still displays as something.
    /// </summary>
    public static string PaymentLabelFor(string method) => method switch
    {
        "Cash" => "Espèces",
        "OrangeMoney" => "Orange Money",
        "Wave" => "Wave",
        "Card" => "Carte",
        "Credit" => "Crédit patient",
        _ => method
    };

    /// <summary>
    /// Uses the invariant culture, so the day/month order and separators do not depend on the
    /// station's regional settings.
    /// </summary>
    public string TimeText => CreatedLocal.ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);

    public string TotalText => Money.WithUnit(Total);

    public string PaymentLabel => PaymentLabelFor(PaymentMethod);

    /// <summary>
    /// Every value other than "pending" and "rejected", including unexpected ones, is shown as
    /// sent.
    /// </summary>
    public string SyncText => SyncState switch
    {
        "pending" => "En attente d'envoi",
        "rejected" => "Refusée par le serveur",
        _ => "Envoyée"
    };

    /// <summary>
    /// Counts units, not lines. Lines with quantities 2 and 3 give 5, and an empty list gives 0.
    /// </summary>
    public int ItemCount
    {
        get
        {
            var n = 0;
            foreach (var line in Lines) n += line.Quantity;
            return n;
        }
    }
}

/// <summary>
/// Retours du guichet, côté poste. Un retour passe par le serveur, qui en
/// calcule le montant ; le poste note ensuite le retour confirmé et l'avoir.
/// <para>
/// La demande est gardée sur le poste avant l'appel : coupure avant réponse ->
/// même clé, le serveur renvoie le résultat gardé. Ne jamais rendre l'argent
/// avant la confirmation.
/// </para>
/// </summary>
public sealed class RefundService
{
    /// <summary>Même droit que sur le serveur.</summary>
    public const string Permission = "pharmacy.sales.refund";

    /// <summary>Motif limité à 512 côté serveur. Le poste ajoute sa trace à l'envoi.</summary>
    public const int ReasonMaxLength = 512;

    /// <summary>Minuscules : la forme sérialisée côté serveur.</summary>
    private static readonly JsonSerializerOptions _web = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Local store, read and written through Run and InTransaction.
    /// </summary>
    private readonly LocalDb _db;
    /// <summary>
    /// Server client for previews, return submission and the catalog refresh.
    /// </summary>
    private readonly PharmacyApi _api;
    /// <summary>
    /// Read only for TicketPrefix, which ServerReason appends to the reason.
    /// </summary>
    private readonly TicketNumbering _tickets;
    /// <summary>
    /// Consulted only for IsOnline.
    /// </summary>
    private readonly SyncService _sync;

    public RefundService(LocalDb db, PharmacyApi api, TicketNumbering tickets, SyncService sync)
    {
        _db = db;
        _api = api;
        _tickets = tickets;
        _sync = sync;
    }

    /// <summary>Vrai quand le sondage réseau du poste répond.</summary>
    public bool IsOnline => _sync.IsOnline;

    /// <summary>
    /// Ce qu'on peut payer en retour. Le crédit n'est proposé que pour un
    /// patient identifié avec un montant de crédit remboursable.
    /// </summary>
    public static IReadOnlyList<CounterPaymentMethod> MethodsFor(ReturnPreview? preview)
    {
        // The four direct payment methods are always offered. A null preview fails the pattern
        // below, so credit is not added.
        var methods = new List<CounterPaymentMethod>
        {
            CounterPaymentMethod.Cash,
            CounterPaymentMethod.OrangeMoney,
            CounterPaymentMethod.Wave,
            CounterPaymentMethod.Card
        };
        // Credit is appended only for an identified customer with a positive refundable credit. A
        // CreditRefundable of 0 leaves four methods.
        if (preview is { HasCustomer: true, CreditRefundable: > 0m })
            methods.Add(CounterPaymentMethod.Credit);
        return methods;
    }

    /// <summary>Libellé affiché d'un mode.</summary>
    public static string RefundLabel(CounterPaymentMethod method) =>
        LocalSaleRow.PaymentLabelFor(method.ToString());

    /// <summary>
    /// Pourquoi cette vente ne peut pas se reprendre depuis ce poste (vide si elle le peut).
    /// Ordre : déjà entièrement reprise, puis titulaire, puis état d'envoi, puis réseau.
    /// </summary>
    public string? LocalBlockReason(LocalSaleRow row, bool canRefund)
    {
        // The first matching check wins. A fully refunded sale shows the reprint message even if
        // it is also pending or the network is down.
        if (row.RefundedLocal is not null)
            return "Cette vente est entièrement reprise. Vous pouvez réimprimer l'avoir.";
        if (!canRefund)
            return "Seul le titulaire peut rembourser une vente (droit " + Permission + ").";
        // canRefund comes from the caller, so the permission check happens before any sync-state
        // or network check.
        if (row.SyncState == "pending")
            return "Cette vente n'est pas encore arrivée au serveur. Attendez son envoi (écran Envoi des données, F4), puis revenez.";
        if (row.SyncState == "rejected")
            return "Le serveur a refusé cette vente\u00A0: elle n'existe pas sur le serveur, il n'y a rien à reprendre. Réglez-la avec le titulaire (écran Envoi des données, F4).";
        // A sale marked as sent but carrying no server id cannot be returned from this station.
        if (row.ServerSaleId is null)
            return "Vente envoyée avant la mise à jour de Pharméo\u00A0: le poste ne connaît pas son numéro sur le serveur. Faites ce retour depuis l'application web (Ventes et retours).";
        // The network is tested last, so every other blocking reason can be shown offline.
        if (!_sync.IsOnline)
            return "Pas de réseau\u00A0: un retour se fait en ligne seulement, car le serveur doit d'abord vérifier la vente. Réessayez quand la connexion revient.";
        // Null means no blocking reason, and the return may proceed.
        return null;
    }

    /// <summary>
    /// Without a server id, this builds an error result with no network call, so callers receive a
    /// result rather than an exception.
    /// </summary>
    public Task<PharmacyApi.ReturnPreviewResult> PreviewAsync(
        LocalSaleRow row, CancellationToken ct = default) =>
        row.ServerSaleId is not { } id
            ? Task.FromResult(new PharmacyApi.ReturnPreviewResult(null, "Identifiant serveur inconnu.", null))
            : _api.GetReturnPreviewAsync(id, ct);

    /// <summary>Retour encore en attente d'envoi pour cette vente : reprise avec le MÊME identifiant.</summary>
    public PendingReturn? GetPending(LocalSaleRow row)
    {
        // Any error reading the store yields null, the same as having no pending row.
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    """
                    SELECT idempotency_key, body_json, display_json, summary, created_utc
                    FROM return_pending WHERE sale_id = $s;
                    """;
                cmd.Parameters.AddWithValue("$s", row.Id);
                using var rd = cmd.ExecuteReader();
                // Only the first row read is used. No row means nothing is waiting for this sale.
                if (!rd.Read()) return null;

                return new PendingReturn(
                    row.Id,
                    rd.GetString(0),
                    rd.GetString(1),
                    rd.GetString(2),
                    rd.GetString(3),
                    DateTime.Parse(rd.GetString(4), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind));
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Retours déjà faits sur ce poste pour cette vente, par date de création.
    /// </summary>
    public IReadOnlyList<LocalReturnRow> LocalReturns(LocalSaleRow row)
    {
        // Any store error yields an empty list, so the screen shows no earlier returns instead of
        // failing.
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    """
                    SELECT id, number, created_utc, amount, credit_amount, method, reason, seller, lines_json, completes_sale
                    FROM local_return WHERE sale_id = $s ORDER BY created_utc;
                    """;
                cmd.Parameters.AddWithValue("$s", row.Id);
                using var rd = cmd.ExecuteReader();

                var list = new List<LocalReturnRow>();
                while (rd.Read())
                {
                    List<ReturnChoice> lines;
                    // Lines that are unreadable or null JSON become an empty list, but the return
                    // itself is still listed.
                    try
                    {
                        lines = JsonSerializer.Deserialize<List<ReturnChoice>>(
                                    rd.GetString(8), _web)
                                ?? [];
                    }
                    catch (JsonException)
                    {
                        lines = [];
                    }

                    list.Add(new LocalReturnRow(
                        rd.GetString(0),
                        rd.GetString(1),
                        DateTime.Parse(rd.GetString(2), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind).ToLocalTime(),
                        decimal.Parse(rd.GetString(3), CultureInfo.InvariantCulture),
                        decimal.Parse(rd.GetString(4), CultureInfo.InvariantCulture),
                        rd.GetString(5),
                        rd.GetString(6),
                        rd.GetString(7),
                        lines,
                        rd.GetInt64(9) == 1L));
                }
                return list;
            });
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>Nouveau retour : clé d'idempotence nouvelle, mémorisée avant l'appel.</summary>
    public async Task<RefundOutcome> ReturnAsync(
        LocalSaleRow row,
        IReadOnlyList<ReturnChoice> choices,
        string reason,
        CounterPaymentMethod method,
        string seller,
        decimal estimatedAmount,
        CancellationToken ct = default)
    {
        // The checks run from cheapest to costliest: server id, then lines, reason, pending
        // request and network. In each early exit nothing is saved or sent.
        var sale = row.ServerSaleId;
        if (sale is null)
            return new RefundOutcome(false,
                "Le poste ne connaît pas cette vente sur le serveur\u00A0: faites le retour depuis l'application web.",
                null, false);

        // Choices with zero or negative quantity are dropped. Only the rest are sent and stored.
        var lines = choices.Where(c => c.Quantity > 0).ToList();
        if (lines.Count == 0)
            return new RefundOutcome(false, "Indiquez au moins une quantité à reprendre.", null, false);
        if (string.IsNullOrWhiteSpace(reason))
            return new RefundOutcome(false, "Indiquez le motif du retour.", null, false);

        // A waiting request must be resent under its own key first, so a second key is never
        // created while a return of unknown outcome exists. The last argument is true in the
        // outcomes that tell the user to resend a waiting request.
        if (GetPending(row) is not null)
            return new RefundOutcome(false,
                "Une demande de retour précédente attend sa réponse\u00A0: renvoyez-la d'abord.",
                null, true);

        // The network is checked before saving, so going offline leaves no pending row behind.
        if (!_sync.IsOnline)
            return new RefundOutcome(false,
                "Pas de réseau\u00A0: rien n'a été repris. Réessayez quand la connexion revient.",
                null, false);

        // The server receives the typed reason plus the station trace, while local records keep
        // only the trimmed typed reason.
        var serverReason = ServerReason(row, reason);
        // The method travels as its enum name. Only medication id and quantity are sent per line,
        // and the server computes the amount.
        var body = Json.Write(new
        {
            reason = serverReason,
            method = method.ToString(),
            lines = lines.Select(l => new { medicationId = l.MedicationId, quantity = l.Quantity }),
            sessionId = (Guid?)null
        });

        // Sauvegardé AVANT l'appel : après une coupure, la même demande (même clé).
        var display = JsonSerializer.Serialize(
            new PendingDisplay(reason.Trim(), method.ToString(), lines), _web);

        // The summary is text for the pending banner only. With quantities 2 and 1, it starts with
        // "3 unité(s)". estimatedAmount appears here and is never sent.
        var units = lines.Sum(l => l.Quantity);
        var pending = new PendingReturn(
            row.Id,
            Guid.NewGuid().ToString("N"),
            body,
            display,
            $"{units} unité(s), environ {Money.WithUnit(estimatedAmount)} ({RefundLabel(method)})",
            DateTime.UtcNow);

        try
        {
            // If the save fails, nothing is sent. Every request that reaches the server therefore
            // has its key stored locally first.
            SavePending(pending);
        }
        catch (Exception)
        {
            return new RefundOutcome(false,
                "Base locale indisponible\u00A0: rien n'a été envoyé. Réessayez.",
                null, false);
        }

        return await SendAsync(row, pending, seller, ct);
    }

    /// <summary>
    /// "Renvoyer la demande" : même corps, même clé. Si le serveur avait déjà
    /// pris ce retour, il renvoie le résultat gardé.
    /// </summary>
    public async Task<RefundOutcome> ResendPendingAsync(
        LocalSaleRow row, string seller, CancellationToken ct = default)
    {
        // Replays the stored body and key unchanged, so the server can recognise a request it
        // already processed.
        var pending = GetPending(row);
        if (pending is null)
            return new RefundOutcome(false, "Aucune demande en attente pour cette vente.", null, false);

        // Offline, the row stays, and the outcome keeps the resend prompt.
        if (!_sync.IsOnline)
            return new RefundOutcome(false,
                "Pas de réseau\u00A0: la demande reste en attente. Ne rendez pas l'argent.",
                null, true);

        return await SendAsync(row, pending, seller, ct);
    }

    private async Task<RefundOutcome> SendAsync(
        LocalSaleRow row, PendingReturn pending, string seller, CancellationToken ct)
    {
        // ReturnAsync checks ServerSaleId before it gets here.
        var sale = row.ServerSaleId!.Value;
        // Returns a replay status together with the created return, which can be null.
        var (replay, result) = await _api.ReturnSaleAsync(sale, pending.BodyJson, pending.IdempotencyKey, ct);

        // Success needs both a Sent status and a result. Sent with a null result falls through to
        // the final no-answer message and keeps the pending row.
        if (replay.Status == ReplayStatus.Sent && result is not null)
        {
            var display = ReadDisplay(pending.DisplayJson);
            LocalReturnRow? local = null;
            string notPrinted = "";
            try
            {
                // A local write failure does not undo the server return. It only adds a warning,
                // and local stays null, so no credit note can be printed from it.
                local = Record(row, result, display, seller);
            }
            catch (Exception)
            {
                notPrinted = " Attention\u00A0: le retour n'a pas pu être noté sur ce poste, l'avoir ne sera pas imprimé.";
            }

            // Not awaited: the catalog refresh runs in the background, and its outcome does not
            // change this result.
            _ = _api.RefreshCatalogAsync();

            // The cash handed back excludes the part that goes to credit. For example, Amount 5000
            // and CreditAmount 2000 mean giving back 5000 − 2000 = 3000 and reducing the debt by
            // 2000. An all-credit return gives 0, and the message then ends with a plain period.
            var refund = result.Amount - result.CreditAmount;
            var message =
                "Retour " + result.Number + " enregistré" +
                (refund > 0m ? $"\u00A0: rendez {Money.WithUnit(refund)} ({LocalSaleRow.PaymentLabelFor(result.Method ?? display.Method)})." : ".") +
                (result.CreditAmount > 0m ? $" Dette du patient diminuée de {Money.WithUnit(result.CreditAmount)}." : "");
            return new RefundOutcome(true, message + notPrinted, local, false);
        }

        // An expired token keeps the pending row, so a resend after logging in reuses the same
        // key.
        if (replay.Status == ReplayStatus.Retry && replay.Error == "HTTP 401")
        {
            // Jeton périmé : le retour n'est PAS perdu, il attend sa reprise.
            return new RefundOutcome(false,
                "Session expirée\u00A0: reconnectez-vous avec le réseau (Changer de vendeur, puis Mot de passe), puis touchez «\u00A0Renvoyer la demande\u00A0». Ne rendez pas l'argent avant la confirmation.",
                null, true);
        }

        // Clearing a rejected request lets a new return be made with a fresh key.
        if (replay.Status == ReplayStatus.Rejected)
        {
            ClearPending(row.Id);
            // A 403 error gets a permission-specific message. Any other rejection shows the
            // server's error text, or a placeholder when it is null.
            if (replay.Error?.Contains("HTTP 403", StringComparison.Ordinal) == true)
                return new RefundOutcome(false,
                    "Le serveur refuse ce retour à votre profil (droit " + Permission + "). Rien n'a été repris.",
                    null, false);
            return new RefundOutcome(false,
                "Retour refusé par le serveur\u00A0: " + (replay.Error ?? "raison inconnue") + " Rien n'a été repris.",
                null, false);
        }

        // Any other status reaches here and keeps the pending row, because the server may have
        // recorded the return.
        return new RefundOutcome(false,
            "Pas de réponse du serveur\u00A0: le retour a peut-être été enregistré. Ne rendez pas l'argent maintenant. Quand le réseau répond, touchez «\u00A0Renvoyer la demande\u00A0»\u00A0: c'est la même demande, le serveur ne la fera pas deux fois.",
            null, true);
    }

    /// <summary>Note le retour confirmé et retire la demande en attente, en une seule transaction.</summary>
    private LocalReturnRow Record(
        LocalSaleRow row, ReturnSaleResult created, PendingDisplay display, string seller)
    {
        // The same timestamp and method are used for the local_return row, the sale update and the
        // returned row.
        var method = created.Method ?? display.Method;
        var now = DateTime.UtcNow;

        // All three statements commit together. The pending row is deleted only if the return is
        // recorded in the same transaction.
        _db.InTransaction((cn, tx) =>
        {
            using (var cmd = cn.CreateCommand())
            {
                // OR IGNORE : un rejeu ne note pas deux fois.
                cmd.Transaction = tx;
                cmd.CommandText =
                    """
                    INSERT OR IGNORE INTO local_return
                        (id, sale_id, number, created_utc, amount, credit_amount, method, reason, seller, lines_json, completes_sale)
                    VALUES ($id, $s, $n, $c, $a, $ca, $m, $r, $se, $l, $done);
                    """;
                // The server's return id, in "D" format with hyphens, is the row id.
                cmd.Parameters.AddWithValue("$id", created.ReturnId.ToString("D"));
                cmd.Parameters.AddWithValue("$s", row.Id);
                cmd.Parameters.AddWithValue("$n", created.Number);
                cmd.Parameters.AddWithValue("$c", now.ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$a", created.Amount.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$ca", created.CreditAmount.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$m", method);
                cmd.Parameters.AddWithValue("$r", display.Reason);
                cmd.Parameters.AddWithValue("$se", seller);
                cmd.Parameters.AddWithValue("$l", JsonSerializer.Serialize(display.Lines, _web));
                cmd.Parameters.AddWithValue("$done", created.CompletesSale ? 1 : 0);
                cmd.ExecuteNonQuery();
            }

            // Vente soldée seulement si le serveur considère les lignes soldées.
            if (created.CompletesSale)
            {
                using var cmd = cn.CreateCommand();
                cmd.Transaction = tx;
                // The refunded_utc IS NULL guard keeps the first full-refund date and credit note
                // number when the sale was already marked.
                cmd.CommandText =
                    """
                    UPDATE local_sale
                    SET refunded_utc = $u, refund_reason = $r, refund_method = $m, refund_by = $b, credit_note_number = $n
                    WHERE id = $id AND refunded_utc IS NULL;
                    """;
                cmd.Parameters.AddWithValue("$u", now.ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$r", display.Reason);
                cmd.Parameters.AddWithValue("$m", method);
                cmd.Parameters.AddWithValue("$b", seller);
                cmd.Parameters.AddWithValue("$n", created.Number);
                cmd.Parameters.AddWithValue("$id", row.Id);
                cmd.ExecuteNonQuery();
            }

            // Removing the request here means a later ReturnAsync is no longer blocked by
            // GetPending.
            using var del = cn.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM return_pending WHERE sale_id = $s;";
            del.Parameters.AddWithValue("$s", row.Id);
            del.ExecuteNonQuery();
        });

        // Built from the values in memory rather than read back from the table.
        return new LocalReturnRow(
            created.ReturnId.ToString("D"), created.Number, now.ToLocalTime(),
            created.Amount, created.CreditAmount, method, display.Reason, seller,
            display.Lines, created.CompletesSale);
    }

    /// <summary>
    /// Cette vente a été reprise ailleurs (application web ou autre poste). Pas tant qu'une
    /// demande de ce poste attend sa réponse : c'est peut-être elle que le serveur a prise.
    /// </summary>
    public void MarkRefundedElsewhere(LocalSaleRow row)
    {
        // Sets only the date and a fixed reason. Method, seller and credit note stay empty. It has
        // no effect when the sale is already marked or a request from this station is still
        // pending. Failures are ignored.
        try
        {
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText =
                    """
                    UPDATE local_sale SET refunded_utc = $u, refund_reason = $r
                    WHERE id = $id AND refunded_utc IS NULL
                      AND NOT EXISTS (SELECT 1 FROM return_pending WHERE sale_id = $id);
                    """;
                cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$r", "Reprise hors de ce poste (application web ou autre poste).");
                cmd.Parameters.AddWithValue("$id", row.Id);
                cmd.ExecuteNonQuery();
            });
        }
        catch (Exception)
        {
            // Information, pas nécessaire à la reprise.
        }
    }

    /// <summary>
    /// Writes every field of the pending request. CreatedUtc uses round-trip "O" format, so
    /// GetPending can parse it back as UTC.
    /// </summary>
    private void SavePending(PendingReturn pending) => _db.Run(cn =>
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText =
            """
            INSERT OR REPLACE INTO return_pending (sale_id, idempotency_key, body_json, display_json, summary, created_utc)
            VALUES ($s, $k, $b, $d, $su, $c);
            """;
        cmd.Parameters.AddWithValue("$s", pending.SaleId);
        cmd.Parameters.AddWithValue("$k", pending.IdempotencyKey);
        cmd.Parameters.AddWithValue("$b", pending.BodyJson);
        cmd.Parameters.AddWithValue("$d", pending.DisplayJson);
        cmd.Parameters.AddWithValue("$su", pending.Summary);
        cmd.Parameters.AddWithValue("$c", pending.CreatedUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    });

    /// <summary>
    /// Errors are ignored. It is called only after the server rejects the request.
    /// </summary>
    private void ClearPending(string saleId)
    {
        try
        {
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "DELETE FROM return_pending WHERE sale_id = $s;";
                cmd.Parameters.AddWithValue("$s", saleId);
                cmd.ExecuteNonQuery();
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Motif envoyé : le saisi + la trace du poste et du ticket, borné à 512 caractères.
    /// </summary>
    private string ServerReason(LocalSaleRow row, string reason)
    {
        // For example, a typed reason of "  Erreur  " becomes "Erreur" followed by the station
        // prefix and ticket number. When the total exceeds 512 characters, the first 512 are kept,
        // which can shorten the trace instead of the typed reason.
        var suffix = $" | poste {_tickets.TicketPrefix}, ticket {row.TicketNumber}";
        var text = reason.Trim() + suffix;
        return text.Length > ReasonMaxLength ? text[..ReasonMaxLength] : text;
    }

    private static PendingDisplay ReadDisplay(string json)
    {
        try
        {
            // Null or invalid JSON falls back to an empty reason, Cash and no lines, so Record can
            // still write the confirmed return.
            return JsonSerializer.Deserialize<PendingDisplay>(json, _web)
                   ?? new PendingDisplay("", "Cash", []);
        }
        catch (JsonException)
        {
            return new PendingDisplay("", "Cash", []);
        }
    }

    /// <summary>Tout ce qu'il faut pour noter le retour sans le réseau.</summary>
    private sealed record PendingDisplay(string Reason, string Method, List<ReturnChoice> Lines);
}
