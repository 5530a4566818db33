namespace PoolSync.Core.Db;

/// <summary>Confere o banco inteiro depois de uma gravação: integridade e chaves estrangeiras.</summary>
public static class DbValidator
{
    /// <exception cref="InvalidDatabaseException">O banco gravado não passou na verificação.</exception>
    public static void EnsureValid(string dbPath)
    {
        using var conn = Sql.Open(dbPath);
        // integrity_check returns the single row "ok" only when the database is intact.
        if (Sql.Scalar(conn, null, "PRAGMA integrity_check") is not "ok")
            throw new InvalidDatabaseException("O banco gravado falhou na verificação de integridade.");
        // foreign_key_check returns no rows when every reference resolves; any row means a broken
        // reference.
        if (Sql.Scalar(conn, null, "PRAGMA foreign_key_check") is not null)
            throw new InvalidDatabaseException("O banco gravado tem referências quebradas entre tabelas.");
    }
}
