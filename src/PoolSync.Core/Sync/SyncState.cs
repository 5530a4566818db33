using System.Collections.Immutable;
using PoolSync.Core.Model;

namespace PoolSync.Core.Sync;

/// <summary>Edição concorrente da mesma chave: <see cref="Kept"/> é a versão que está no estado agora;
/// <see cref="Discarded"/>, a que perdeu (null = exclusão). As duas ficam para o usuário decidir.</summary>
public sealed record Conflict(
    RecordKey Key,
    StudyRecord? Kept,
    HlcTimestamp KeptTimestamp,
    StudyRecord? Discarded,
    HlcTimestamp DiscardedTimestamp);

/// <summary>Um pacote selado esperando envio.</summary>
public sealed record OutboxItem(Guid Id, byte[] Blob);

/// <summary>O estado sincronizado: os registros, a versão (hash + carimbo) de cada chave — exclusões incluídas,
/// com hash vazio — e os conflitos ainda não resolvidos.</summary>
public sealed record SyncState(
    StudyState State,
    ImmutableDictionary<RecordKey, VersionInfo> Versions,
    ImmutableDictionary<RecordKey, Conflict> Conflicts)
{
    /// <summary>Hash que marca uma exclusão em <see cref="Versions"/>.</summary>
    public const string DeletedHash = "";

    /// <summary>
    /// Shared starting state with no records, versions or conflicts; being immutable, one instance
    /// serves every caller.
    /// </summary>
    public static SyncState Empty { get; } = new(StudyState.Empty,
        ImmutableDictionary<RecordKey, VersionInfo>.Empty, ImmutableDictionary<RecordKey, Conflict>.Empty);
}

/// <summary>Forma JSON do <see cref="SyncState"/>, no estado local e no snapshot.</summary>
public sealed record SyncStateDto(
    IReadOnlyList<StudyRecord> Records,
    IReadOnlyList<SyncStateDto.Version> Versions,
    IReadOnlyList<Conflict> Conflicts)
{
    public sealed record Version(RecordKey Key, VersionInfo Info);

    /// <param name="withConflicts">true (arquivo de estado local) guarda os conflitos; false (snapshot, compartilhado
    /// com os outros aparelhos) os deixa de fora.</param>
    public static SyncStateDto From(SyncState state, bool withConflicts)
        => new(state.State.Records.Values.ToList(),
            state.Versions.Select(v => new Version(v.Key, v.Value)).ToList(),
            withConflicts ? state.Conflicts.Values.ToList() : []);

    /// <summary>
    /// ToImmutableDictionary throws ArgumentException on a repeated key, so Validate, which rejects
    /// repeated records and versions, should run first.
    /// </summary>
    public SyncState ToSyncState()
        => new(StudyState.From(Records),
            Versions.ToImmutableDictionary(v => v.Key, v => v.Info),
            Conflicts.ToImmutableDictionary(c => c.Key));

    /// <summary>Confere a estrutura de um estado decifrado: nada nulo, registros válidos, chaves únicas e
    /// cada registro com a sua versão.</summary>
    public void Validate()
    {
        // Deserialized JSON can leave a list null; this check comes first because every later
        // check enumerates the lists.
        if (Records is null || Versions is null || Conflicts is null)
            Fail("listas ausentes");
        foreach (var record in Records) RecordValidator.Validate(record);
        if (Records.Select(r => r.Key).Distinct().Count() != Records.Count) Fail("registros repetidos");
        // Hash may be the empty DeletedHash but never null; a stamp with no DeviceId is rejected.
        if (Versions.Any(v => v?.Info?.Timestamp is null || v.Info.Hash is null || string.IsNullOrEmpty(v.Info.Timestamp.DeviceId)))
            Fail("versão inválida");
        var versions = Versions.Select(v => v.Key).ToHashSet();
        if (versions.Count != Versions.Count) Fail("versões repetidas");
        // Each record needs a version, but not the reverse: a deletion keeps its version with no
        // record.
        if (Records.Any(r => !versions.Contains(r.Key))) Fail("registro sem versão");
        if (Conflicts.Any(c => c?.KeptTimestamp is null || c.DiscardedTimestamp is null)) Fail("conflito inválido");
    }

    /// <summary>
    /// Every structural failure surfaces as PoolSyncCryptoException, with the reason appended to
    /// the message.
    /// </summary>
    private static void Fail(string reason) => throw new PoolSyncCryptoException("Estado inválido: " + reason + ".");
}
