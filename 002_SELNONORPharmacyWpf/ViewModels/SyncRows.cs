namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>Une ligne de la liste des ventes en attente.</summary>
public sealed record PendingRow(string Label, string TimeText, int Attempts)
{
    /// <summary>
    /// Zero attempts shows nothing; exactly one uses the singular "essai".
    /// </summary>
    public string AttemptsText => Attempts == 0 ? "" : Attempts == 1 ? "1 essai" : $"{Attempts} essais";
}

/// <summary>Une ligne du diagnostic serveur.</summary>
public sealed record CheckRow(string Id, string Label, string TimeText, string Explanation,
                              string ActionLabel, bool OpensStock)
{
    /// <summary>
    /// Only rows that open the stock get a secondary retry.
    /// </summary>
    public bool HasSecondaryRetry => OpensStock;
}
