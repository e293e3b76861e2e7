/*
 * Immutable records for logging in, receiving a token with its UTC expiry, and changing a
 * password.
 */
namespace Ponto.Shared;

public record LoginRequest(string Username, string Password);
public record LoginResponse(string Token, DateTime ExpiresUtc);

public record ChangePasswordRequest(string CurrentPassword, string NewPassword);
