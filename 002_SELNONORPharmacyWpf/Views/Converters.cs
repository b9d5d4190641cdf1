using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>
/// Visible quand la valeur « dit oui » : vrai, texte non vide, nombre non nul, objet présent.
/// Avec le paramètre <c>not</c>, l'inverse.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    /// <summary>
    /// Rules: null is no, bool as is, string when non-empty, int when non-zero. Any other object is
    /// yes, so a zero double or long still shows.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var yes = value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            int i => i != 0,
            _ => true,
        };
        // Exact, case-sensitive match on "not"; any other parameter is ignored.
        if (parameter as string == "not")
        {
            yes = !yes;
        }
        // Collapsed rather than Hidden, so a hidden element takes no layout space.
        return yes ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only: nothing is written back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>Vrai quand les deux valeurs liées sont égales (bouton de l'écran courant, filtre actif).</summary>
public sealed class SameValueConverter : IMultiValueConverter
{
    /// <summary>
    /// Needs exactly two values. Equals compares boxed numbers by value, and two nulls count as
    /// equal.
    /// </summary>
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length == 2 && Equals(values[0], values[1]);

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
