using NSec.Cryptography;
using PoolSync.Core;
using PoolSync.Core.Net;
using PoolSync.Core.Recovery;
using PoolSync.Core.Sync;
using PoolSync.Protocol;

namespace PoolSync.Client.Account;

/// <summary>
/// The client's account façade: wires <see cref="SyncClient"/> — with its <see cref="Session"/>
/// populated and saved by the vault on each renewal — to <see cref="AccountService"/>, and knows how to put together
/// the <see cref="SyncEngine"/> (<see cref="OpenEngineAsync"/>). It's where desktop and phone share the flow: each of
/// them just provides the <see cref="ICredentialVault"/> and the <see cref="AccountFiles"/>. Everything here handles an
/// already-installed app; the case with no account and no state file (with its one-shot migration) belongs to the UI
/// host (the WPF first run).
/// </summary>
public sealed class ClientAccount
{
    private readonly AccountFiles _files;
    private readonly ICredentialVault _vault;

    /// <summary>The server itself: fixed, never replaceable — only the host program can point at another ("unofficial server").</summary>
    public static readonly Uri DefaultServer = new("https://sync.example");

    /// <summary>Hydrates from the vault (sign-out in another process would surface here). <paramref name="server"/> is the full base address (path included when under a segment); <paramref name="argon"/> allows lowering Argon2 for tests; <paramref name="clientVersion"/> is the version in the pipeline's request identity.</summary>
    public ClientAccount(ICredentialVault vault, AccountFiles files, DeviceInfoRequest device,
                         HttpMessageHandler handler, Uri server, string clientVersion,
                         Argon2Parameters? argon = null, RetryPolicy? retry = null)
    {
        _files = files;
        _vault = vault;
        ThisDevice = device;
        // Credentials are loaded before the client is built so the saved session seeds it; with
        // nothing saved, the client starts with no session.
        Credentials = vault.Load();
        var http = new HttpClient(handler) { BaseAddress = server };
        Client = new SyncClient(http, Credentials?.Session, retry, clientVersion);
        Accounts = new AccountService(Client, argon);
        // Whether it's from renewal or removal of the account, the session is always up to date in the vault:
        // renewal replaces it, and when it's removed the credentials are wiped out as well.
        Client.SessionChanged += OnSessionChanged;
    }

    /// <summary>Current credentials, or <see langword="null"/> when not logged in.</summary>
    public StoredCredentials? Credentials { get; private set; }

    /// <summary>Whether it has an account saved (the application's main condition for sync).</summary>
    public bool IsSignedIn => Credentials is not null;

    /// <summary>The client itself, reused by the host's other features (news, feedback).</summary>
    public SyncClient Client { get; }

    /// <summary>Account flows (register/login/recovery/join by QR); created after <see cref="SyncClient"/> because it depends on it.</summary>
    public AccountService Accounts { get; }

    /// <summary>Fired <i>after</i> the local wipe, so the receiver can shut down the engine (the phone's "return to connect").</summary>
    public event Action? SignedOut;

    /// <summary>The device whose identity goes with each login (kind, name, platform, version).</summary>
    public DeviceInfoRequest ThisDevice { get; set; }

    /// <summary>Creates the account and returns the recovery words (<see cref="RecoveryLanguage.English"/>, international).</summary>
    public async Task<IReadOnlyList<string>> RegisterAsync(string username, string password, CancellationToken ct)
    {
        var result = await Accounts.RegisterAsync(username, password, RecoveryLanguage.English, ThisDevice, ct).ConfigureAwait(false);
        // The vault stores the username as NormalizeUsername returns it, not as typed.
        Remember(AccountService.NormalizeUsername(username), result.Credentials);
        return result.RecoveryWords;
    }

    /// <summary>Logs in and hydrates the vault.</summary>
    public async Task LoginAsync(string username, string password, CancellationToken ct)
    {
        var credentials = await Accounts.LoginAsync(username, password, ThisDevice, ct).ConfigureAwait(false);
        Remember(AccountService.NormalizeUsername(username), credentials);
    }

