// Stand-in for the PoolSync sync server (the real one, ClientAccount.DefaultServer, can't be had here).
// It serves every route SyncClient calls, in memory, and does the real work: accounts with the keys the
// client derived, rotating tokens, devices, the changeset log with its long-poll, snapshots, storage,
// recovery and pairing. Like the real one, it only ever sees sealed blobs.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using PoolSync.Protocol;

namespace PoolSync.SyncServer;

public static class SyncServer
{
    /// <summary>The server, ready to run; <paramref name="time"/> lets tests move the clock.</summary>
    public static WebApplication Create(string[] args, TimeProvider? time = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var store = new Store(time ?? TimeProvider.System);
        var stopping = app.Lifetime.ApplicationStopping;

        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (Exception e) when (e is ApiError or BadHttpRequestException)
            {
                var error = e as ApiError ?? new ApiError(400, ErrorCodes.InvalidRequest, "Pedido inválido.");
                ctx.Response.StatusCode = error.Status;
                await ctx.Response.WriteAsJsonAsync(new ErrorResponse(error.Code, error.Message), ApiJson.Options);
            }
        });

        app.MapGet(ApiRoutes.Health, () => "ok");
        app.MapGet(ApiRoutes.Meta, () => new MetaResponse("stub", "0.0.0"));
        app.MapPost(ApiRoutes.Prelogin, (PreloginRequest r) => store.Prelogin(r));
        app.MapPost(ApiRoutes.Register, (RegisterRequest r) => store.Register(r));
        app.MapPost(ApiRoutes.Login, (LoginRequest r) => store.Login(r));
        app.MapPost(ApiRoutes.Refresh, (RefreshRequest r) => store.Refresh(r));
        app.MapPost(ApiRoutes.RecoverStart, (RecoverStartRequest r) => store.RecoverStart(r));
        app.MapPost(ApiRoutes.RecoverFinish, (RecoverFinishRequest r) => store.RecoverFinish(r));
        app.MapPost(ApiRoutes.Password, (HttpContext c, ChangePasswordRequest r) => Done(() => store.ChangePassword(c, r)));
        app.MapDelete(ApiRoutes.Account, (HttpContext c, [FromBody] DeleteAccountRequest r) => Done(() => store.DeleteAccount(c, r)));
        app.MapGet(ApiRoutes.AccountStorage, (HttpContext c) => store.Storage(c));
        app.MapGet(ApiRoutes.Devices, (HttpContext c) => store.Devices(c));
        app.MapDelete(ApiRoutes.DeviceTemplate, (HttpContext c, Guid id) => Done(() => store.RemoveDevice(c, id)));
        app.MapPost(ApiRoutes.Changesets, (HttpContext c, PushChangesetRequest r) => store.Push(c, r));
        app.MapGet(ApiRoutes.Changesets, (HttpContext c, long after, int limit) => store.Page(c, after, limit));
        app.MapGet(ApiRoutes.Changesets + "/wait", async (HttpContext c, long after) =>
            await store.WaitAsync(c, after, stopping) is { } page ? Results.Ok(page) : Results.NoContent());
        app.MapPut(ApiRoutes.Snapshots, (HttpContext c, SnapshotDto r) => Done(() => store.PutSnapshot(c, r)));
        app.MapGet(ApiRoutes.LatestSnapshot, (HttpContext c) =>
            store.LatestSnapshot(c) is { } s ? Results.Ok(s) : Results.NotFound());
        app.MapPost(ApiRoutes.Pairing, (HttpContext c, CreatePairingRequest r) => store.CreatePairing(c, r));
        app.MapGet(ApiRoutes.Pairing + "/{id:guid}", (HttpContext c, Guid id) => store.PairingStatus(c, id));
        app.MapPost(ApiRoutes.Pairing + "/{id:guid}/claim", (Guid id, ClaimPairingRequest r) => Done(() => store.Claim(id, r)));
        app.MapPost(ApiRoutes.Pairing + "/{id:guid}/approve", (HttpContext c, Guid id, ApprovePairingRequest r) => Done(() => store.Approve(c, id, r)));
        app.MapPost(ApiRoutes.Pairing + "/{id:guid}/reject", (HttpContext c, Guid id) => Done(() => store.Reject(c, id)));
        app.MapPost(ApiRoutes.Pairing + "/{id:guid}/result", (Guid id, PairingResultRequest r) => store.PairingResult(id, r));
        return app;
    }

    private static IResult Done(Action action)
    {
        action();
        return Results.NoContent();
    }
}

