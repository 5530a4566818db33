/*
 * Gathers the snake_case error code strings as constants, so every side names each failure with
 * the same text.
 */
namespace PoolSync.Protocol;

/// <summary>Shared API error codes.</summary>
public static class ErrorCodes
{
    /// <summary>
    /// Because these are const, callers compile the text in, so changing a value means rebuilding
    /// every assembly that uses it.
    /// </summary>
    public const string InvalidRequest = "invalid_request";
    public const string InvalidCredentials = "invalid_credentials";
    public const string UsernameTaken = "username_taken";
    public const string QuotaExceeded = "quota_exceeded";
    public const string DeviceLimit = "device_limit";
    public const string RateLimited = "rate_limited";
    public const string DeviceRevoked = "device_revoked";
    public const string TokenReused = "token_reused";
    public const string PairingExpired = "pairing_expired";
    public const string ClientOutdated = "client_outdated";
    public const string CursorExpired = "cursor_expired";
    public const string NetworkError = "network_error";
}
