namespace SELNONOR.Desktop.Core.Services;

/// <summary>Résultat de l'envoi d'une opération : son statut et, sinon envoyée, la raison.</summary>
public sealed record ReplayResult(ReplayStatus Status, string? Error);
