using PoolSync.Client.Sync;

namespace PoolSync.Desktop.Sync;

/// <summary>O estado da sincronização para a tela: o tipo, quantas alterações esperam, a frase de um erro, as
/// contagens da primeira sincronização e o veredito da trava contra exclusão em massa.</summary>
public sealed record CoordinatorStatus(
    SyncStatusKind Kind,
    int PendingChanges = 0,
    string? Message = null,
    int LocalCount = 0,
    int AccountCount = 0,
    GuardVerdict? Guard = null);
