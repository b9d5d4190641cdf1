/*
 * Screen defined in markup; the constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>Échéancier : segments et lots.</summary>
public partial class ExpiryView : UserControl
{
    public ExpiryView()
    {
        InitializeComponent();
    }
}
