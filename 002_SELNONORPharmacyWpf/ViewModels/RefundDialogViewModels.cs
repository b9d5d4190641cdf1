using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// A refund instrument. <paramref name="Value"/> is the payment method,
/// <paramref name="Label"/> is what the dialog shows.
/// </summary>
public sealed record RefundMethodOption(CounterPaymentMethod Value, string Label);

/// <summary>
/// One refund note row with its own return quantity. <see cref="CanEdit"/> is false for a
/// line that cannot be returned at all, and the row is then shown dimmed.
/// </summary>
public sealed class ReturnLineViewModel : ObservableObject
{
    private readonly Action _changed;
    private int _quantity;

    public ReturnLineViewModel(ReturnPreviewLine line, int unitsPerCounterUnit, Action changed)
    {
        _changed = changed;
        MedicationId = line.MedicationId;
        Name = line.Name;
        Sold = line.SoldQuantity;
        AlreadyReturned = line.ReturnedQuantity;
        Returnable = line.ReturnableQuantity;
        UnitRefund = line.UnitRefund;
        NotReturnable = line.NotReturnable;
        // The hint stays empty for one unit per box, so SoldText then adds no parentheses.
        UnitsHint = unitsPerCounterUnit > 1 ? $"1 boîte = {unitsPerCounterUnit} unités" : "";

        // Both can-execute checks read Quantity, so the setter re-raises them on every change.
        IncreaseCommand = new RelayCommand(
            _ => Quantity++,
            _ => CanEdit && Quantity < Returnable);
        DecreaseCommand = new RelayCommand(
            _ => Quantity--,
            _ => CanEdit && Quantity > 0);
    }

    public Guid MedicationId { get; }
    public string Name { get; }
    public int Sold { get; }
    public int AlreadyReturned { get; }
    public int Returnable { get; }
    public decimal UnitRefund { get; }
    public bool NotReturnable { get; }
    public string UnitsHint { get; }

    /// <summary>False for a row the return rule cannot accept at all: blocked, or already fully returned.</summary>
    public bool CanEdit => !NotReturnable && Returnable > 0;

    /// <summary>True for a row that cannot be returned.</summary>
    public bool IsDimmed => !CanEdit;
    public string SoldText
    {
        get
        {
            var s = $"Vendu\u00A0: {Sold} unité(s)";
            if (AlreadyReturned > 0) s += $", déjà repris\u00A0: {AlreadyReturned}";
            return UnitsHint.Length > 0 ? $"{s} ({UnitsHint})" : s;
        }
    }

    /// <summary>
    /// A blocked medication shows its blocked message even when it is also fully returned.
    /// </summary>
    public string StatusText =>
        !NotReturnable
            ? (Returnable > 0 ? "" : "Déjà entièrement repris.")
            : "Ne pas reprendre en retour (case cochée sur la fiche du médicament).";

    public int Quantity
    {
        get => _quantity;
        set
        {
            // Rows that cannot be edited always hold 0. Otherwise the value is clamped to
            // 0..Returnable, so with Returnable 4 a typed 9 stores 4 and -2 stores 0.
            var clamped = CanEdit ? Math.Clamp(value, 0, Returnable) : 0;
            if (SetProperty(ref _quantity, clamped))
            {
                // AmountText is derived from Quantity, so SetProperty does not raise it by itself.
                OnPropertyChanged("AmountText");
                IncreaseCommand.RaiseCanExecuteChanged();
                DecreaseCommand.RaiseCanExecuteChanged();
                // The owner is notified only when the stored quantity actually changes, after this
                // row's own notifications.
                _changed();
            }
            else if (clamped != value)
            {
                // An out-of-range value clamps to the current one, so SetProperty stays
                // silent and a TextBox with UpdateSourceTrigger=PropertyChanged would keep
                // the typed value. Re-raise PropertyChanged so the binding re-reads the property.
                OnPropertyChanged("Quantity");
            }
        }
    }

    /// <summary>
    /// The returned units priced. The unit price may carry decimals, so the
    /// displayed amount is rounded to the whole unit.
    /// </summary>
    public decimal Amount => Quantity * UnitRefund;

    /// <summary>
    /// Rounding happens only here, for display; Amount keeps full precision. For example, 3 × 12.5
    /// = 37.5 shows as 38.
    /// </summary>
    public string AmountText => Money.WithUnit(decimal.Round(Amount, 0, MidpointRounding.AwayFromZero));

    public RelayCommand IncreaseCommand { get; }
    public RelayCommand DecreaseCommand { get; }
    public string QuantityLabel => $"Quantité reprise de {Name}, {Returnable} au plus";
}
