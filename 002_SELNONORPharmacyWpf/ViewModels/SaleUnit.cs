namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>What is sold on a line.</summary>
public enum SaleUnit
{
    /// <summary>
    /// Member order fixes the underlying integer values, so reordering changes any stored numeric
    /// values.
    /// </summary>
    Pack,
    Blister,
    Unit
}
