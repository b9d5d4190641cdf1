using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// Une ligne du panier de comptoir, avec son unité de vente <em>choisie</em>.
/// <para>
/// On vend le médicament par l'unité qui convient, et le prix suit : <c>Boîte</c> = le prix de la boîte,
/// <c>Plaquette</c> = le prix d'une plaquette, <c>Unité</c> = le prix d'une unité. Le total et la part AMO suivent,
/// pour que ce qu'on annonce au patient soit ce qui est pris.
/// </para>
/// </summary>
public sealed class CounterCartLine : ObservableObject
{
    /// <summary>
    /// Starts at 1, and the Quantity setter never lets it drop below 1.
    /// </summary>
    private SaleUnit _unit;
    private int _quantity = 1;

    public CounterCartLine(MedicationItem medication)
    {
        Medication = medication;
    }

    /// <summary>
    /// Replaced only through Rebind, which also corrects the unit to what the new medication
    /// allows.
    /// </summary>
    public MedicationItem Medication { get; private set; }

    /// <summary>
    /// Remplace le médicament par sa version fraîche et ne conserve, pour l'unité, que ce que le nouveau médicament
    /// permet (la plaquette n'existe que pour un morcelable à plaquette).
    /// </summary>
    public void Rebind(MedicationItem fresh)
    {
        Medication = fresh;

        // The order matters. A lost blister first falls back to Unit if the medication still
        // breaks, or to Pack if not. The next check then forces Pack on any non-breakable
        // medication, whatever the unit was.
        if (_unit == SaleUnit.Blister && !fresh.HasBlister)
            _unit = fresh.IsBreakable ? SaleUnit.Unit : SaleUnit.Pack;

        if (!fresh.IsBreakable)
            _unit = SaleUnit.Pack;

        // An empty property name tells WPF that every property changed. That is needed because the
        // fields are set directly and every derived value depends on Medication.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Nom de base, sans précision d'unité (dénomination et dosage).</summary>
    public string BaseName => string.IsNullOrWhiteSpace(Medication.Dosage)
        ? Medication.CommercialName
        : $"{Medication.CommercialName} {Medication.Dosage}";

    /// <summary>Nom affiché : l'unité de vente y figure, pour qu'on lise d'un coup d'œil ce qui est mis en boîte.</summary>
    public string Name => !Medication.IsBreakable
        ? BaseName
        : Unit switch
        {
            SaleUnit.Pack => $"{BaseName} (boîte de {Medication.UnitsPerPack})",
            SaleUnit.Blister => $"{BaseName} (plaquette de {Medication.UnitsPerBlister})",
            _ => $"{BaseName} (à l'unité)",
        };

    /// <summary>Le médicament se fractionne-t-il, donc peut-il se vendre à l'unité ?</summary>
    public bool IsBreakable => Medication.IsBreakable;

    public SaleUnit Unit
    {
        get => _unit;
        set
        {
            // Asking for a blister on a medication without one silently gives Unit. If the line is
            // already at Unit, nothing is raised.
            if (value == SaleUnit.Blister && !Medication.HasBlister)
                value = SaleUnit.Unit;

            if (!SetProperty(ref _unit, value))
                return;

            // Every property derived from the unit must be raised here, or the view keeps showing
            // the old price and name.
            OnPropertyChanged(nameof(ByPack));
            OnPropertyChanged(nameof(ByBlister));
            OnPropertyChanged(nameof(IsUnit));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(UnitPriceText));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalText));
        }
    }

    public bool ByPack => _unit == SaleUnit.Pack;

    public bool ByBlister => _unit == SaleUnit.Blister;

    public bool IsUnit => _unit == SaleUnit.Unit;

    /// <summary>La plaquette n'existe que pour un morcelable au conditionnement renseigné.</summary>
    public bool HasBlister => Medication.HasBlister;

    /// <summary>L'unité suivante à proposer, pour passer d'une unité à l'autre sans menu.</summary>
    public SaleUnit NextUnit => _unit switch
    {
        SaleUnit.Pack => Medication.HasBlister ? SaleUnit.Blister : SaleUnit.Unit,
        SaleUnit.Blister => SaleUnit.Unit,
        _ => SaleUnit.Pack,
    };

    /// <summary>
    /// Combien d'unités élémentaires vaut la quantité prise. Multiplicateur commun du prix et du total, c'est ce qui les
    /// garde alignés quelle que soit l'unité.
    /// </summary>
    public int UnitsPerQuantity => !Medication.IsBreakable
        ? 1
        : _unit switch
        {
            SaleUnit.Pack => Medication.UnitsPerPack,
            SaleUnit.Blister when Medication.HasBlister => Medication.UnitsPerBlister!.Value,
            _ => 1,
        };

    /// <summary>Prix de l'unité de vente choisie : la boîte, la plaquette, ou l'unité.</summary>
    public decimal UnitPrice => Medication.PriceTtc * UnitsPerQuantity;

    public string UnitPriceText => !Medication.IsBreakable
        ? Money.WithUnit(UnitPrice)
        : _unit switch
        {
            SaleUnit.Pack => Money.WithUnit(UnitPrice) + " la boîte",
            SaleUnit.Blister => Money.WithUnit(UnitPrice) + " la plaquette",
            _ => Money.WithUnit(UnitPrice) + " l'unité",
        };

    public int Quantity
    {
        get => _quantity;
        set
        {
            // Zero or a negative value is stored as 1. If the stored value does not change, for
            // example 0 while already at 1, the totals are not raised.
            if (SetProperty(ref _quantity, Math.Max(1, value)))
            {
                OnPropertyChanged(nameof(LineTotal));
                OnPropertyChanged(nameof(LineTotalText));
            }
        }
    }

    /// <summary>
    /// Example: PriceTtc 2.50 sold by the box of 30 gives a UnitPrice of 75.00. With Quantity 2 the
    /// line total is 150.00.
    /// </summary>
    public decimal LineTotal => UnitPrice * Quantity;

    public string LineTotalText => Money.WithUnit(LineTotal);

    /// <summary>Le médicament ouvre-t-il droit à l'AMO ? Sinon la part reste à zéro.</summary>
    public bool IsAmoCovered => Medication.HasAmoBase;

    /// <summary>
    /// Part AMO de la ligne : la base unitaire × la quantité × les unités élémentaires, plafonnée au total de la
    /// ligne, puis arrondie à l'entier le plus proche. Nulle tant que le médicament n'ouvre pas droit à l'AMO.
    /// </summary>
    public decimal AmoShare => Medication.HasAmoBase
        ? Math.Round(
            Math.Min(
                Medication.AmoReimbursementBase!.Value * Quantity * UnitsPerQuantity,
                LineTotal),
            0, MidpointRounding.AwayFromZero)
        : 0m;
}
