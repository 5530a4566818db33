/*
 * Talks to the sync server over HttpClient and keeps the current Session, raising SessionChanged
 * each time the session is replaced. Every endpoint passes through GetAsync, PostAsync or
 * SendNoContentAsync into SendAsync. SendAsync runs one attempt under the RetryPolicy unless retry
 * is false, and on a 401 for an authenticated call it refreshes the tokens through RefreshAsync
 * and resends once. Responses that are not successes become SyncServerException through
 * EnsureSuccessAsync and ToExceptionAsync. Concurrent 401s share a single refresh through
 * refreshGate.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PoolSync.Protocol;

namespace PoolSync.Core.Net;

/// <summary>
/// Uma <see cref="Session"/> presa a esta conta e a este servidor. Nasce pelo login e morre quando o usuário sai;
/// "entrar em outra conta" é criar outro cliente, nunca trocar os tokens de um.
/// </summary>
public sealed class SyncClient : ISyncApi
{
    private readonly HttpClient http;
    private readonly RetryPolicy retry;
    private readonly string clientVersion;
    /// <summary>
    /// With a count of 1, only one task at a time can be inside RefreshAsync.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    public SyncClient(HttpClient http, Session? session = null, RetryPolicy? retry = null, string clientVersion = "0.0.0")
    {
        this.http = http;
        this.clientVersion = clientVersion;
        Session = session;
        this.retry = retry ?? new RetryPolicy();
    }

    /// <summary>
    /// Route paths are relative, so they resolve against this base address.
    /// </summary>
    public Uri? ServerAddress => http.BaseAddress;

    public Session? Session { get; private set; }

    /// <summary>Disparado quando os tokens mudam (login, cadastro, recuperação, sair). Quem persiste é o app.</summary>
    public event Action<Session?>? SessionChanged;

    /// <summary>
    /// The handler runs synchronously on the calling task, and it is also raised with null when the
    /// session ends.
    /// </summary>
    public void SetSession(Session? session)
    {
        Session = session;
        SessionChanged?.Invoke(session);
    }

    public Task<MetaResponse> GetMetaAsync(CancellationToken ct)
        => GetAsync<MetaResponse>(ApiRoutes.Meta, false, ct);

    public Task<PreloginResponse> PreloginAsync(string username, CancellationToken ct)
        => PostAsync<PreloginResponse>(ApiRoutes.Prelogin, new PreloginRequest(username), false, ct);

    public async Task<Session> RegisterAsync(RegisterRequest request, CancellationToken ct)
    {
        // Runs once without the retry policy, so a transient error reaches the caller. The
        // returned session is installed and announced before returning.
        var session = await PostAsync<Session>(ApiRoutes.Register, request, false, ct, retry: false);
        SetSession(session);

        return session;
    }

    /// <summary>
    /// The response is only returned, and Session is left unchanged here.
    /// </summary>
    public Task<LoginResponse> LoginAsync(LoginRequest request, CancellationToken ct)
        => PostAsync<LoginResponse>(ApiRoutes.Login, request, false, ct, retry: false);

    public Task<RecoverStartResponse> RecoverStartAsync(RecoverStartRequest request, CancellationToken ct)
        => PostAsync<RecoverStartResponse>(ApiRoutes.RecoverStart, request, false, ct, retry: false);

    public async Task<Session> RecoverFinishAsync(RecoverFinishRequest request, CancellationToken ct)
    {
        var session = await PostAsync<Session>(ApiRoutes.RecoverFinish, request, false, ct, retry: false);
        SetSession(session);

        return session;
    }

    public Task ClaimPairingAsync(Guid pairingId, ClaimPairingRequest request, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Post, ApiRoutes.PairingClaim(pairingId), request, false, ct, retry: false);

    public Task<PairingResultResponse> GetPairingResultAsync(Guid pairingId, PairingResultRequest request, CancellationToken ct)
        => PostAsync<PairingResultResponse>(ApiRoutes.PairingResult(pairingId), request, false, ct);

    public Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Post, ApiRoutes.Password, request, true, ct, retry: false);

    public Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct)
        => GetAsync<IReadOnlyList<DeviceDto>>(ApiRoutes.Devices, true, ct);

    public Task<StorageResponse> GetStorageAsync(CancellationToken ct)
        => GetAsync<StorageResponse>(ApiRoutes.AccountStorage, true, ct);

    public Task RemoveDeviceAsync(Guid deviceId, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Delete, ApiRoutes.Device(deviceId), null, true, ct);

    public async Task<long> PushChangesetAsync(Guid id, byte[] blob, CancellationToken ct)
    {
        // The server answers with the sequence number it gave the pushed changeset.
        var response = await PostAsync<PushChangesetResponse>(ApiRoutes.Changesets, new PushChangesetRequest(id, blob), true, ct);

        return response.Seq;
    }

    public Task<ChangesetPage> GetChangesetsAsync(long after, int limit, CancellationToken ct)
        => GetAsync<ChangesetPage>(ApiRoutes.ChangesetsAfter(after, limit), true, ct);

    /// <summary>Segura a requisição até chegar algo além de <paramref name="after"/> ou vencer o ciclo; nesse caso volta <c>null</c>.</summary>
    public async Task<ChangesetPage?> WaitChangesetsAsync(long after, CancellationToken ct)
    {
        // NoContent is passed as the accepted status, so a 204 returns here instead of being
        // turned into an exception.
        using var response = await SendAsync(HttpMethod.Get, ApiRoutes.ChangesetsWait(after), null, true, ct, HttpStatusCode.NoContent);

        return response.StatusCode == HttpStatusCode.NoContent ? null : await ReadAsync<ChangesetPage>(response, ct);
    }

    public Task PutSnapshotAsync(SnapshotDto snapshot, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Put, ApiRoutes.Snapshots, snapshot, true, ct);

    /// <summary>O snapshot mais recente; 404 vira <c>null</c> ("não há nada").</summary>
    public async Task<SnapshotDto?> GetLatestSnapshotAsync(CancellationToken ct)
    {
        // Passing NotFound as the accepted status keeps a 404 from being raised as an error.
        using var response = await SendAsync(HttpMethod.Get, ApiRoutes.LatestSnapshot, null, true, ct, HttpStatusCode.NotFound);

        return response.StatusCode == HttpStatusCode.NotFound ? null : await ReadAsync<SnapshotDto>(response, ct);
    }

    public Task<CreatePairingResponse> CreatePairingAsync(CreatePairingRequest request, CancellationToken ct)
        => PostAsync<CreatePairingResponse>(ApiRoutes.Pairing, request, true, ct, retry: false);

    public Task<PairingStatusResponse> GetPairingStatusAsync(Guid pairingId, CancellationToken ct)
        => GetAsync<PairingStatusResponse>(ApiRoutes.PairingStatus(pairingId), true, ct);

    public Task ApprovePairingAsync(Guid pairingId, ApprovePairingRequest request, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Post, ApiRoutes.PairingApprove(pairingId), request, true, ct, retry: false);

    public Task RejectPairingAsync(Guid pairingId, CancellationToken ct)
        => SendNoContentAsync(HttpMethod.Post, ApiRoutes.PairingReject(pairingId), null, true, ct, retry: false);

    public async Task DeleteAccountAsync(DeleteAccountRequest request, CancellationToken ct)
    {
        await SendNoContentAsync(HttpMethod.Delete, ApiRoutes.Account, request, true, ct, retry: false);
        // Runs only if the delete succeeded. If it throws, the session stays in place.
        SetSession(null);
    }

    // ---- HTTP ----

    private async Task<T> GetAsync<T>(string? path, bool authenticated, CancellationToken ct, bool retry = true)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, authenticated, ct, retry: retry);

        return await ReadAsync<T>(response, ct);
    }

    private async Task<T> PostAsync<T>(string? path, object body, bool authenticated, CancellationToken ct, bool retry = true)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, authenticated, ct, retry: retry);

        return await ReadAsync<T>(response, ct);
    }

    private async Task SendNoContentAsync(HttpMethod method, string? path, object? body, bool authenticated, CancellationToken ct, bool retry = true)
    {
        using var response = await SendAsync(method, path, body, authenticated, ct, retry: retry);
    }

    private Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string? path, object? body, bool authenticated, CancellationToken ct,
        HttpStatusCode? acceptedStatus = null, bool retry = true)
    {
        return RunAsync(retry, async () =>
        {
            // The token is captured before sending so that RefreshAsync can tell whether another
            // task has already replaced it.
            var usedToken = authenticated ? Session?.AccessToken : null;
            var response = await SendOnceAsync(method, path, body, usedToken, ct);

            // Rotaciona só se o próprio token enviado não foi refrescado ainda; se outra tarefa já fez isso, é reenviar
            // com o token novo.
            if (response.StatusCode == HttpStatusCode.Unauthorized && usedToken != null)
            {
                response.Dispose();
                // When the outer call is under the retry policy, the refresh runs once and a
                // transient failure goes back to the outer policy, which repeats the whole
                // request. Calls without retry get a retried refresh instead, so the policy never
                // nests.
                await RefreshAsync(usedToken, retryRefresh: !retry, ct);

                // A new request message is built from the current Session's token. There is only
                // one resend, so a second 401 ends in EnsureSuccessAsync as an error.
                response = await SendOnceAsync(method, path, body, authenticated ? Session?.AccessToken : null, ct);
            }

            // The accepted status is handed back undisposed, and the caller's using disposes it.
            if (acceptedStatus is { } accepted && response.StatusCode == accepted)
            {
                return response;
            }

            // On failure this disposes the response and throws. On success the response goes back
            // to the caller.
            await EnsureSuccessAsync(response, ct);

            return response;
        }, ct);
    }

    /// <summary>
    /// With retry set to false, the action is invoked directly and runs just once.
    /// </summary>
    private Task<T> RunAsync<T>(bool retry, Func<Task<T>> action, CancellationToken ct)
        => retry ? this.retry.ExecuteAsync(action, ct) : action();

    /// <summary>Troca tokens pelo par; só uma tarefa por vez faz a troca (a outra reaproveita o resultado).</summary>
    private async Task RefreshAsync(string failedAccessToken, bool retryRefresh, CancellationToken ct)
    {
        await refreshGate.WaitAsync(ct);
        try
        {
            // If the session was already cleared, for example by a refused refresh in another
            // task, there is nothing to refresh and this throws with status 401.
            var current = Session ?? throw new SyncServerException(ErrorCodes.InvalidCredentials, "Sem sessão.", 401);

            // Outra tarefa trocou enquanto esta esperava: o token refrescado já serve.
            if (current.AccessToken != failedAccessToken)
            {
                // Returning without calling the server lets SendAsync resend with the token the
                // other task obtained.
                return;
            }

            try
            {
                // The refresh is sent with no access token, so a 401 here cannot start another
                // refresh.
                var refreshed = await RunAsync(retryRefresh, async () =>
                {
                    using var response = await SendOnceAsync(
                        HttpMethod.Post, ApiRoutes.Refresh, new RefreshRequest(current.RefreshToken), null, ct);

                    if (!response.IsSuccessStatusCode)
                    {
                        // Any non-success becomes an exception. If it is not transient, the catch
                        // below clears the session. A transient one propagates and leaves the
                        // session as it was.
                        throw await ToExceptionAsync(response, ct);
                    }

                    return await ReadAsync<Session>(response, ct);
                }, ct);

                SetSession(refreshed);
            }
            catch (SyncServerException error) when (!error.IsTransient)
            {
                // Refresh negado: sessão revogada. Encerra; o app pede login de novo.
                SetSession(null);
                throw;
            }
        }
        finally
        {
            // Released in finally so that a failed or cancelled refresh does not leave later 401s
            // waiting forever.
            refreshGate.Release();
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpMethod method, string? path, object? body, string? accessToken, CancellationToken ct)
    {
        // A fresh HttpRequestMessage is built for every attempt, because HttpClient refuses to
        // send the same message twice.
        using var request = new HttpRequestMessage(method, path);
        request.Headers.TryAddWithoutValidation(ApiHeaders.ClientVersion, clientVersion);

        if (body != null)
        {
            // The runtime type of the body is serialized, not the declared object type, so all
            // properties of the concrete request are written.
            request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        }

        if (accessToken != null)
        {
            request.Headers.Authorization = new("Bearer", accessToken);
        }

        try
        {
            return await http.SendAsync(request, ct);
        }
        catch (HttpRequestException)
        {
            // Connection failures are reported with status 0, since no HTTP response exists.
            throw new SyncServerException(ErrorCodes.NetworkError, "Sem conexão com o servidor.", 0);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Estourou o timeout do HttpClient, não foi cancelamento de quem chamou.
            throw new SyncServerException(ErrorCodes.NetworkError, "O servidor demorou demais para responder.", 0);
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The response is disposed here only on the failure path, because success returns earlier
        // and leaves disposal to the caller.
        using (response)
        {
            throw await ToExceptionAsync(response, ct);
        }
    }

    private static async Task<SyncServerException> ToExceptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var status = (int)response.StatusCode;
        ErrorResponse? body = null;

        try
        {
            // Só tenta ler o corpo de erro se houver conteúdo ou content-type; sem ele, o código e a mensagem vêm do status.
            if (response.Content.Headers.ContentLength is > 0 || response.Content.Headers.ContentType != null)
            {
                // Both the code and the message fall back to the status when this body is missing
                // or unreadable.
                body = await response.Content.ReadFromJsonAsync<ErrorResponse>(ApiJson.Options, ct);
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            // Corpo sem o formato de erro do servidor.
        }

        // For a 503 with no error body, the code is http_503. Only a delta Retry-After is kept;
        // one given as a date yields null, and RetryPolicy then falls back to its own backoff.
        return new SyncServerException(
            body?.Code ?? $"http_{status}",
            body?.Message ?? $"O servidor respondeu {status}.",
            status,
            response.Headers.RetryAfter?.Delta);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A JSON body of null deserializes to null and is reported as an empty response.
            return await response.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct)
                ?? throw new SyncServerException(ErrorCodes.InvalidRequest, "Resposta vazia do servidor.", (int)response.StatusCode);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            // Malformed or mismatched JSON turns into a SyncServerException that keeps the HTTP
            // status, so callers handle a single exception type.
            throw new SyncServerException(ErrorCodes.InvalidRequest, "Resposta inválida do servidor.", (int)response.StatusCode);
        }
    }
}
