using System.Text;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Code-barres Code 128, jeu B (ASCII imprimable) : le numéro de ticket imprimé
/// en bas du ticket et de l'avoir, relu à la douchette par l'écran de retour.
/// </summary>
public static class Code128
{
    private const int StartB = 104;
    private const int Stop = 106;

    // Largeurs barre/espace de chaque symbole, valeurs 0 à 106 (106 = arrêt, 7 éléments).
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>
    /// Forme imprimable d'un numéro : sans espaces autour, en majuscules ; vide quand
    /// un caractère sort du jeu B ou est « { », l'échappement des ordres ESC/POS.
    /// </summary>
    public static string Normalize(string? ticket)
    {
        var text = (ticket ?? "").Trim().ToUpperInvariant();
        // Only characters from space to tilde map onto set B values 0 to 94. "{" is refused
        // because EscPosData puts "{B" in front of the data and the printer reads "{" as an
        // escape. A refused number yields an empty string, not a partial one.
        return text.All(c => c is >= ' ' and <= '~' and not '{') ? text : "";
    }

    /// <summary>Largeurs barre, espace, barre… du départ B, des données, du contrôle modulo 103 et de l'arrêt.</summary>
    public static IReadOnlyList<int> Widths(string data)
    {
        var values = new List<int> { StartB };
        var check = StartB;
        for (var i = 0; i < data.Length; i++)
        {
            // Set B value is the character minus a space, so " " gives 0 and "A" gives 33. Data
            // must already be normalized, or the index falls outside Patterns.
            var value = data[i] - ' ';
            values.Add(value);
            // The start symbol weighs 1 and the n-th data character weighs n. For "AB": 104 + 33×1
            // + 34×2 = 205, and 205 % 103 = 102.
            check += value * (i + 1);
        }
        values.Add(check % 103);
        values.Add(Stop);
        // Each digit is a width in modules. A symbol's six digits add up to 11 and the stop's
        // seven add up to 13, which is where TotalModules gets 11 × (length + 2) + 13.
        return values.SelectMany(v => Patterns[v].Select(c => c - '0')).ToList();
    }

    /// <summary>Largeur totale en modules, zones calmes non comprises.</summary>
    public static int TotalModules(string data) => 11 * (data.Length + 2) + 13;

    /// <summary>Octets qui suivent <c>GS k 73 n</c> : le sélecteur du jeu B puis les données.</summary>
    public static byte[] EscPosData(string data) => Encoding.ASCII.GetBytes("{B" + data);

    /// <summary>
    /// Vrai quand le texte saisi ou lu à la douchette désigne ce numéro : une partie du
    /// numéro suffit, sans tenir compte de la casse, des tirets ni des espaces.
    /// </summary>
    public static bool Matches(string number, string text)
    {
        var wanted = Compact(text);
        // An empty search is rejected, because Contains("") would otherwise match every number.
        return wanted.Length > 0 && Compact(number).Contains(wanted, StringComparison.Ordinal);
    }

    /// <summary>
    /// Keeps only upper-cased letters and digits, so "ab-12 3" becomes "AB123".
    /// </summary>
    private static string Compact(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
