namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>Un ticket de vente à imprimer ou réimprimer.</summary>
public sealed record ReceiptData(
    string TicketNumber,
    DateTime LocalTime,
    string Seller,
    IReadOnlyList<CounterSaleLine> Lines,
    decimal Total,
    string PaymentLabel,
    decimal Received,
    decimal ChangeDue,
    bool Offline,
    decimal AmoCovered,
    string? AmoPatient,
    string? AmoInsuredNumber);

/// <summary>Un avoir de caisse : le retour, et la vente qu'il reprend.</summary>
public sealed record CreditNoteData(
    string CreditNoteNumber,
    DateTime LocalTime,
    string Seller,
    string TicketNumber,
    string? ServerNumber,
    DateTime SaleLocalTime,
    IReadOnlyList<CounterSaleLine> Lines,
    decimal RefundAmount,
    decimal CreditAmount,
    string RefundMethodLabel,
    string Reason,
    bool CompletesSale);
