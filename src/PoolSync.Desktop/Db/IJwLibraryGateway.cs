using PoolSync.Core.Model;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>Fachada sobre o banco real do JW Library usada pela sincronização e pelo backup
/// de início de execução, abstraindo o leitor/escritor.</summary>
public interface IJwLibraryGateway
{
    JwLibraryLocateResult Locate();

    DbSnapshot Read(JwLibraryLocation location);

    /// <summary>
    /// Write returns a DbSnapshot, the same shape Read returns, so callers handle both alike.
    /// </summary>
    DbSnapshot Write(JwLibraryLocation location, StudyState state);

    /// <summary>Salva o arquivo atual na rodada de backups e devolve o caminho salvo.</summary>
    string Backup(JwLibraryLocation location);
}