    /// <summary>Recovers the account without the password: it needs the secret phrase and the new password.</summary>
    public async Task RecoverAsync(string username, string phrase, string newPassword, CancellationToken ct)
    {
        var credentials = await Accounts.RecoverAsync(username, phrase, newPassword, ThisDevice, ct).ConfigureAwait(false);
        Remember(AccountService.NormalizeUsername(username), credentials);
    }

    /// <summary>Second device: the QR code carries username + account key and is single-use.</summary>
    public async Task JoinByQrAsync(string qrUri, CancellationToken ct)
    {
        var credentials = await Accounts.JoinByQrAsync(qrUri, ThisDevice, ct).ConfigureAwait(false);
        // A QR join stores an empty username; only the ids, key and session come from the
        // exchange.
        Remember(string.Empty, credentials);
    }

    /// <summary>Logged-in engine; the detail sits in <see cref="AccountFiles.StateFile"/>.</summary>
    public async Task<SyncEngine> OpenEngineAsync(CancellationToken ct)
    {
        // Checked before the state file is touched, so a call while signed out throws instead of
        // opening an engine with no account key.
        var credentials = Credentials ?? throw new InvalidOperationException("not logged in");
        return await SyncEngine.OpenAsync(Client, credentials.AccountKey, _files.StateFile, credentials.DeviceId.ToString(), ct: ct).ConfigureAwait(false);
    }

    /// <summary>Removes the device and then wipes the local data ("This device's state is deleted locally only after the server confirmation" — any other failure propagates and nothing is wiped).</summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        var credentials = Credentials;
        if (credentials is not null)
        {
            // Only SyncServerException is swallowed. Cancellation and network failures propagate
            // and skip ForgetLocally, so nothing is wiped.
            try { await Client.RemoveDeviceAsync(credentials.DeviceId, ct).ConfigureAwait(false); }
            // An already-dead token and an already-removed account leave nothing else to remove — that's no different from a local sign-out.
            catch (SyncServerException) { }
        }
        // This also runs with no credentials, so leftover state and queue files are still removed.
        ForgetLocally();
    }

    /// <summary>Wipes the local credentials, session, state and queue (<i>Forgotten</i>; the local part of sign-out).</summary>
    public void ForgetLocally()
    {
        // Set before any step that can raise SessionChanged, so OnSessionChanged ignores events
        // raised during the wipe instead of saving the session again or wiping twice.
        _forgetting = true;
        try
        {
            // Credentials are cleared first, so anything reached mid-wipe already sees the
            // signed-out state.
            Credentials = null;
            _vault.Clear();
            // File.Delete does not fail on a missing file, so repeated wipes are fine.
            File.Delete(_files.StateFile);
            foreach (var also in _files.ForgetAlso) File.Delete(also);
            Client.SetSession(null);
        }
        finally { _forgetting = false; }
    }

    private bool _forgetting;

    /// <summary>The client emitted <paramref name="session"/>: <see langword="null"/> means it can no longer be renewed => forgot.</summary>
    private void OnSessionChanged(Session? session)
    {
        // We're wiping the local data ourselves (<see cref="ForgetLocally"/>): renewing back into the vault would undo that wipe.
        if (_forgetting || Credentials is null) return;
        // A null session means renewal failed. The wipe runs before SignedOut, so receivers find
        // local data already gone.
        if (session is null)
        {
            ForgetLocally();
            SignedOut?.Invoke();
            return;
        }
        // Only the session changes; the username, ids and account key are kept.
        Credentials = Credentials with { Session = session };
        _vault.Save(Credentials);
    }

    /// <summary>
    /// Client.Session is read after the account call returned, when the flow has just set a session
    /// on the client.
    /// </summary>
    private void Remember(string username, AccountCredentials credentials)
    {
        Credentials = new StoredCredentials(username, credentials.AccountId, credentials.DeviceId,
            credentials.AccountKey, Client.Session!);
        _vault.Save(Credentials);
    }
}
