/*
 * Provides the schema steps for the pharmacy's own tables, which App passes to the LocalDb
 * constructor. The single step creates all four tables and their indexes in one batch, run through
 * LocalDb.Exec on the transaction it receives.
 */
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Tables propres à Pharméo, après celles du socle : ventes du poste, retours,
/// demandes de retour en attente de réponse et séries de numéros de ticket.
/// Montants et dates en texte (invariant, ISO 8601 UTC), drapeaux en entiers.
/// </summary>
public static class PharmacySchema
{
    /// <summary>
    /// local_sale links a sale to its queued upload through outbox_id and to the server through
    /// server_sale_id and server_number; its refund columns stay null until a refund. local_return
    /// rows point at their sale through the indexed sale_id. return_pending is keyed by sale_id, so
    /// a sale holds at most one pending return request, stored with its idempotency key and body.
    /// number_series keeps one next_value counter per series. Uniform ISO 8601 UTC text sorts
    /// chronologically, so the created_utc index orders rows by date.
    /// </summary>
    public static readonly IReadOnlyList<SchemaStep> Steps =
    [
        (cn, tx) => LocalDb.Exec(cn, """
            CREATE TABLE local_sale (
                id                  TEXT PRIMARY KEY,
                ticket_number       TEXT NOT NULL,
                created_utc         TEXT NOT NULL,
                total               TEXT NOT NULL,
                received            TEXT NOT NULL,
                change_due          TEXT NOT NULL,
                payment_method      TEXT NOT NULL,
                lines_json          TEXT NOT NULL,
                outbox_id           TEXT NULL,
                created_offline     INTEGER NOT NULL DEFAULT 0,
                amo_covered         TEXT NULL,
                amo_patient         TEXT NULL,
                amo_insured         TEXT NULL,
                server_sale_id      TEXT NULL,
                server_number       TEXT NULL,
                refunded_utc        TEXT NULL,
                refund_reason       TEXT NULL,
                refund_method       TEXT NULL,
                refund_by           TEXT NULL,
                credit_note_number  TEXT NULL
            );
            CREATE INDEX ix_local_sale_created ON local_sale(created_utc);
            CREATE INDEX ix_local_sale_outbox ON local_sale(outbox_id);

            CREATE TABLE local_return (
                id              TEXT PRIMARY KEY,
                sale_id         TEXT NOT NULL,
                number          TEXT NOT NULL,
                created_utc     TEXT NOT NULL,
                amount          TEXT NOT NULL,
                credit_amount   TEXT NOT NULL,
                method          TEXT NOT NULL,
                reason          TEXT NOT NULL,
                seller          TEXT NOT NULL,
                lines_json      TEXT NOT NULL,
                completes_sale  INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX ix_local_return_sale ON local_return(sale_id);

            CREATE TABLE return_pending (
                sale_id          TEXT PRIMARY KEY,
                idempotency_key  TEXT NOT NULL,
                body_json        TEXT NOT NULL,
                display_json     TEXT NOT NULL,
                summary          TEXT NOT NULL,
                created_utc      TEXT NOT NULL
            );

            CREATE TABLE number_series (
                series      TEXT PRIMARY KEY,
                next_value  INTEGER NOT NULL
            );
            """, tx),
    ];
}
