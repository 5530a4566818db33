using Microsoft.AspNetCore.Builder;
using NSec.Cryptography;
using PoolSync.Client.Account;
using PoolSync.Core.Net;
using PoolSync.Protocol;

namespace PoolSync.Tests;

/// <summary>The sync server stand-in, started in process on a free loopback port.</summary>
internal sealed class Server : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Server(WebApplication app, ShiftedTime time)
    {
        _app = app;
        Time = time;
    }

    public ShiftedTime Time { get; }
    /// <summary>
    /// Started on port 0, the server is given a free port, and Urls then holds the real address.
    /// </summary>
    public Uri Uri => new(_app.Urls.First());

    /// <summary>Argon2 as cheap as the client accepts, so the tests stay fast.</summary>
    public static readonly Argon2Parameters Argon = new() { MemorySize = 1024, NumberOfPasses = 1, DegreeOfParallelism = 1 };

    public static async Task<Server> StartAsync()
    {
        var time = new ShiftedTime();
        // The server gets ShiftedTime so a test can move its clock through Offset.
        var app = PoolSync.SyncServer.SyncServer.Create(["--urls", "http://127.0.0.1:0"], time);
        await app.StartAsync();
        return new Server(app, time);
    }

    /// <summary>A device's account, its credentials kept in <paramref name="vault"/>.</summary>
    public ClientAccount Account(string device, MemoryVault? vault = null, string? dir = null)
    {
        dir ??= Fixtures.TempDir();
        return new ClientAccount(vault ?? new MemoryVault(), new AccountFiles(Path.Combine(dir, "state.bin"), []),
            new DeviceInfoRequest(device, "windows"), new SocketsHttpHandler(), Uri, "1.0.0", Argon, RetryPolicy.None);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

internal sealed class ShiftedTime : TimeProvider
{
    public TimeSpan Offset { get; set; }
    /// <summary>
    /// Offset is zero until a test sets it, so the server starts on wall time.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + Offset;
}

/// <summary>The credential vault a caller hands in, kept in memory.</summary>
internal sealed class MemoryVault : ICredentialVault
{
    public StoredCredentials? Saved { get; private set; }
    /// <summary>
    /// Null until Save; Clear brings it back to null.
    /// </summary>
    public StoredCredentials? Load() => Saved;
    public void Save(StoredCredentials credentials) => Saved = credentials;
    public void Clear() => Saved = null;
}
