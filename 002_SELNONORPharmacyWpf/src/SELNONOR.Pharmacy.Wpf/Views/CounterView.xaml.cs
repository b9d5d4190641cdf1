using System.Windows;
using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Vente au comptoir.</summary>
public partial class CounterView : UserControl
{
    public CounterView()
    {
        InitializeComponent();
    }

    // Une douchette tape là où est le focus : il attend dans la recherche dès l'ouverture de l'écran.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
    }
}
