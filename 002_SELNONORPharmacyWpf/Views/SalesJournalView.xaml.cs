using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Ventes du poste : les ventes locales des 7 derniers jours.</summary>
public partial class SalesJournalView : UserControl
{
    public SalesJournalView()
    {
        // InitializeComponent loads the XAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
