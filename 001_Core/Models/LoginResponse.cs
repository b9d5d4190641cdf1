/*
 * Server reply to login or refresh, stored in the session and cached offline.
 */
namespace SELNONOR.Desktop.Core.Models;

public sealed record LoginResponse(
    string AccessToken,
    string? RefreshToken,
    string? UserId,
    string? DisplayName,
    string TenantCode,
    string[]? Permissions);
