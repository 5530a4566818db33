using PoolSync.Core;
using PoolSync.Core.Crypto;
using PoolSync.Core.Model;
using PoolSync.Core.Sync;
using PoolSync.Protocol;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

public class AccountTests : IAsyncLifetime
{
    private const string Password = "senha-forte-1";
    private Server _server = null!;

    public async Task InitializeAsync() => _server = await Server.StartAsync();
    public async Task DisposeAsync() => await _server.DisposeAsync();

    private static string NewUser() => "u" + Guid.NewGuid().ToString("N")[..12];

    private static async Task<SyncServerException> Refused(Func<Task> call) => await Assert.ThrowsAsync<SyncServerException>(call);

    [Fact]
    public async Task Register_returns_the_words_and_keeps_the_credentials_and_a_taken_name_is_refused()
    {
        var vault = new MemoryVault();
        var user = NewUser();
        var words = await _server.Account("PC A", vault).RegisterAsync(user, Password, default);

        Assert.Equal(24, words.Count);
        Assert.True(_server.Account("PC A", vault).IsSignedIn);
        Assert.Equal(user, vault.Saved!.Username);
        Assert.Equal(ErrorCodes.UsernameTaken, (await Refused(() => _server.Account("PC B").RegisterAsync(user, Password, default))).Code);
    }

    [Fact]
    public async Task Login_on_a_second_device_opens_the_same_account_key_and_a_wrong_password_is_refused()
    {
        var user = NewUser();
        var first = _server.Account("PC A");
        await first.RegisterAsync(user, Password, default);
        var second = _server.Account("PC B");
        await second.LoginAsync(user, Password, default);

        Assert.Equal(first.Credentials!.AccountKey, second.Credentials!.AccountKey);
        Assert.Equal(ErrorCodes.InvalidCredentials, (await Refused(() => _server.Account("PC C").LoginAsync(user, "senha-errada-1", default))).Code);
    }

    [Fact]
    public async Task Recovery_with_the_words_sets_a_new_password()
    {
        var user = NewUser();
        var first = _server.Account("PC A");
        var words = await first.RegisterAsync(user, Password, default);

        var recovered = _server.Account("PC B");
        await recovered.RecoverAsync(user, string.Join(' ', words), "senha-nova-22", default);

        Assert.Equal(first.Credentials!.AccountKey, recovered.Credentials!.AccountKey);
        await _server.Account("PC C").LoginAsync(user, "senha-nova-22", default);
        await Refused(() => _server.Account("PC D").LoginAsync(user, Password, default));
    }

    [Fact]
    public async Task Password_change_and_account_deletion()
    {
        var user = NewUser();
        var account = _server.Account("PC A");
        await account.RegisterAsync(user, Password, default);

        await account.Accounts.ChangePasswordAsync(user, Password, "senha-nova-22", account.Credentials!.AccountKey, default);
        await Refused(() => _server.Account("PC B").LoginAsync(user, Password, default));
        await account.Accounts.DeleteAccountAsync(user, "senha-nova-22", default);

        Assert.Equal(ErrorCodes.InvalidCredentials, (await Refused(() => _server.Account("PC C").LoginAsync(user, "senha-nova-22", default))).Code);
    }

    [Fact]
    public async Task Devices_are_listed_and_a_removed_device_signs_out_on_its_next_call()
    {
        var user = NewUser();
        var a = _server.Account("PC A");
        await a.RegisterAsync(user, Password, default);
        var vault = new MemoryVault();
        var b = _server.Account("PC B", vault);
        await b.LoginAsync(user, Password, default);
        var signedOut = false;
        b.SignedOut += () => signedOut = true;

        var devices = await a.Client.GetDevicesAsync(default);
        Assert.Equal(["PC A", "PC B"], devices.Select(d => d.Name).Order());
        Assert.Equal("PC A", devices.Single(d => d.Current).Name);

        await a.Client.RemoveDeviceAsync(b.Credentials!.DeviceId, default);

        Assert.Equal(ErrorCodes.DeviceRevoked, (await Refused(() => b.Client.GetDevicesAsync(default))).Code);
        Assert.True(signedOut);
        Assert.False(b.IsSignedIn);
        Assert.Null(vault.Saved);
    }

