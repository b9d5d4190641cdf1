/*
 * Data shapes that the desktop client reads and writes as JSON: the pharmacy identity, patients,
 * paged lists, expiry figures, drug interactions, created sales and sale returns. Most types are
 * plain settable properties, and their string and array members default to empty rather than null.
 * The properties marked JsonIgnore are computed for display from the stored fields and are left
 * out of serialization. OfficineInfo also builds the receipt header lines from whichever identity
 * fields are filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.Models;

/// <summary>
/// Pharmacy (officine) identity as printed on sale receipts: names, address, phone,
/// tax number (NIF) and trade register number (RCCM).
/// </summary>
public sealed class OfficineInfo
{
    /// <summary>
    /// Any of these may be null or blank; DisplayName and ReceiptHeader skip such fields instead of
    /// printing empty labels.
    /// </summary>
    public string? LegalName { get; set; }
    public string? TradeName { get; set; }
    public string? AddressLine1 { get; set; }
    public string? Commune { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? TaxNumberNif { get; set; }
    public string? TradeRegisterRccm { get; set; }

    /// <summary>The name shown on printouts — the trade name, falling back to the legal one.</summary>
    [JsonIgnore]
    public string? DisplayName => string.IsNullOrWhiteSpace(TradeName)
        ? (string.IsNullOrWhiteSpace(LegalName) ? null : LegalName.Trim())
        : TradeName.Trim();

    /// <summary>The printed receipt header: name, address, phone, NIF and RCCM — fields left
    /// empty are simply left out.</summary>
    public string[] ReceiptHeader()
    {
        // Lines are added in a fixed order (name, address, phone, tax ids), so a header has at
        // most four lines.
        var lines = new List<string>();
        if (DisplayName is { } name)
            lines.Add(name);

        // Blank parts are dropped before joining, so there are no stray commas: AddressLine1 " Rue
        // 5 ", a null Commune and City "Centre" give "Rue 5, Centre".
        var address = string.Join(", ", new[] { AddressLine1, Commune, City }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim()));
        // When all three address parts are blank, the join yields "" and no address line is added.
        if (address.Length > 0)
            lines.Add(address);

        if (!string.IsNullOrWhiteSpace(Phone))
            lines.Add($"Tél. {Phone.Trim()}");

        // NIF and RCCM share one line, separated by two spaces; if only the NIF is set, the line
        // is just "NIF " plus the trimmed value.
        var tax = string.Join("  ", new[]
            {
                string.IsNullOrWhiteSpace(TaxNumberNif) ? null : $"NIF {TaxNumberNif.Trim()}",
                string.IsNullOrWhiteSpace(TradeRegisterRccm) ? null : $"RCCM {TradeRegisterRccm.Trim()}"
            }
            .Where(x => x is not null));
        if (tax.Length > 0)
            lines.Add(tax);

        // When every field is blank, this returns an empty array, not null.
        return lines.ToArray();
    }
}

public sealed partial class PatientItem
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? PhoneNumber { get; set; }
    /// <summary>The shop's credit owed by this patient (Credit Client).</summary>
    public decimal CreditBalance { get; set; }
    /// <summary>False once the patient has been archived.</summary>
    public bool IsActive { get; set; }

    // AMO third-party payment: the insurer the patient is affiliated to, if any.
    public Guid? InsurerId { get; set; }
    /// <summary>The insured's n° d'assuré.</summary>
    public string? InsuredNumber { get; set; }
    public decimal? AmoCoverageRate { get; set; }
    /// <summary>The credit ceiling.</summary>
    public decimal? CreditLimit { get; set; }

    /// <summary>
    /// Trimming the joined text removes the separating space when one name is empty; with both
    /// names empty, the result is "".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => (FirstName + " " + LastName).Trim();

    /// <summary>
    /// Always has at least the insurance part, so it is never empty. For example, no phone plus an
    /// insurer with InsuredNumber " 42 " gives "AMO n° 42", while an insurer with no number gives
    /// the "manquant" warning.
    /// </summary>
    [JsonIgnore]
    public string DetailText => string.Join("  ", new[]
        {
            string.IsNullOrWhiteSpace(PhoneNumber) ? null : PhoneNumber.Trim(),
            HasInsurer
                ? string.IsNullOrWhiteSpace(InsuredNumber) ? "AMO, n° d'assuré manquant" : $"AMO n° {InsuredNumber.Trim()}"
                : "Sans AMO"
        }
        .Where(x => x is not null));
}

/// <summary>
/// One page of results with its paging counts; nothing here keeps Items, TotalCount and TotalPages
/// consistent, so they hold whatever was received.
/// </summary>
public sealed class Paged<T>
{
    public T[] Items { get; set; } = Array.Empty<T>();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public long TotalCount { get; set; }
    public int TotalPages { get; set; }
}

// ---- Expiry dashboard ----

public sealed class ExpiryBucket
{
    /// <summary>
    /// One group of the expiry dashboard, with the number of batches, the units on hand and the
    /// stock value it ties up.
    /// </summary>
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public int BatchCount { get; set; }
    public int TotalUnits { get; set; }
    public decimal ImmobilizedValue { get; set; }
}

public sealed class ExpiringBatch
{
    public Guid BatchId { get; set; }
    public Guid MedicationId { get; set; }
    public string MedicationName { get; set; } = "";
    public string Dosage { get; set; } = "";
    public string Inn { get; set; } = "";
    public string LotNumber { get; set; } = "";
    public DateTime ExpiresOn { get; set; }
    public int DaysToExpiry { get; set; }
    public int OnHandQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal ImmobilizedValue { get; set; }
    public string BucketCode { get; set; } = "";

    /// <summary>
    /// Without a dosage, only the medication name is shown, which avoids a trailing space.
    /// </summary>
    [JsonIgnore] public string ProductText => string.IsNullOrWhiteSpace(Dosage) ? MedicationName : $"{MedicationName} {Dosage}";
    /// <summary>
    /// Uses three cases on DaysToExpiry: negative means already expired, 0 means it expires today,
    /// and a positive value such as 12 gives "Dans 12 j" with the date in day/month/year form.
    /// </summary>
    [JsonIgnore] public string ExpiryText => DaysToExpiry < 0 ? $"Périmé le {ExpiresOn:dd/MM/yyyy}" : DaysToExpiry == 0 ? "Périme aujourd'hui" : $"Dans {DaysToExpiry} j ({ExpiresOn:dd/MM/yyyy})";
    /// <summary>
    /// Formats the amount through the shared Money helper in Services.
    /// </summary>
    [JsonIgnore] public string ValueText => Money.WithUnit(ImmobilizedValue);
    /// <summary>
    /// Thresholds are inclusive: 30 days still gives "Retour grossiste", 31 to 90 give "Mettre en
    /// avant", and anything above 90 gives "Surveiller".
    /// </summary>
    [JsonIgnore] public string Suggestion => DaysToExpiry < 0 ? "Retirer du rayon" : DaysToExpiry <= 30 ? "Retour grossiste" : DaysToExpiry <= 90 ? "Mettre en avant" : "Surveiller";
}

/// <summary>
/// Snapshot of the dashboard at the AsOf moment: bucket totals plus the batch rows behind them.
/// </summary>
public sealed class ExpiryInsights
{
    public DateTime AsOf { get; set; }
    public ExpiryBucket[] Buckets { get; set; } = Array.Empty<ExpiryBucket>();
    public ExpiringBatch[] Rows { get; set; } = Array.Empty<ExpiringBatch>();
}

// ---- Drug interactions ----

public enum DrugInteractionSeverity
{
    /// <summary>« À prendre en compte » — flagged for awareness, no action.</summary>
    ToTakeIntoAccount = 0,
    /// <summary>« Précaution d'emploi » — check the dosage / monitor.</summary>
    PrecautionForUse = 1,
    /// <summary>« Déconseillé » — an alternative is needed.</summary>
    Disadvised = 2,
    /// <summary>« Contre-indication » — the combination should not be dispensed.</summary>
    Contraindication = 3
}

/// <summary>
/// One interaction found between two drugs A and B, identified by ATC code; the labels, description
/// and advice may be absent.
/// </summary>
public sealed class DetectedInteraction
{
    public string? LabelA { get; set; }
    public string? LabelB { get; set; }
    public string AtcA { get; set; } = "";
    public string AtcB { get; set; } = "";
    /// <summary>
    /// When not set, this is ToTakeIntoAccount (0), the mildest level.
    /// </summary>
    public DrugInteractionSeverity Severity { get; set; }
    public string? Description { get; set; }
    public string? Advice { get; set; }
}

// ---- Counter (comptoir) ----

public sealed class CreatedSale
{
    /// <summary>
    /// Identity and total of a sale just recorded at the counter.
    /// </summary>
    public Guid SaleId { get; set; }
    public string Number { get; set; } = "";
    public decimal Total { get; set; }
}

// Returns & refunds (remboursements).

public sealed class ReturnPreviewLine
{
    /// <summary>
    /// Per-medication quantities used to offer a return: sold, already returned, and still
    /// returnable.
    /// </summary>
    public Guid MedicationId { get; set; }
    public string Name { get; set; } = "";
    public int SoldQuantity { get; set; }
    public int ReturnedQuantity { get; set; }
    public int ReturnableQuantity { get; set; }
    public decimal UnitRefund { get; set; }
    public bool NotReturnable { get; set; }
}

/// <summary>
/// A return already recorded against the sale, listed in the preview.
/// </summary>
public sealed class ReturnPreviewItem
{
    public Guid ReturnId { get; set; }
    public string Number { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public decimal Amount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Method { get; set; }
}

/// <summary>
/// Everything needed before refunding a sale; when CanReturn is false, BlockReason may explain why.
/// </summary>
public sealed class ReturnPreview
{
    public Guid SaleId { get; set; }
    public string Number { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime SoldAt { get; set; }
    public DateTime Deadline { get; set; }
    public bool CanReturn { get; set; }
    public string? BlockReason { get; set; }
    public decimal Total { get; set; }
    /// <summary>The share paid by the customer.</summary>
    public decimal PatientAmount { get; set; }
    /// <summary>The share covered by the AMO insurer.</summary>
    public decimal AmoCoveredAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal CreditRemaining { get; set; }
    public decimal OtherRemaining { get; set; }
    public ReturnPreviewLine[] Lines { get; set; } = Array.Empty<ReturnPreviewLine>();
    public ReturnPreviewItem[] Returns { get; set; } = Array.Empty<ReturnPreviewItem>();
    public bool HasCustomer { get; set; }
    public decimal CreditBalance { get; set; }
    public decimal CreditRefundable { get; set; }
}

/// <summary>One line to refund: the medication and the quantity.</summary>
public sealed class ReturnLineDto
{
    /// <summary>
    /// Sent once per medication to be returned.
    /// </summary>
    public Guid MedicationId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>
/// Outcome of a recorded return: the amounts refunded, the resulting sale status and the lines
/// taken back.
/// </summary>
public sealed class ReturnSaleResult
{
    public Guid ReturnId { get; set; }
    public string Number { get; set; } = "";
    public Guid SaleId { get; set; }
    public string SaleStatus { get; set; } = "";
    public decimal Amount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Method { get; set; }
    public bool CompletesSale { get; set; }
    public DateTime CreatedAt { get; set; }
    public ReturnLineDto[] Lines { get; set; } = Array.Empty<ReturnLineDto>();
}
