namespace SELNONOR.Desktop.Core.Printing;

/// <summary>
/// Réglages d'impression, édités depuis le poste (onglet Démarrage → Impression).
/// Tout est optionnel : sans imprimante configurée, l'application fonctionne
/// normalement et propose un aperçu du ticket.
/// </summary>
public sealed class PrinterSettings
{
    /// <summary>
    /// Mode d'impression :
    /// - "Windows" : envoi en texte brut vers une imprimante déjà installée
    ///   (pilote Epson, fonctionne sous Windows). C'est le mode normal dès
    ///   qu'<see cref="Name"/> est renseigné.
    /// - "Tcp" : envoi direct au port 9100. Réservé aux imprimantes avec adresse
    ///   IP fixe — en DHCP l'adresse change et l'impression échoue.
    /// - "Auto" (défaut) : choisit automatiquement — imprimante Windows si
    ///   <see cref="Name"/> est renseigné, sinon TCP. C'est le comportement qui
    ///   permet de basculer d'un mode à l'autre en changeant uniquement le nom
    ///   de l'imprimante dans les Paramètres.
    /// </summary>
    public string Mode { get; set; } = "Auto";

    /// <summary>
    /// Imprimante Windows choisie dans la liste des imprimantes installées
    /// (Démarrage → Imprimantes). Sert au mode "Windows", et en "Auto" :
    /// si renseigné, le ticket passe par le pilote Windows au lieu du port 9100.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Largeur du ticket en caractères pour une imprimante réseau directe (ESC/POS).
    /// 32 ou 33 pour du 58 mm, 48 pour du 80 mm.
    /// </summary>
    public int Columns { get; set; } = 32;

    /// <summary>
    /// Largeur du ticket en caractères pour l'impression via le pilote Windows.
    /// </summary>
    public int WindowsColumns { get; set; } = 32;

    /// <summary>
    /// Empty by default, so no header lines are set unless they are configured.
    /// </summary>
    public string[] Header { get; set; } = [];

    /// <summary>
    /// Defaults to a single thank-you line. An empty array means no footer lines at all.
    /// </summary>
    public string[] Footer { get; set; } = ["Merci de votre confiance."];

    /// <summary>
    /// Optional; null means no label name is set.
    /// </summary>
    public string? LabelName { get; set; }

    /// <summary>
    /// Jeu de caractères de l'imprimante, par défaut PC858 Euro — les lettres
    /// accentuées et le symbole € s'impriment correctement d'emblée, sans
    /// configuration. Les ESC/POS consomment les valeurs sur les octets :
    /// ESC t 19 = PC858 pour les Epson TM-T (WPC1252 pour les Star TSP143).
    /// </summary>
    public int CodePage { get; set; } = 19;

    /// <summary>
    /// The default 858 is the PC858 table that the CodePage default of 19 selects. If you change
    /// one of these two values, change the other to match.
    /// </summary>
    public int Encoding { get; set; } = 858;

    /// <summary>
    /// Off by default. It is only set when explicitly enabled.
    /// </summary>
    public bool OpenDrawer { get; set; }
}
