using System.Windows;
using System.Windows.Controls;
using SELNONOR.Pharmacy.Wpf.ViewModels;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Écran de connexion.</summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    // Le curseur dans le nom d'utilisateur : on tape sans toucher la souris.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UserNameBox.Focus();
    }

    // Le PasswordBox n'expose pas son mot de passe en liaison : il est passé au modèle de vue ici.
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Copied on every change, so the model always holds the current text. Any other
        // DataContext is ignored.
        if (DataContext is LoginViewModel vm)
        {
            vm.Password = PasswordInput.Password;
        }
    }
}
