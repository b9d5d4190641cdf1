using System.Windows;
using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Écran de verrouillage : le vendeur reprend la caisse avec son code à 4 chiffres.</summary>
public partial class LockView : UserControl
{
    public LockView()
    {
        InitializeComponent();
    }

    // Le focus clavier dans l'écran, pour que les chiffres tapés au clavier atteignent ses raccourcis.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus succeeds only if the control is focusable and visible; otherwise keys go
        // elsewhere.
        Focus();
    }
}
