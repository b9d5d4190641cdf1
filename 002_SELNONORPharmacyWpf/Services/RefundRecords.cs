using System;
using System.Collections.Generic;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>Selection of one medication line for a return, with its refund per unit.</summary>
public sealed record ReturnChoice(Guid MedicationId, string Name, int Quantity, decimal UnitRefund);

/// <summary>Queued return awaiting replay.</summary>
public sealed record PendingReturn(string SaleId, string IdempotencyKey, string BodyJson, string DisplayJson, string Summary, DateTime CreatedUtc);

/// <summary>One line of the return history.</summary>
public sealed record LocalReturnRow(string Id, string Number, DateTime CreatedLocal, decimal Amount, decimal CreditAmount, string Method, string Reason, string Seller, IReadOnlyList<ReturnChoice> Lines, bool CompletesSale);

/// <summary>Result of a refund attempt: done, rejected, or pending.</summary>
public sealed record RefundOutcome(bool Done, string Message, LocalReturnRow? Return = null, bool Pending = false);
