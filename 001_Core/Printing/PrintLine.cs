namespace SELNONOR.Desktop.Core.Printing;

/// <summary>Une ligne logique du ticket, indépendante du protocole d'impression.</summary>
public sealed record PrintLine(string Text, bool Bold = false, bool Large = false, bool Center = false)
{
    /// <summary>
    /// Each property takes the same-named constructor value. All three flags default to false,
    /// which gives plain, left-aligned, normal-size text.
    /// </summary>
    public string Text { get; init; } = Text;
    public bool Bold { get; init; } = Bold;
    public bool Large { get; init; } = Large;
    public bool Center { get; init; } = Center;
}
