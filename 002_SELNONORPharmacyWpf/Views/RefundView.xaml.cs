using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Retour / annulation d'une vente du poste.</summary>
public partial class RefundView : UserControl
{
    public RefundView()
    {
        // InitializeComponent loads the XAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
