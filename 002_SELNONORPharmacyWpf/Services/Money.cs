using System.Globalization;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Format monétaire des tickets et écrans comptoir : espace fine insécable en
/// millier, sans décimale (le franc CFA n'a pas de subdivision utilisée). Culture
/// invariante + séparateur de groupe forcé : le ticket ne dépend pas du
/// paramétrage de l'OS de l'officine.
/// </summary>
public static class Money
{
  // Culture fixe partagée (perf : évite le clonage à chaque montant affiché, ce
  // chemin est chaud sur POS et listes). Jamais mutée après construction.
  private static readonly CultureInfo Fcfa = BuildCulture();

  private static CultureInfo BuildCulture()
  {
    // InvariantCulture is read-only, so setting its NumberFormat would throw. The clone is
    // writable.
    var c = (CultureInfo)CultureInfo.InvariantCulture.Clone();
    // A no-break space keeps "1 250" from wrapping across lines on a ticket.
    c.NumberFormat.NumberGroupSeparator = "\u00A0";
    // Only Percent shows decimals: 0.125 gives "12,5 %".
    c.NumberFormat.NumberDecimalSeparator = ",";
    return c;
  }

  /// <summary>1 250 F CFA → « 1 250 ».</summary>
  public static string Amount(decimal value) => value.ToString("N0", Fcfa);

  /// <summary>« 1 250 F CFA ».</summary>
  public static string WithUnit(decimal value) => Amount(value) + "\u00A0F CFA";

  /// <summary>0,15 → « 15 % ».</summary>
  public static string Percent(decimal fraction) => (fraction * 100m).ToString("0.#", Fcfa) + "\u00A0%";
}
