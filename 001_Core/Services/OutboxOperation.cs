namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Une opération métier qui n'a pas pu atteindre le serveur (panne réseau, navette
/// fermée). Elle est sauvegardée sur le poste et rejouée à la prochaine connexion.
/// <para>Les opérations ne sont jamais perdues tant que le fichier existe : c'est
/// ce qui autorise de travailler hors ligne.</para>
/// <para>
/// La clé d'idempotence est indispensable : comme l'application ignore si l'envoi
/// avait abouti avant que la connexion ne tombe, le même vente peut parvenir deux
/// fois. Le serveur (<c>IdempotencyMiddleware</c>) rejoue alors la réponse
/// d'origine au lieu de tout facturer une seconde fois — d'où le risque réel de
/// double vente sans elle.
/// </para>
/// </summary>
public sealed class OutboxOperation
{
    /// <summary>Identifiant unique de l'opération dans la file.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Clé d'idempotence du serveur. Toutes les tentatives d'envoi
    /// réutilisent cette valeur : le serveur rejoue sa réponse au premier passage
    /// au lieu de refacturer.</summary>
    public string IdempotencyKey { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Méthode HTTP (POST pour une vente ou un paiement).</summary>
    public string Method { get; set; } = "POST";

    /// <summary>Chemin relatif de l'API, par exemple /api/v1/sale.</summary>
    public string Path { get; set; } = "";

    /// <summary>Corps JSON exact. Le conserver intact avec sa clé d'idempotence
    /// garantit à la fois que le rejeu est identique et qu'il est reconnu comme
    /// une relecture serveur.</summary>
    public string JsonBody { get; set; } = "";

    /// <summary>Libellé lisible, pour informer l'utilisateur.</summary>
    public string Label { get; set; } = "";

    /// <summary>Détail affiché à côté de l'heure d'envoi. Pour une vente, il
    /// contient le montant formaté.</summary>
    public string Detail { get; set; } = "";

    /// <summary>
    /// OutboxQueue stores this in UTC round-trip text, so a value with Kind Local or Unspecified is
    /// converted with ToUniversalTime first.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Each MarkAttempt or MoveToRejected adds one. A fresh operation starts at zero.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// OutboxQueue cuts this to 500 characters when storing it. Null is stored as SQL NULL.
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>Montant utilisé pour le total déjà encaissé affiché dans l'en-tête.
    /// Il reste null pour les opérations qui ne portent pas un encaissement.</summary>
    public decimal? Amount { get; set; }
}
