namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Payment methods accepted at the counter.
/// </summary>
public enum CounterPaymentMethod
{
    /// <summary>
    /// Member order fixes the underlying integer values, so reordering changes any stored numeric
    /// values.
    /// </summary>
    Cash,
    OrangeMoney,
    Wave,
    Card,
    /// <summary>
    /// « Crédit Client » — the patient owes the total, which is added to the patient's credit balance.
    /// </summary>
    Credit
}
