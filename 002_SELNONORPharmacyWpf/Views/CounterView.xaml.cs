using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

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

    // Après un clic, le focus resterait sur le bouton : le scan suivant serait perdu et son Entrée le presserait.
    // Sauf le bouton d'une liste déroulante : lui ôter le focus refermerait la liste aussitôt ouverte.
    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is FrameworkElement { TemplatedParent: ComboBox }) return;
        // Posted at Input priority so the focus moves once the click has been fully handled.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => SearchBox.Focus()));
    }
}
