using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Médicaments : recherche paginée, en cache hors ligne.</summary>
public partial class MedicationsView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this view has no other code-behind.
    /// </summary>
    public MedicationsView()
    {
        InitializeComponent();
    }
}
