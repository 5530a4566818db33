using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;
using PoolSync.Core.Crypto;
using PoolSync.Core.Recovery;
using PoolSync.Protocol;

namespace PoolSync.Core.Net;

/// <summary>O que guardar no Keychain depois de entrar na conta (a própria senha nunca guarda).</summary>
public sealed record AccountCredentials(Guid AccountId, Guid DeviceId, byte[] AccountKey);

/// <summary>Resultado do cadastro: mostrar <see cref="RecoveryWords"/> ao usuário uma única vez.</summary>
public sealed record RegistrationResult(AccountCredentials Credentials, IReadOnlyList<string> RecoveryWords);

/// <summary>
/// Orquestra conta E2E v1 sobre o <see cref="SyncClient"/>: deriva as chaves localmente (Argon2id), NUNCA
/// envia a senha nem as chaves de embrulho, e entrega o estado de sessão ao cliente. Não toca no Keychain nem
/// abre banco — quem chama entrega <see cref="AccountCredentials"/> ao store da plataforma.
/// </summary>
public sealed class AccountService(SyncClient client, Argon2Parameters? argon = null)
{
    /// <summary>
    /// Enforced only where a password is being set (register, recover, new password). Login, delete
    /// and the current password go only through ValidatePasswordInput.
    /// </summary>
    public const int MinPasswordLength = 10;

    /// <summary>
    /// These parameters also set the minimum that ValidatePrelogin accepts from the server.
    /// </summary>
    private readonly Argon2Parameters _argon = argon ?? PasswordKeys.DefaultParameters;

    /// <summary>Usuário canônico (minúsculo); lança <see cref="InvalidAccountInputException"/> se inválido — delega o shape ao <c>Usernames</c> do protocolo.</summary>
    public static string NormalizeUsername(string username) =>
        Usernames.Normalize(username) ?? throw new InvalidAccountInputException("Usuário deve ter de 3 a 32 caracteres: letras sem acento, números, '.', '_' ou '-'.");

    public async Task<RegistrationResult> RegisterAsync(string username, string password, RecoveryLanguage language,
        DeviceInfoRequest device, CancellationToken ct)
    {
        var user = NormalizeUsername(username);
        RequirePassword(password);

        // Every derivation that sets a password uses a fresh salt, including recover and change,
        // so the new wrap key differs from the old one.
        var salt = RandomNumberGenerator.GetBytes(PasswordKeys.SaltSize);
        var keys = PasswordKeys.Derive(password, salt, _argon);
        var accountKey = AccountKey.Generate();
        var words = RecoveryPhrase.Generate(language);
        // The generated words go through the same Parse path as user-typed phrases in
        // RecoverAsync, so both derive the recovery keys the same way.
        var recovery = RecoveryKeys.Derive(RecoveryPhrase.Parse(string.Join(' ', words)));
        // The account key is sent wrapped twice, once under the password key and once under the
        // recovery key, so either can unwrap it later.
        var session = RequireResponse(await client.RegisterAsync(new RegisterRequest(
            user, salt, ToDto(_argon), keys.AuthKey, AccountKey.Wrap(keys.WrapKey, accountKey),
            recovery.AuthKey, AccountKey.Wrap(recovery.WrapKey, accountKey), device), ct));
        return new RegistrationResult(new AccountCredentials(session.AccountId, session.DeviceId, accountKey), words);
    }

    /// <summary>Login nesta máquina: usuário + senha. O cliente guarda a AccountKey e a sessão.</summary>
    public async Task<AccountCredentials> LoginAsync(string username, string password, DeviceInfoRequest device, CancellationToken ct)
    {
        var user = NormalizeUsername(username);
        ValidatePasswordInput(password);
        var keys = await DeriveForUserAsync(user, password, ct);

        var result = await client.LoginAsync(new LoginRequest(user, keys.AuthKey, device), ct);
        // A missing session or wrapped key counts as an invalid response.
        if (result?.Session == null || result.WrappedAccountKey == null) throw InvalidResponse();

        var accountKey = AccountKey.Unwrap(keys.WrapKey, result.WrappedAccountKey);
        // The session is set only after Unwrap returns; if Unwrap throws, the client keeps no
        // session.
        client.SetSession(result.Session);
        return new AccountCredentials(result.Session.AccountId, result.Session.DeviceId, accountKey);
    }

