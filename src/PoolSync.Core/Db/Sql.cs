/*
 * Wraps Microsoft.Data.Sqlite in static helpers: every connection opens with pooling off, and
 * commands bind named parameters, turning null into DBNull on the way in and DBNull into null on
 * the way out. Exec, Insert and Scalar all build their command through Command, dispose it, and
 * attach the optional transaction to it.
 */
using Microsoft.Data.Sqlite;

namespace PoolSync.Core.Db;

/// <summary>Atalhos de SQLite: conexões sem pool (os caminhos são apagados logo depois) e comandos
/// com parâmetros, null ⇄ DBNull.</summary>
public static class Sql
{
    public static SqliteConnection OpenReadOnly(string path) => Open(path, SqliteOpenMode.ReadOnly);

    public static SqliteConnection Open(string path) => Open(path, SqliteOpenMode.ReadWrite);

    private static SqliteConnection Open(string path, SqliteOpenMode mode)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = mode, Pooling = false,
        }.ToString());
        conn.Open();
        return conn;
    }

    public static SqliteCommand Command(SqliteConnection conn, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public static void Exec(SqliteConnection conn, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var cmd = Command(conn, tx, sql, parameters);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Executa o INSERT e devolve o rowid da linha nova.</summary>
    public static long Insert(SqliteConnection conn, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        Exec(conn, tx, sql, parameters);
        // Runs on the same connection right after Exec, so it returns the rowid of that insert;
        // SQLite reports it as a 64-bit integer, which the cast to long relies on.
        return (long)Scalar(conn, tx, "SELECT last_insert_rowid()")!;
    }

    public static object? Scalar(SqliteConnection conn, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var cmd = Command(conn, tx, sql, parameters);
        var value = cmd.ExecuteScalar();
        // A NULL column and an empty result both come back as null, so callers cannot tell the two
        // apart.
        return value is DBNull ? null : value;
    }

    public static int? IntOrNull(this SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetInt32(i);

    public static string? StringOrNull(this SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
}
