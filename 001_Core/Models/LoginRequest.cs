/*
 * Immutable record holding a user name, password and tenant code together, compared by value.
 */
namespace SELNONOR.Desktop.Core.Models;

public sealed record LoginRequest(string UserName, string Password, string TenantCode);