    /// <summary>Recuperação: frase de 24 palavras + senha nova. Recupera a AccountKey com a chave da frase
    /// e a regrava sob a senha nova.</summary>
    public async Task<AccountCredentials> RecoverAsync(string username, string recoveryPhrase, string newPassword,
        DeviceInfoRequest device, CancellationToken ct)
    {
        var user = NormalizeUsername(username);
        RequirePassword(newPassword);

        var recovery = RecoveryKeys.Derive(RecoveryPhrase.Parse(recoveryPhrase)); // valida localmente antes de chamar o servidor
        var start = await client.RecoverStartAsync(new RecoverStartRequest(user, recovery.AuthKey), ct);
        if (start?.RecoveryToken == null || start.RecoveryWrappedAccountKey == null) throw InvalidResponse();

        // The account key is unwrapped with the recovery key before any new password keys are
        // derived or sent.
        var accountKey = AccountKey.Unwrap(recovery.WrapKey, start.RecoveryWrappedAccountKey);
        var salt = RandomNumberGenerator.GetBytes(PasswordKeys.SaltSize);
        var keys = PasswordKeys.Derive(newPassword, salt, _argon);
        var session = RequireResponse(await client.RecoverFinishAsync(new RecoverFinishRequest(
            start.RecoveryToken, salt, ToDto(_argon), keys.AuthKey, AccountKey.Wrap(keys.WrapKey, accountKey), device), ct));
        return new AccountCredentials(session.AccountId, session.DeviceId, accountKey);
    }

    public async Task ChangePasswordAsync(string username, string currentPassword, string newPassword, byte[] accountKey, CancellationToken ct)
    {
        var user = NormalizeUsername(username);
        // The new password is checked before any network call. The current password is then
        // derived with the server's salt and parameters.
        RequirePassword(newPassword);
        ValidatePasswordInput(currentPassword);
        var current = await DeriveForUserAsync(user, currentPassword, ct);
        var salt = RandomNumberGenerator.GetBytes(PasswordKeys.SaltSize);
        var next = PasswordKeys.Derive(newPassword, salt, _argon);
        await client.ChangePasswordAsync(new ChangePasswordRequest(current.AuthKey, salt, ToDto(_argon), next.AuthKey,
            AccountKey.Wrap(next.WrapKey, accountKey)), ct);
    }

    public async Task DeleteAccountAsync(string username, string password, CancellationToken ct)
    {
        var user = NormalizeUsername(username);
        ValidatePasswordInput(password);
        var keys = await DeriveForUserAsync(user, password, ct);
        await client.DeleteAccountAsync(new DeleteAccountRequest(keys.AuthKey), ct);
    }

    /// <summary>Gera o QR do novo aparelho: o servidor recebe só o verificador da prova; o segredo sai só no QR.
    /// A aprovação acontece em <see cref="ApprovePairingAsync"/> no aparelho logado.</summary>
    public async Task<PairingQr> StartPairingAsync(Uri server, CancellationToken ct)
    {
        var secret = PairingSecret.Generate();
        var started = await client.CreatePairingAsync(new CreatePairingRequest(secret.ProofVerifier), ct);
        return new PairingQr(server, started.PairingId, secret);
    }

    /// <summary>Espera o aparelho novo escanear (status → claimed). Retorna o <c>DeviceName</c> claimado.</summary>
    public async Task<string?> WaitForClaimAsync(Guid pairingId, CancellationToken ct)
    {
        while (true)
        {
            // The stopwatch starts before the request, so request time counts toward the
            // one-second interval. Example: a 300 ms request is followed by a 700 ms delay.
            var sw = Stopwatch.StartNew();
            var status = await client.GetPairingStatusAsync(pairingId, ct);
            switch (status.Status)
            {
                case PairingStatus.Claimed: return status.DeviceName;
                case PairingStatus.Pending: break;
                default: return null; // expirado/recusado/inexistente
            }

            await ThrottleAsync(sw, ct);
        }
    }

    public Task ApprovePairingAsync(PairingQr qr, byte[] accountKey, CancellationToken ct) =>
        client.ApprovePairingAsync(qr.PairingId, new ApprovePairingRequest(qr.Secret.SealAccountKey(accountKey, qr.PairingId)), ct);

    public Task RejectPairingAsync(Guid pairingId, CancellationToken ct) => client.RejectPairingAsync(pairingId, ct);

