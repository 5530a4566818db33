/*
 * Holds the messages exchanged for registration, login, token refresh and account recovery. Each
 * record defines PrintMembers, which the record's generated ToString calls, so keys and tokens
 * print as "***" while usernames, salts and nested records print normally.
 */
using System.Text;

namespace PoolSync.Protocol;

// Secret members are masked when a message is printed.
public sealed record RegisterRequest(
    string   Username,
    byte[]   Salt,
    ArgonParams Argon,
    byte[] AuthKey,
    byte[] WrappedAccountKey,
    byte[] RecoveryAuthKey,
    byte[] RecoveryWrappedAccountKey,
    DeviceInfoRequest Device)
{
    /// <summary>
    /// This replaces the generated member list, so any member added to the record shows in ToString
    /// only if it is also appended here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Salt is appended as an object, so it prints the array type name rather than its bytes,
        // while Argon and Device print through their own ToString.
        builder.Append("Username = ").Append(Username)
            .Append(", Salt = ").Append(Salt)
            .Append(", Argon = ").Append(Argon)
            .Append(", AuthKey = ").Append("***")
            .Append(", WrappedAccountKey = ").Append("***")
            .Append(", RecoveryAuthKey = ").Append("***")
            .Append(", RecoveryWrappedAccountKey = ").Append("***")
            .Append(", Device = ").Append(Device);
        // Returning true makes ToString add a space before the closing brace.
        return true;
    }
}

public sealed record LoginRequest(
    string Username,
    byte[] AuthKey,
    DeviceInfoRequest Device)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username)
            .Append(", AuthKey = ").Append("***")
            .Append(", Device = ").Append(Device);
        return true;
    }
}

public sealed record LoginResponse(
    Session Session,
    byte[] WrappedAccountKey)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Session prints through its own ToString, so that type decides what it shows.
        builder.Append("Session = ").Append(Session)
            .Append(", WrappedAccountKey = ").Append("***");
        return true;
    }
}

public sealed record RefreshRequest(string RefreshToken)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // Output reads "RefreshRequest { RefreshToken = *** }".
        builder.Append("RefreshToken = ").Append("***");
        return true;
    }
}

public sealed record RecoverStartRequest(
    string Username,
    byte[] RecoveryAuthKey)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Username = ").Append(Username)
            .Append(", RecoveryAuthKey = ").Append("***");
        return true;
    }
}

public sealed record RecoverStartResponse(
    string RecoveryToken,
    byte[] RecoveryWrappedAccountKey)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("RecoveryToken = ").Append("***")
            .Append(", RecoveryWrappedAccountKey = ").Append("***");
        return true;
    }
}

public sealed record RecoverFinishRequest(
    string                 RecoveryToken,
    byte[]                 Salt,
    ArgonParams            Argon,
    byte[]                 AuthKey,
    byte[]                 WrappedAccountKey,
    DeviceInfoRequest      Device)
{
    private bool PrintMembers(StringBuilder builder)
    {
        // RecoveryToken takes the place that Username holds in RegisterRequest.
        builder.Append("RecoveryToken = ").Append("***")
            .Append(", Salt = ").Append(Salt)
            .Append(", Argon = ").Append(Argon)
            .Append(", AuthKey = ").Append("***")
            .Append(", WrappedAccountKey = ").Append("***")
            .Append(", Device = ").Append(Device);
        return true;
    }
}
