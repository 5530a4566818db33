namespace PoolSync.Core;

/// <summary>Base dos erros conhecidos do PoolSync: o chamador mostra a mensagem em vez de um erro interno.</summary>
public class PoolSyncException(string message) : Exception(message);

/// <summary>Envelope que não abre (chave errada, dado adulterado) ou conteúdo decifrado inválido.</summary>
public sealed class PoolSyncCryptoException(string message) : PoolSyncException(message);

/// <summary>Um pacote de formato mais novo do que este aplicativo entende: é preciso atualizar.</summary>
public sealed class UpdateRequiredException()
    : PoolSyncException("Outro aparelho usa uma versão mais nova do PoolSync; atualize este aplicativo.");

/// <summary>Erro devolvido pelo servidor, ou falha de rede (<see cref="StatusCode"/> 0).</summary>
public sealed class SyncServerException(string code, string message, int statusCode, TimeSpan? retryAfter = null)
    : PoolSyncException(message)
{
    /// <summary>
    /// Error code from the server, or one of the ErrorCodes constants that AccountService uses for
    /// responses it cannot use.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>
    /// 0 means no HTTP response. AccountService also builds 200 for a success body it cannot use
    /// and 410 for an expired pairing; neither counts as transient.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    /// <summary>
    /// Null when the server gave no delay. IsTransient does not look at this value.
    /// </summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>Rede, 429 e 5xx passam sozinhos: vale tentar de novo mais tarde.</summary>
    public bool IsTransient => StatusCode is 0 or 429 or >= 500;
}

/// <summary>Usuário ou senha que não passam nas regras locais.</summary>
public sealed class InvalidAccountInputException(string message) : PoolSyncException(message);

/// <summary>Frase de recuperação ilegível ou que não confere.</summary>
public sealed class InvalidRecoveryPhraseException(string message) : PoolSyncException(message);

/// <summary>Banco do JW Library ilegível, inconsistente ou que não pôde ser gravado.</summary>
public sealed class InvalidDatabaseException(string message) : PoolSyncException(message);

/// <summary>Versão do esquema do banco do JW Library que este aplicativo não sabe gravar.</summary>
public sealed class UnsupportedSchemaException(int version)
    : PoolSyncException($"O banco do JW Library usa o esquema {version}, que esta versão do PoolSync não conhece; atualize o aplicativo.")
{
    public int Version { get; } = version;
}