    /// <summary>Lado do aparelho novo (consulta no máximo 1 vez por segundo na espera).
    /// A URI é validada como pertencente a este servidor antes do claim.</summary>
    public async Task<AccountCredentials> JoinByQrAsync(string qrUri, DeviceInfoRequest device, CancellationToken ct)
    {
        var qr = PairingQr.Parse(qrUri);
        // SchemeAndServer compares only scheme, host and port, ignoring case and path. Without a
        // configured server address, every code is rejected.
        if (client.ServerAddress == null ||
            Uri.Compare(qr.Server, client.ServerAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
            throw new InvalidAccountInputException("Este código de pareamento é de outro servidor.");

        var proof = qr.Secret.ProofKey;
        // The raw token stays on this device and only its SHA-256 goes with the claim. The server
        // can then match later result requests that carry the token.
        var claimToken = RandomNumberGenerator.GetBytes(32);
        await client.ClaimPairingAsync(qr.PairingId, new ClaimPairingRequest(proof, SHA256.HashData(claimToken), device), ct);
        while (true)
        {
            var sw = Stopwatch.StartNew();
            var result = await client.GetPairingResultAsync(qr.PairingId, new PairingResultRequest(proof, claimToken), ct);
            switch (result.Status)
            {
                case PairingStatus.Pending: break;
                case PairingStatus.Claimed: break; // aguardando aprovação no aparelho logado
                case PairingStatus.Done:
                    // Done without a session or sealed key is treated like an expired code.
                    if (result.Session != null && result.SealedAccountKey != null)
                    {
                        var accountKey = qr.Secret.OpenAccountKey(result.SealedAccountKey, qr.PairingId);
                        client.SetSession(result.Session);
                        return new AccountCredentials(result.Session.AccountId, result.Session.DeviceId, accountKey);
                    }

                    throw PairingExpired();
                default:
                    throw PairingExpired();
            }

            await ThrottleAsync(sw, ct);
        }
    }

    /// <summary>Deriva as chaves com os parâmetros do servidor (prélogin). Guarda sanidade e o piso de dificuldade local: um
    /// servidor que devolve parâmetros fracos (memória/passos baixos, paralelismo ≠ 1) ou exagerados é recusado antes do Argon2id.</summary>
    private async Task<PasswordKeys> DeriveForUserAsync(string user, string password, CancellationToken ct)
    {
        var prelogin = await client.PreloginAsync(user, ct);
        ValidatePrelogin(prelogin);
        return PasswordKeys.Derive(password, prelogin.Salt, FromDto(prelogin.Argon));
    }

    private void ValidatePrelogin(PreloginResponse prelogin)
    {
        var argon = prelogin?.Argon;
        // A missing prelogin or Argon block fails here. Memory or passes below the local defaults,
        // a different parallelism or salt size, and values above the ArgonLimits ceilings are all
        // refused before Argon2id runs.
        if (prelogin?.Salt == null || prelogin.Salt.Length != ArgonLimits.SaltSize || argon == null ||
            argon.Parallelism != ArgonLimits.Parallelism || argon.MemoryKiB < _argon.MemorySize || argon.Passes < _argon.NumberOfPasses ||
            argon.MemoryKiB > ArgonLimits.MaxMemoryKiB || argon.Passes > ArgonLimits.MaxPasses)
            throw new PoolSyncCryptoException("O servidor enviou parâmetros de senha inseguros ou inválidos.");
    }

    /// <summary>
    /// Status 200 marks a response that arrived but cannot be used; IsTransient is false for it.
    /// </summary>
    private static SyncServerException InvalidResponse() => new(ErrorCodes.InvalidRequest, "Resposta inválida do servidor.", 200);

    private static SyncServerException PairingExpired() => new(ErrorCodes.PairingExpired, "Código expirado ou recusado — gere outro.", 410);

    private static Session RequireResponse(Session? session) => session ?? throw InvalidResponse();

    /// <summary>Garante no máximo uma consulta por segundo.</summary>
    private static async Task ThrottleAsync(Stopwatch started, CancellationToken ct)
    {
        // When one second or more has already passed, wait is not positive and no delay happens.
        var wait = TimeSpan.FromSeconds(1) - started.Elapsed;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
    }

    private static void ValidatePasswordInput(string password)
    {
        if (password == null) throw new InvalidAccountInputException("Informe a senha.");
        try
        {
            // Normalize throws ArgumentException on invalid UTF-16 such as a lone surrogate. The
            // result is discarded; only the check matters, and the password is derived as given.
            _ = password.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            throw new InvalidAccountInputException("A senha contém caracteres inválidos.");
        }
    }

    private static void RequirePassword(string password)
    {
        // Null gets the length message here rather than the "Informe a senha." one.
        if (password == null) throw new InvalidAccountInputException($"A senha precisa ter pelo menos {MinPasswordLength} caracteres.");
        ValidatePasswordInput(password);
        // Length counts UTF-16 code units, so a character outside the BMP counts as 2.
        if (password.Length < MinPasswordLength) throw new InvalidAccountInputException($"A senha precisa ter pelo menos {MinPasswordLength} caracteres.");
    }

    private static ArgonParams ToDto(Argon2Parameters p) => new((int)p.MemorySize, (int)p.NumberOfPasses, p.DegreeOfParallelism);

    /// <summary>
    /// Called only after ValidatePrelogin has bounded these values.
    /// </summary>
    private static Argon2Parameters FromDto(ArgonParams p) =>
        new Argon2Parameters { MemorySize = p.MemoryKiB, NumberOfPasses = p.Passes, DegreeOfParallelism = p.Parallelism };
}
