namespace PoolSync.Desktop.Sync;

/// <summary>Estado do aplicativo exibido na tela principal (e mapeado pelo tray no
/// PX.3).</summary>
public enum SyncStatusKind
{
    NotConfigured,
    Synced,
    Syncing,
    WaitingForJwLibraryToClose,
    WaitingForConfirmation,
    FirstSyncConfirmation,
    Conflicts,
    Offline,
    Paused,
    MassDeletionGuard,
    JwLibraryNotFound,
    /// <summary>Continha a conta (senha), mas ela não está neste aparelho: tela de
    /// entrar para restaurar — nunca se maquia como uma conta "nova" (spec §PX.2).</summary>
    SignedOut,
    UpdateRequired,
    Error,
    /// <summary>Limite de aparelhos da conta atingido (código ACCOUNT_FULL): a conta
    /// segue configurada, e esta tela orienta a remover um dispositivo (spec §Etapa 7
    /// "Se atingiu o limite: mostrar opção de remover um dispositivo").</summary>
    AccountFull,
}
