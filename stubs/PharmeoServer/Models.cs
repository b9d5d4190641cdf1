// Stand-in for the Pharméo server: the seed data read from pharmeo-data.json, and the JSON shapes the program sends and reads.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PharmeoServer;

// ---- Seed data (pharmeo-data.json), live state of the instance once loaded ----

public sealed class SeedData
{
    public string TenantCode { get; set; } = "";
    public int ReturnWindowDays { get; set; } = 7;
    public int AccessTokenMinutes { get; set; } = 60;
    public OfficineInfo Officine { get; set; } = new(null, null, null, null, null, null, null, null);
    public List<StaffUser> Users { get; set; } = [];
    public List<Medication> Medications { get; set; } = [];
    public List<Patient> Patients { get; set; } = [];
    public List<InteractionRule> Interactions { get; set; } = [];

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Reads the file; lot expiries are given in days from <paramref name="today"/>, so the buckets stay put.</summary>
    public static SeedData Load(string path, DateOnly today)
    {
        var data = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException($"{path}: données vides.");
        foreach (var lot in data.Medications.SelectMany(m => m.Lots))
        {
            lot.ExpiresOn = today.AddDays(lot.ExpiresInDays);
        }
        return data;
    }
}

public sealed record OfficineInfo(
    string? LegalName, string? TradeName, string? AddressLine1, string? Commune, string? City, string? Phone,
    string? TaxNumberNif, string? TradeRegisterRccm);

public sealed record StaffUser(Guid Id, string UserName, string Password, string DisplayName, string[] Permissions);

/// <summary>A product of the catalogue; <paramref name="SellPrice"/> is the price of one elementary unit, excluding VAT.</summary>
public sealed record Medication(
    Guid Id, string CommercialName, string Inn, string Dosage, string? EanCode, string AtcCode, int UnitsPerPack, int? UnitsPerBlister,
    bool RequiresPrescription, decimal SellPrice, decimal VatRate, string SellUnit, string? StorageLocation, string? StandardPosology,
    bool CoveredByAmo, string? AmoCode, decimal? AmoReimbursementBase, bool NotReturnable, bool IsActive, List<Lot> Lots)
{
    public int OnHand => Lots.Sum(l => l.Quantity);

    /// <summary>Counter price of one unit, rounded as the program's MedicationItem.PriceTtc does.</summary>
    public decimal PriceTtc => decimal.Round(SellPrice * (1m + VatRate), 0, MidpointRounding.AwayFromZero);

    public string Label => string.IsNullOrWhiteSpace(Dosage) ? CommercialName : $"{CommercialName} {Dosage}";

    /// <summary>Lots holding stock, earliest expiry first: the order stock leaves in.</summary>
    public IEnumerable<Lot> InStock() => Lots.Where(l => l.Quantity > 0).OrderBy(l => l.ExpiresOn);
}

public sealed record Lot(Guid Id, string LotNumber, int ExpiresInDays, int Quantity, decimal UnitCost)
{
    public int Quantity { get; set; } = Quantity;
    [JsonIgnore] public DateOnly ExpiresOn { get; set; }
}

/// <summary>A patient, in the shape of the program's PatientItem.</summary>
public sealed record Patient(
    Guid Id, string FirstName, string LastName, string? PhoneNumber, decimal CreditBalance, bool IsActive, Guid? InsurerId,
    string? InsuredNumber, decimal? AmoCoverageRate, decimal? CreditLimit)
{
    public decimal CreditBalance { get; set; } = CreditBalance;
}

/// <summary>A row of the interaction table; an ATC code matches every code it starts.</summary>
public sealed record InteractionRule(string AtcA, string AtcB, DrugInteractionSeverity Severity, string Description, string Advice);

public enum DrugInteractionSeverity
{
    ToTakeIntoAccount = 0,
    PrecautionForUse = 1,
    Disadvised = 2,
    Contraindication = 3,
}

// ---- Bodies the program sends ----