/// <summary>An error answered as <see cref="ErrorResponse"/>.</summary>
internal sealed class ApiError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>Everything the server keeps, behind one lock.</summary>
internal sealed class Store(TimeProvider time)
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(5);
    private static readonly ArgonParams DefaultArgon = new(64 * 1024, 3, 1);
    private const string Approved = "approved";

    private readonly Lock _lock = new();
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, Account> _accounts = new();
    private readonly Dictionary<string, Device> _access = new();
    private readonly Dictionary<string, Device> _refresh = new();
    private readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _recoveries = new();
    private readonly Dictionary<Guid, Pairing> _pairings = new();

    private sealed class Account(string username)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Username { get; } = username;
        public byte[] Salt = [];
        public ArgonParams Argon = DefaultArgon;
        public byte[] AuthKey = [], WrappedKey = [], RecoveryAuthKey = [], RecoveryWrappedKey = [];
        public List<Device> Devices { get; } = [];
        public List<ChangesetDto> Changesets { get; } = [];
        public SnapshotDto? Snapshot;
        public TaskCompletionSource Pushed = NewSignal();
        public long Used => Changesets.Sum(c => (long)c.Blob.Length) + (Snapshot?.Blob.Length ?? 0);
    }

    private sealed class Device(Account account, DeviceInfoRequest info, DateTimeOffset now)
    {
        public Account Account { get; } = account;
        public Guid Id { get; } = Guid.NewGuid();
        public DeviceInfoRequest Info { get; } = info;
        public DateTimeOffset CreatedAt { get; } = now;
        public DateTimeOffset? LastSeenAt;
        public bool Revoked;
        public string Access = "", Refresh = "";
        public DateTimeOffset AccessExpires;
    }

    private sealed class Pairing(Account account, byte[] verifier, DateTimeOffset expires)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Account Account { get; } = account;
        public byte[] Verifier { get; } = verifier;
        public DateTimeOffset Expires { get; } = expires;
        public string Status = PoolSync.Protocol.PairingStatus.Pending;
        public DeviceInfoRequest? Device;
        public byte[]? ClaimTokenHash, SealedKey;
    }

    private DateTimeOffset Now => time.GetUtcNow();

    // ---------- accounts ----------

    public PreloginResponse Prelogin(PreloginRequest r)
    {
        var user = Username(r.Username);
        lock (_lock)
        {
            if (_accounts.TryGetValue(user, out var a)) return new PreloginResponse(a.Salt, a.Argon);
        }
        // The same answer every time for an unknown name, so it can't be told apart from a real one.
        return new PreloginResponse(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(user))[..ArgonLimits.SaltSize], DefaultArgon);
    }

    public Session Register(RegisterRequest r)
    {
        var user = Username(r.Username);
        Require(r.Salt, r.AuthKey, r.WrappedAccountKey, r.RecoveryAuthKey, r.RecoveryWrappedAccountKey);
        lock (_lock)
        {
            if (_accounts.ContainsKey(user)) throw new ApiError(409, ErrorCodes.UsernameTaken, "Este usuário já existe.");
            var account = new Account(user)
            {
                Salt = r.Salt, Argon = r.Argon ?? DefaultArgon, AuthKey = r.AuthKey, WrappedKey = r.WrappedAccountKey,
                RecoveryAuthKey = r.RecoveryAuthKey, RecoveryWrappedKey = r.RecoveryWrappedAccountKey,
            };
            _accounts[user] = account;
            return NewDevice(account, r.Device);
        }
    }

    public LoginResponse Login(LoginRequest r)
    {
        var user = Username(r.Username);
        lock (_lock)
        {
            if (!_accounts.TryGetValue(user, out var account) || !Same(account.AuthKey, r.AuthKey)) throw BadCredentials();
            return new LoginResponse(NewDevice(account, r.Device), account.WrappedKey);
        }
    }

    public Session Refresh(RefreshRequest r)
    {
        lock (_lock)
        {
            if (r.RefreshToken is null || !_refresh.TryGetValue(r.RefreshToken, out var device)) throw BadCredentials();
            if (device.Revoked) throw Revoked();
            return NewSession(device);
        }
    }

    public RecoverStartResponse RecoverStart(RecoverStartRequest r)
    {
        var user = Username(r.Username);
        lock (_lock)
        {
            if (!_accounts.TryGetValue(user, out var account) || !Same(account.RecoveryAuthKey, r.RecoveryAuthKey))
                throw BadCredentials();
            var token = Token();
            _recoveries[token] = (account, Now + PairingLifetime);
            return new RecoverStartResponse(token, account.RecoveryWrappedKey);
        }
    }

    public Session RecoverFinish(RecoverFinishRequest r)
    {
        Require(r.Salt, r.AuthKey, r.WrappedAccountKey);
        lock (_lock)
        {
            if (r.RecoveryToken is null || !_recoveries.Remove(r.RecoveryToken, out var recovery) || recovery.Expires < Now)
                throw BadCredentials();
            var account = recovery.Account;
            (account.Salt, account.Argon, account.AuthKey, account.WrappedKey) = (r.Salt, r.Argon ?? DefaultArgon, r.AuthKey, r.WrappedAccountKey);
            return NewDevice(account, r.Device);
        }
    }

    public void ChangePassword(HttpContext c, ChangePasswordRequest r)
    {
        Require(r.Salt, r.AuthKey, r.WrappedAccountKey);
        lock (_lock)
        {
            var account = Auth(c).Account;
            if (!Same(account.AuthKey, r.CurrentAuthKey)) throw BadCredentials();
            (account.Salt, account.Argon, account.AuthKey, account.WrappedKey) = (r.Salt, r.Argon ?? DefaultArgon, r.AuthKey, r.WrappedAccountKey);
        }
    }

    public void DeleteAccount(HttpContext c, [FromBody] DeleteAccountRequest r)
    {
        lock (_lock)
        {
            var account = Auth(c).Account;
            if (!Same(account.AuthKey, r.AuthKey)) throw BadCredentials();
            _accounts.Remove(account.Username);
            foreach (var device in account.Devices) Forget(device);
            account.Pushed.TrySetResult();
        }
    }

    public StorageResponse Storage(HttpContext c)
    {
        lock (_lock) return new StorageResponse(Auth(c).Account.Used, ApiLimits.AccountQuotaBytes);
    }

    // ---------- devices ----------

    public IReadOnlyList<DeviceDto> Devices(HttpContext c)
    {
        lock (_lock)
        {
            var me = Auth(c);
            return me.Account.Devices.Where(d => !d.Revoked)
                .Select(d => new DeviceDto(d.Id, d.Info.Name, d.Info.Platform, d.CreatedAt, d.LastSeenAt, d == me))
                .ToList();
        }
    }

    public void RemoveDevice(HttpContext c, Guid id)
    {
        lock (_lock)
        {
            var device = Auth(c).Account.Devices.FirstOrDefault(d => d.Id == id && !d.Revoked)
                ?? throw new ApiError(404, ErrorCodes.InvalidRequest, "Aparelho não encontrado.");
            device.Revoked = true;
        }
    }

    private Session NewDevice(Account account, DeviceInfoRequest? info)
    {
        if (info?.Name is null || info.Platform is null) throw Invalid();
        if (account.Devices.Count(d => !d.Revoked) >= ApiLimits.MaxDevices)
            throw new ApiError(403, ErrorCodes.DeviceLimit, "A conta chegou ao limite de aparelhos.");
        var device = new Device(account, info, Now);
        account.Devices.Add(device);
        return NewSession(device);
    }

    /// <summary>New access and refresh tokens; the old ones stop working.</summary>
    private Session NewSession(Device device)
    {
        Forget(device);
        (device.Access, device.Refresh, device.AccessExpires) = (Token(), Token(), Now + AccessLifetime);
        _access[device.Access] = device;
        _refresh[device.Refresh] = device;
        return new Session(device.Account.Id, device.Id, device.Access, device.AccessExpires, device.Refresh);
    }

    private void Forget(Device device)
    {
        _access.Remove(device.Access);
        _refresh.Remove(device.Refresh);
    }

    /// <summary>The device behind the bearer token; call under the lock.</summary>
    private Device Auth(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
        if (!_access.TryGetValue(token, out var device)) throw BadCredentials();
        if (device.Revoked) throw Revoked();
        if (device.AccessExpires <= Now) throw new ApiError(401, ErrorCodes.InvalidCredentials, "Sessão expirada.");
        device.LastSeenAt = Now;
        return device;
    }

    // ---------- changesets and snapshots ----------

    public PushChangesetResponse Push(HttpContext c, PushChangesetRequest r)
    {
        if (r.Blob is null || r.Id == Guid.Empty) throw Invalid();
        if (r.Blob.Length > ApiLimits.MaxChangesetBytes + 1024) throw new ApiError(413, ErrorCodes.InvalidRequest, "Pacote grande demais.");
        lock (_lock)
        {
            var me = Auth(c);
            var account = me.Account;
            if (account.Changesets.FirstOrDefault(x => x.Id == r.Id) is { } known) return new PushChangesetResponse(known.Seq);
            if (account.Used + r.Blob.Length > ApiLimits.AccountQuotaBytes)
                throw new ApiError(403, ErrorCodes.QuotaExceeded, "O espaço da conta acabou.");
            var seq = account.Changesets.Count + 1L;
            account.Changesets.Add(new ChangesetDto(seq, r.Id, me.Id, r.Blob));
            account.Pushed.TrySetResult();
            account.Pushed = NewSignal();
            return new PushChangesetResponse(seq);
        }
    }

    public ChangesetPage Page(HttpContext c, long after, int limit)
    {
        if (after < 0 || limit < 1) throw Invalid();
        lock (_lock) return Page(Auth(c).Account, after, Math.Min(limit, ApiLimits.PageLimit));
    }

    private static ChangesetPage Page(Account account, long after, int limit)
    {
        var items = account.Changesets.Skip((int)Math.Min(after, account.Changesets.Count)).Take(limit).ToList();
        return new ChangesetPage(items, after + items.Count < account.Changesets.Count);
    }

    /// <summary>Held until something lands after <paramref name="after"/>; null when the wait runs out.</summary>
    public async Task<ChangesetPage?> WaitAsync(HttpContext c, long after, CancellationToken stopping)
    {
        if (after < 0) throw Invalid();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(c.RequestAborted, stopping);
        cts.CancelAfter(ApiLimits.LongPollTimeout);
        while (true)
        {
            Task pushed;
            lock (_lock)
            {
                var account = Auth(c).Account;
                var page = Page(account, after, ApiLimits.PageLimit);
                if (page.Items.Count > 0) return page;
                pushed = account.Pushed.Task;
            }
            try { await pushed.WaitAsync(cts.Token); }
            catch (OperationCanceledException) { return null; }
        }
    }

    public void PutSnapshot(HttpContext c, SnapshotDto r)
    {
        if (r.Blob is null || r.Blob.Length > ApiLimits.MaxSnapshotBytes) throw Invalid();
        lock (_lock)
        {
            var account = Auth(c).Account;
            if (r.UpToSeq < 0 || r.UpToSeq > account.Changesets.Count) throw Invalid();
            if (account.Used - (account.Snapshot?.Blob.Length ?? 0) + r.Blob.Length > ApiLimits.AccountQuotaBytes)
                throw new ApiError(403, ErrorCodes.QuotaExceeded, "O espaço da conta acabou.");
            if (account.Snapshot is null || r.UpToSeq >= account.Snapshot.UpToSeq) account.Snapshot = r;
        }
    }

    public SnapshotDto? LatestSnapshot(HttpContext c)
    {
        lock (_lock) return Auth(c).Account.Snapshot;
    }

    // ---------- pairing ----------

    public CreatePairingResponse CreatePairing(HttpContext c, CreatePairingRequest r)
    {
        if (r.ProofVerifier is not { Length: 32 }) throw Invalid();
        lock (_lock)
        {
            var pairing = new Pairing(Auth(c).Account, r.ProofVerifier, Now + PairingLifetime);
            _pairings[pairing.Id] = pairing;
            return new CreatePairingResponse(pairing.Id, pairing.Expires);
        }
    }

    public PairingStatusResponse PairingStatus(HttpContext c, Guid id)
    {
        lock (_lock)
        {
            var pairing = Owned(c, id);
            return new PairingStatusResponse(pairing.Status, pairing.Device?.Name);
        }
    }

    public void Claim(Guid id, ClaimPairingRequest r)
    {
        lock (_lock)
        {
            var pairing = Live(id);
            if (pairing.Status != PoolSync.Protocol.PairingStatus.Pending) throw Expired();
            if (r.ProofKey is null || !Same(pairing.Verifier, SHA256.HashData(r.ProofKey))) throw BadCredentials();
            if (r.ClaimTokenHash is not { Length: 32 } || r.Device?.Name is null) throw Invalid();
            (pairing.Status, pairing.ClaimTokenHash, pairing.Device) = (PoolSync.Protocol.PairingStatus.Claimed, r.ClaimTokenHash, r.Device);
        }
    }

    public void Approve(HttpContext c, Guid id, ApprovePairingRequest r)
    {
        lock (_lock)
        {
            var pairing = Owned(c, id);
            if (pairing.Status != PoolSync.Protocol.PairingStatus.Claimed) throw Expired();
            if (r.SealedAccountKey is null) throw Invalid();
            (pairing.Status, pairing.SealedKey) = (Approved, r.SealedAccountKey);
        }
    }

    public void Reject(HttpContext c, Guid id)
    {
        lock (_lock) Owned(c, id).Status = PoolSync.Protocol.PairingStatus.Rejected;
    }

    /// <summary>The claiming device collects its session once the pairing is approved.</summary>
    public PairingResultResponse PairingResult(Guid id, PairingResultRequest r)
    {
        lock (_lock)
        {
            var pairing = Live(id);
            if (r.ProofKey is null || r.ClaimToken is null || pairing.ClaimTokenHash is null
                || !Same(pairing.Verifier, SHA256.HashData(r.ProofKey)) || !Same(pairing.ClaimTokenHash, SHA256.HashData(r.ClaimToken)))
                throw BadCredentials();
            if (pairing.Status != Approved) return new PairingResultResponse(pairing.Status, null, null);
            pairing.Status = PoolSync.Protocol.PairingStatus.Done;
            return new PairingResultResponse(pairing.Status, NewDevice(pairing.Account, pairing.Device), pairing.SealedKey);
        }
    }

    private Pairing Live(Guid id)
    {
        if (!_pairings.TryGetValue(id, out var pairing)) throw Expired();
        if (pairing.Expires <= Now && pairing.Status is PoolSync.Protocol.PairingStatus.Pending or PoolSync.Protocol.PairingStatus.Claimed)
            pairing.Status = PoolSync.Protocol.PairingStatus.Expired;
        return pairing;
    }

    private Pairing Owned(HttpContext c, Guid id)
    {
        var account = Auth(c).Account;
        var pairing = Live(id);
        return pairing.Account == account ? pairing : throw Expired();
    }

    // ---------- helpers ----------

    private static string Username(string? name) => Usernames.Normalize(name) ?? throw Invalid();

    private static void Require(params byte[]?[] values)
    {
        if (values.Any(v => v is not { Length: > 0 })) throw Invalid();
    }

    private static bool Same(byte[] expected, byte[]? given)
        => given is not null && CryptographicOperations.FixedTimeEquals(expected, given);

    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static ApiError Invalid() => new(400, ErrorCodes.InvalidRequest, "Pedido inválido.");
    private static ApiError BadCredentials() => new(401, ErrorCodes.InvalidCredentials, "Usuário ou senha incorretos.");
    private static ApiError Revoked() => new(401, ErrorCodes.DeviceRevoked, "Este aparelho foi removido da conta.");
    private static ApiError Expired() => new(410, ErrorCodes.PairingExpired, "Pareamento expirado ou recusado.");
}
