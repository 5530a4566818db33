using System.Text;

namespace PoolSync.Protocol;

/// <summary>Server metadata; used for version negotiation on connect.</summary>
public sealed record MetaResponse(string ServerVersion, string MinClientVersion);

/// <summary>Standard error body. <c>Code</c> is a machine-readable symbol.</summary>
public sealed record ErrorResponse(string Code, string Message);

/// <summary>Request the Argon2id parameters + salt for a username.</summary>
public sealed record PreloginRequest(string Username);

/// <summary>Argon2id parameters; client and server must agree.</summary>
public sealed record ArgonParams(
    int MemoryKiB,
    int Passes,
    int Parallelism);

/// <summary>Salt (base64) and parameters handed out at prelogin.</summary>
public sealed record PreloginResponse(byte[] Salt, ArgonParams Argon);

/// <summary>Name and platform of a device.</summary>
public sealed record DeviceInfoRequest(string Name, string Platform);

/// <summary>Result of login / refresh (and pairing completion).</summary>
public sealed record Session(
    Guid AccountId,
    Guid DeviceId,
    string AccessToken,
    DateTimeOffset AccessExpiresAt,
    string RefreshToken)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("AccountId = ").Append(AccountId)
            .Append(", DeviceId = ").Append(DeviceId)
            .Append(", AccessToken = ").Append("***")
            .Append(", AccessExpiresAt = ").Append(AccessExpiresAt)
            .Append(", RefreshToken = ").Append("***");
        return true;
    }
}