public sealed record LoginBody(string? UserName, string? Password, string? TenantCode);

public sealed record RefreshBody(string? RefreshToken);

public sealed record InteractionBody(Guid[]? MedicationIds);

public sealed record SaleLineBody(Guid MedicationId, int Quantity, decimal UnitPrice);

public sealed record PaymentBody(string? Method, decimal Amount, string? Reference);

public sealed record SaleBody(Guid? CustomerId, string? DiscountReason, bool Offline, SaleLineBody[]? Lines, PaymentBody[]? Payments, bool AmoPrescription);

public sealed record ReturnBody(string? Reason, string? Method, ReturnLineDto[]? Lines, Guid? SessionId);

// ---- Answers the program reads ----

public sealed record LoginAnswer(string AccessToken, string RefreshToken, string UserId, string DisplayName, string TenantCode, string[] Permissions);

public sealed record Paged<T>(T[] Items, int Page, int PageSize, long TotalCount, int TotalPages);

public sealed record MedicationItem(
    Guid Id, string CommercialName, string Inn, string Dosage, string? EanCode, int? UnitsPerBlister, bool RequiresPrescription,
    decimal SellPrice, decimal VatRate, int OnHandQuantity, string SellUnit, int UnitsPerPack, string? StorageLocation,
    string? StandardPosology, bool CoveredByAmo, bool NotReturnable, decimal? AmoReimbursementBase, string? AmoCode,
    bool IsActive, string? NextLotCode, DateOnly? NextLotExpiresOn);

public sealed record TopProduct(string CommercialName, int QuantitySold, decimal Revenue);

public sealed record DashboardMetrics(
    int PeriodDays, int SalesCount, decimal Revenue, decimal RevenueExclVat, decimal AverageBasket, decimal ItemsPerSale,
    decimal EstimatedMargin, decimal MarginRate, TopProduct[] TopByRevenue);

public sealed record ExpiryBucket(string Code, int BatchCount, int TotalUnits, decimal ImmobilizedValue);

public sealed record ExpiringBatch(
    Guid BatchId, Guid MedicationId, string MedicationName, string Dosage, string Inn, string LotNumber, DateTime ExpiresOn,
    int DaysToExpiry, int OnHandQuantity, decimal UnitCost, decimal ImmobilizedValue, string BucketCode);

public sealed record ExpiryInsights(DateTime AsOf, ExpiryBucket[] Buckets, ExpiringBatch[] Rows);

public sealed record DetectedInteraction(
    string? LabelA, string? LabelB, string AtcA, string AtcB, DrugInteractionSeverity Severity, string? Description, string? Advice);

public sealed record CreatedSale(Guid SaleId, string Number, decimal Total);

public sealed record ReturnPreviewLine(
    Guid MedicationId, string Name, int SoldQuantity, int ReturnedQuantity, int ReturnableQuantity, decimal UnitRefund, bool NotReturnable);

public sealed record ReturnPreviewItem(Guid ReturnId, string Number, string Reason, DateTime CreatedAt, decimal Amount, decimal CreditAmount, string? Method);

public sealed record ReturnPreview(
    Guid SaleId, string Number, string Status, DateTime SoldAt, DateTime Deadline, bool CanReturn, string? BlockReason,
    decimal Total, decimal PatientAmount, decimal AmoCoveredAmount, decimal RefundedAmount, decimal CreditRemaining,
    decimal OtherRemaining, ReturnPreviewLine[] Lines, ReturnPreviewItem[] Returns, bool HasCustomer, decimal CreditBalance,
    decimal CreditRefundable);

public sealed record ReturnLineDto(Guid MedicationId, int Quantity);

public sealed record ReturnSaleResult(
    Guid ReturnId, string Number, Guid SaleId, string SaleStatus, decimal Amount, decimal CreditAmount, string? Method,
    bool CompletesSale, DateTime CreatedAt, ReturnLineDto[] Lines);
