using System.Globalization;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Money as whole FCFA amounts (decimal, no cents). Never floats anywhere near money; culture-stable formatting.
/// </summary>
public static class Money
{
    private static readonly CultureInfo Fcfa = BuildCulture();

    private static CultureInfo BuildCulture()
    {
        var ci = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        // A non-breaking group separator keeps "15 500" on one line.
        ci.NumberFormat.NumberGroupSeparator = "\u00A0"; // non-breaking space
        ci.NumberFormat.NumberDecimalSeparator = ",";
        return ci;
    }

    /// <summary>Thousands-grouped whole number without the unit (15500 → "15 500").</summary>
    public static string Amount(decimal value) => value.ToString("N0", Fcfa);

    /// <summary>Display form with the unit glued and NON-BREAKING ("15 500 FCFA"): the value and its unit
    /// are one label, never hyphenated across a line.</summary>
    public static string WithUnit(decimal value) => $"{Amount(value)}\u00A0FCFA";

    /// <summary>Parses keypad/manual entry: digits with optional spaces/NBSP/NNBSP or comma/dot (decimals
    /// are rounded away). Null when not a valid non-negative amount.</summary>
    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Strips every space variant Amount or a keyboard may produce, so formatted output parses
        // back; a comma becomes the decimal point.
        var cleaned = text
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace("\u202F", string.Empty, StringComparison.Ordinal)
            .Replace(',', '.');
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            return null;
        }
        // NumberStyles.Number accepts a leading minus, so negatives are rejected only after
        // parsing.
        if (parsed < 0) return null;
        // Default rounding is to even: 2.5 gives 2, 3.5 gives 4.
        return Math.Round(parsed, 0);  // whole amounts only: never carry cents
    }

    /// <summary>"14 h 05", culture-stable with the non-breaking hour separator.</summary>
    public static string Hour(DateTime local)
        => $"{local.Hour.ToString(CultureInfo.InvariantCulture)}\u00A0h\u00A0{local.Minute.ToString("D2", CultureInfo.InvariantCulture)}";
}
