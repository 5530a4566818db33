namespace PoolSync.Desktop.JwLibrary;

/// <summary>Por que a detecção do JW Library falhou — cada um pede uma ação diferente
/// na tela (escolher a pasta manualmente, ou abrir o JW Library para criar o banco).</summary>
public enum JwLibraryProblem
{
    /// <summary>
    /// Leads the screen to ask for the folder manually.
    /// </summary>
    NotInstalled,
    /// <summary>
    /// Leads the screen to ask the user to open JW Library.
    /// </summary>
    NoDatabase,
}
