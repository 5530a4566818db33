using Microsoft.Data.Sqlite;

namespace PoolSync.Core.Db;

/// <summary>Versões do esquema do banco do JW Library (PRAGMA user_version) que este código sabe gravar.</summary>
public static class SchemaSupport
{
    /// <summary>
    /// Only versions in this set pass EnsureWritable. Adding one means every table and column the
    /// writer touches must exist in that schema.
    /// </summary>
    public static readonly IReadOnlySet<int> WritableVersions = new HashSet<int> { 14 };

    public static int ReadUserVersion(SqliteConnection conn)
        => Convert.ToInt32(Sql.Scalar(conn, null, "PRAGMA user_version"));

    /// <exception cref="UnsupportedSchemaException">Esquema desconhecido: gravar nele poderia corromper o banco.</exception>
    public static void EnsureWritable(int version)
    {
        // This check runs before the writer opens its transaction, so an unlisted version is
        // rejected before anything is deleted.
        if (!WritableVersions.Contains(version))
            throw new UnsupportedSchemaException(version);
    }
}
