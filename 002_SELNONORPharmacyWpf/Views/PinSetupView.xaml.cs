using System.Windows;
using System.Windows.Controls;
using SELNONOR.Pharmacy.Wpf.ViewModels;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Choix du code à 4 chiffres du vendeur.</summary>
public partial class PinSetupView : UserControl
{
    public PinSetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cursor goes to the first code field so the PIN can be typed right away.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PinInput.Focus();
    }

    // Les PasswordBox n'exposent pas leur contenu en liaison : les codes sont passés ici.
    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is PinSetupViewModel vm)
        {
            vm.Pin = PinInput.Password;
        }
    }

    /// <summary>
    /// Each box feeds its own property. Swapping the handlers would make the model compare the
    /// wrong values.
    /// </summary>
    private void OnConfirmChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is PinSetupViewModel vm)
        {
            vm.Confirm = ConfirmInput.Password;
        }
    }
}
