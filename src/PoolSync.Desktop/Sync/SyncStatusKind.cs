namespace PoolSync.Desktop.Sync;

/// <summary>Estado do aplicativo exibido na tela principal (e mapeado pelo tray).</summary>
public enum SyncStatusKind
{
    /// <summary>
    /// Values follow declaration order from zero, so NotConfigured is the default value; inserting
    /// or reordering members changes every later numeric value.
    /// </summary>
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
    /// entrar para restaurar — nunca se maquia como uma conta "nova".</summary>
    SignedOut,
    UpdateRequired,
    Error,
    /// <summary>Limite de aparelhos da conta atingido (código device_limit): a conta
    /// segue configurada, e esta tela orienta a remover um dispositivo ("Se atingiu o limite: mostrar
    /// opção de remover um dispositivo").</summary>
    AccountFull,
}
