using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Tableau de bord : indicateurs des 30 derniers jours.</summary>
public partial class DashboardView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this view has no other code-behind.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
