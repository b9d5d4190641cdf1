using System.Windows;
using SELNONOR.Desktop.Core.Views;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Notifications flottantes, empilées en bas à droite comme sur les sites web.
/// Remplace les <see cref="MessageBox"/> modales ou la couleur d'un bandeau : ces
/// messages s'effacent tout seuls et ne bloquent jamais l'utilisateur.
/// </summary>
public sealed class ToastService
{
    /// <summary>Marge depuis le bord de la zone de travail.</summary>
    private const double Margin = 16;

    /// <summary>Espace entre deux notifications empilées.</summary>
    private const double Gap = 10;

    /// <summary>Nombre maximal affichées en même temps : au-delà, les plus anciennes se retirent.</summary>
    private const int MaxVisible = 5;

    /// <summary>
    /// Only touched on the UI thread: ShowCore runs through the dispatcher, and the window events
    /// fire there.
    /// </summary>
    private readonly List<ToastWindow> _active = new();

    public void Info(string message) => Show(message, ToastKind.Info);

    public void Success(string message) => Show(message, ToastKind.Success);

    public void Error(string message) => Show(message, ToastKind.Error);

    public void Sync(string message) => Show(message, ToastKind.Sync);

    /// <summary>
    /// Autorise les tâches de fond à produire un avis sans avoir à repasser par la
    /// fenêtre principale. La fenêtre est créée et fermée sur le fil d'interface.
    /// </summary>
    public void Show(string message, ToastKind kind)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running Application the message is dropped silently.
        if (dispatcher is null)
            return;

        dispatcher.BeginInvoke(() => ShowCore(message, kind));
    }

    private void ShowCore(string message, ToastKind kind)
    {
        // Plafonne le nombre affiché : à l'ouverture du site en ligne alors que la
        // file locale est longue, l'envoi peut produire beaucoup de notifications.
        // Les plus anciennes cèdent la place aux plus récentes.
        while (_active.Count >= MaxVisible)
            _active[0].Close();

        // Un avertissement ou une panne reste un peu plus longtemps à l'écran qu'une
        // confirmation : il y en a un par envoi en attente et un par échec réseau, et
        // un message de 160 caractères n'a rien à faire dans 4 secondes.
        var duration = kind switch
        {
            ToastKind.Error => TimeSpan.FromSeconds(8),
            ToastKind.Success or ToastKind.Sync => TimeSpan.FromSeconds(5),
            _ => TimeSpan.FromSeconds(4)
        };

        var toast = new ToastWindow(message, kind, duration);
        // Removal followed by Reflow closes the gap the window leaves in the stack.
        toast.Closed += (_, _) =>
        {
            _active.Remove(toast);
            Reflow();
        };

        // ContentRendered est le moment où sa taille réelle est connue : on peut alors
        // l'empiler au-dessus des autres sans chevauchement.
        toast.ContentRendered += (_, _) => Reflow();

        _active.Add(toast);
        toast.Show();
        // Until ContentRendered fires, this layout uses the fallback size below.
        Reflow();
    }

    /// <summary>Repositionne toutes les notifications ouvertes, du bas vers le haut.</summary>
    private void Reflow()
    {
        var area = SystemParameters.WorkArea;
        // Example: a work area bottom of 1040 puts the newest toast's bottom at 1024. At height 76
        // its top is 948, and the next toast's bottom is 938.
        var bottom = area.Bottom - Margin;

        // Du bas vers le haut : la plus récente reste au plus près du coin.
        for (var i = _active.Count - 1; i >= 0; i--)
        {
            var toast = _active[i];
            // Before layout the actual size is 0. The 76×360 fallback keeps toasts from stacking
            // on top of each other.
            var h = toast.ActualHeight > 0 ? toast.ActualHeight : 76;
            var w = toast.ActualWidth > 0 ? toast.ActualWidth : 360;

            toast.Left = area.Right - w - Margin;
            toast.Top = bottom - h;

            bottom = toast.Top - Gap;
        }
    }
}
