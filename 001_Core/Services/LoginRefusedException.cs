namespace SELNONOR.Desktop.Core.Services;

/// <summary>Connexion refusée : le message est affiché tel quel à l'utilisateur.</summary>
public sealed class LoginRefusedException(string message) : Exception(message);
