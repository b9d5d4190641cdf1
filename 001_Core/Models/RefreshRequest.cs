/*
 * Immutable record wrapping a single refresh token string, compared by value.
 */
namespace SELNONOR.Desktop.Core.Models;

public sealed record RefreshRequest(string RefreshToken);
