using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SELNONOR.Desktop.Core.Mvvm;

/// <summary>
/// Base des modèles de vue : notifie l'affichage quand une propriété change.
/// Un nom vide (<c>string.Empty</c>) rafraîchit toutes les liaisons.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Affecte le champ et notifie, seulement si la valeur change.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equality uses the default comparer for T, so a record or string with equal content
        // raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        // The field is already assigned when handlers run, so they read the new value.
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
