using System.Globalization;
using System.Text.Json.Serialization;

namespace SELNONOR.Pharmacy.Wpf.Models;

/// <summary>Authenticated pharmacist.</summary>
public sealed class CurrentUser
{
    /// <summary>
    /// Explicit camelCase names bind this class regardless of the serializer's naming policy.
    /// </summary>
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("tenantCode")] public string TenantCode { get; set; } = "";
    [JsonPropertyName("permissions")] public string[] Permissions { get; set; } = Array.Empty<string>();
}

public sealed class TopProduct
{
    public string CommercialName { get; set; } = "";
    public int QuantitySold { get; set; }
    public decimal Revenue { get; set; }
}

public sealed class DashboardMetrics
{
    public int PeriodDays { get; set; }
    public int SalesCount { get; set; }
    public decimal Revenue { get; set; }
    public decimal RevenueExclVat { get; set; }
    public decimal AverageBasket { get; set; }
    public decimal ItemsPerSale { get; set; }
    public decimal EstimatedMargin { get; set; }
    public decimal MarginRate { get; set; }
    public TopProduct[] TopByRevenue { get; set; } = Array.Empty<TopProduct>();
}

public sealed class MedicationItem
{
    public Guid Id { get; set; }
    public string CommercialName { get; set; } = "";
    public string Inn { get; set; } = "";
    public string Dosage { get; set; } = "";
    public string? EanCode { get; set; }

    /// <summary>True when a pack holds more than one unit and can be sold broken down.</summary>
    [JsonIgnore]
    public bool IsBreakable => UnitsPerPack > 1;

    /// <summary>An intermediate unit between the single unit and the pack, most often
    /// a blister. Null when the product has none.</summary>
    public int? UnitsPerBlister { get; set; }

    /// <summary>True when the blister lies strictly between one unit and the whole pack.</summary>
    [JsonIgnore]
    public bool HasBlister => UnitsPerBlister is { } b && b > 1 && b < UnitsPerPack;

    public bool RequiresPrescription { get; set; }

    /// <summary>Price excluding VAT.</summary>
    public decimal SellPrice { get; set; }

    /// <summary>Rate applied to SellPrice for the counter price, as a fraction: 0.18 for 18%.</summary>
    public decimal VatRate { get; set; }

    public int OnHandQuantity { get; set; }

    public string SellUnit { get; set; } = "";

    /// <summary>Units per pack.</summary>
    public int UnitsPerPack { get; set; } = 1;

    public string? StorageLocation { get; set; }
    public string? StandardPosology { get; set; }

    /// <summary>Covered by the AMO health insurance.</summary>
    public bool CoveredByAmo { get; set; }

    /// <summary>Cannot be returned.</summary>
    public bool NotReturnable { get; set; }

    /// <summary>AMO reimbursable base. Without one the insurer cannot reimburse.</summary>
    public decimal? AmoReimbursementBase { get; set; }

    /// <summary>
    /// The nullable comparison is false when the base is null, so a missing base means no AMO base.
    /// </summary>
    [JsonIgnore]
    public bool HasAmoBase => CoveredByAmo && !string.IsNullOrWhiteSpace(AmoCode) && AmoReimbursementBase > 0m;

    public string? AmoCode { get; set; }
    public bool IsActive { get; set; }

    /// <summary>
    /// The next lot's code and expiry date drive NextLotExpiresSoon, NextLotText and HasNextLot
    /// below.
    /// </summary>
    public string? NextLotCode { get; set; }
    public DateOnly? NextLotExpiresOn { get; set; }

    /// <summary>
    /// Compares against today's local date. An already-passed date gives a negative difference and
    /// counts as expiring soon.
    /// </summary>
    [JsonIgnore]
    public bool NextLotExpiresSoon => NextLotExpiresOn is { } d
        && d.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber < 90;

    /// <summary>
    /// With only a code, the text is "Lot " plus the code. With neither a code nor a date it is
    /// empty, which makes HasNextLot false.
    /// </summary>
    [JsonIgnore]
    public string NextLotText => NextLotExpiresOn is { } d
        ? $"{(string.IsNullOrWhiteSpace(NextLotCode) ? "" : $"Lot {NextLotCode}, ")}périme le {d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}"
        : string.IsNullOrWhiteSpace(NextLotCode) ? "" : $"Lot {NextLotCode}";

    [JsonIgnore]
    public bool HasNextLot => NextLotText.Length > 0;

    /// <summary>Counter price, tax-included, rounded to a whole unit.</summary>
    public decimal PriceTtc => decimal.Round(SellPrice * (1m + VatRate), 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Shows the rounded PriceTtc. For example, SellPrice 2125 at VatRate 0.18 gives 2507.5, shown
    /// as 2508 because midpoints round away from zero.
    /// </summary>
    [JsonIgnore]
    public string PriceText => Services.Money.WithUnit(PriceTtc);
}
