using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Envoi des données (F4) : état de la connexion, file d'envoi, opérations refusées.</summary>
public partial class SyncView : UserControl
{
    public SyncView()
    {
        // InitializeComponent loads the XAML layout; without it the view stays empty.
        InitializeComponent();
    }
}