    [Fact]
    public async Task An_expired_access_token_is_refreshed_without_the_caller_noticing()
    {
        var vault = new MemoryVault();
        var account = _server.Account("PC A", vault);
        await account.RegisterAsync(NewUser(), Password, default);
        var before = vault.Saved!.Session.AccessToken;

        _server.Time.Offset = TimeSpan.FromMinutes(20);
        await account.Client.GetDevicesAsync(default);

        Assert.NotEqual(before, vault.Saved!.Session.AccessToken);
        Assert.True(account.IsSignedIn);
    }

    [Fact]
    public async Task Pairing_gives_the_new_device_the_account_key_and_a_rejected_claim_expires()
    {
        var phone = _server.Account("Phone");
        await phone.RegisterAsync(NewUser(), Password, default);

        var qr = await phone.Accounts.StartPairingAsync(_server.Uri, default);
        var pc = _server.Account("PC");
        var join = pc.JoinByQrAsync(qr.ToUri(), default);
        Assert.Equal("PC", await phone.Accounts.WaitForClaimAsync(qr.PairingId, default));
        await phone.Accounts.ApprovePairingAsync(qr, phone.Credentials!.AccountKey, default);
        await join;
        Assert.Equal(phone.Credentials.AccountKey, pc.Credentials!.AccountKey);
        Assert.Equal(2, (await pc.Client.GetDevicesAsync(default)).Count);

        var second = await phone.Accounts.StartPairingAsync(_server.Uri, default);
        var refused = Refused(() => _server.Account("Other").JoinByQrAsync(second.ToUri(), default));
        await phone.Accounts.WaitForClaimAsync(second.PairingId, default);
        await phone.Accounts.RejectPairingAsync(second.PairingId, default);
        Assert.Equal(ErrorCodes.PairingExpired, (await refused).Code);
    }

    [Fact]
    public async Task Two_engines_exchange_records_both_ways_a_late_device_bootstraps_and_a_foreign_changeset_is_skipped()
    {
        var user = NewUser();
        var a = _server.Account("PC A");
        await a.RegisterAsync(user, Password, default);
        var b = _server.Account("PC B");
        await b.LoginAsync(user, Password, default);
        var engineA = await a.OpenEngineAsync(default);
        var engineB = await b.OpenEngineAsync(default);
        var storage = (await a.Client.GetStorageAsync(default)).UsedBytes;

        var onA = State(Highlight("h1"), Note("n1", "de A"));
        await engineA.SyncAsync(StudyState.Empty, onA);
        Assert.True((await a.Client.GetStorageAsync(default)).UsedBytes > storage);
        var onB = (await engineB.SyncAsync(StudyState.Empty, StudyState.Empty)).State;
        Assert.Equal(onA.Records.Keys.ToHashSet(), onB.Records.Keys.ToHashSet());

        await engineB.SyncAsync(onB, onB.Set(Note("n1", "de B")));
        await a.Client.PushChangesetAsync(Guid.NewGuid(),
            ChangesetCodec.Seal(AccountKey.Generate(), new Changeset(Guid.NewGuid(), [])), default);
        var result = await engineA.SyncAsync(onA, onA);
        Assert.Equal("de B", result.State.OfType<Note>().Single().Content);
        Assert.Equal(1, result.SkippedPackages);

        var c = _server.Account("PC C");
        await c.LoginAsync(user, Password, default);
        var engineC = await c.OpenEngineAsync(default);
        Assert.True(engineC.Local.LastSnapshotUpToSeq > 0);
        Assert.Equal("de B", engineC.Current.State.OfType<Note>().Single().Content);
    }
}
