using Microsoft.Data.Sqlite;
using PoolSync.Core;
using PoolSync.Core.Db;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>
/// Leitura que não atrapalha o usuário. O banco é copiado por completo antes de o
/// Core o abrir; o arquivo vivo nunca recebe escrita. Se mudar durante a cópia,
/// tenta de novo.
/// </summary>
public sealed class DbReader(DesktopPaths paths)
{
    /// <summary>
    /// Five attempts with 100 ms between them wait about 400 ms in all before giving up.
    /// </summary>
    const int MaxCopyAttempts = 5;
    const int RetryDelayMs = 100;
    const int WalHeaderLength = 32;

    /// <summary>
    /// AsyncLocal keeps a hook set by one test from firing in another test's async flow.
    /// </summary>
    private static readonly AsyncLocal<Action<int>?> AfterDbCopied = new();

    /// <summary>
    /// Chamado entre a cópia do banco e a do WAL, em coreografia de teste.
    /// </summary>
    internal static Action<int>? AfterDbCopiedForTests { get => AfterDbCopied.Value; set => AfterDbCopied.Value = value; }

    public DbSnapshot Read(JwLibraryLocation location)
    {
        // Uma troca interrompida pode deixar o banco ausente; recupera antes de ler.
        SafeDbWriter.RecoverInterruptedSwap(location, paths.RecoveredDir);

        if (!File.Exists(location.DbPath))
            throw new InvalidDatabaseException("O banco do JW Library não foi encontrado.");

        // Lida antes da cópia.
        var created = File.GetCreationTimeUtc(location.DbPath);
        // A unique folder per read, so concurrent reads never share the copied files.
        var work = Path.Combine(paths.WorkDir, "read-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var db = CopyDatabase(location, work);
            // The integrity check runs on the copy, never on the live file.
            QuickCheck(db);
            return new DbSnapshot(StudyReader.Read(db), created);
        }
        finally
        {
            TryDeleteDirectory(work);
        }
    }

    // Assinatura de um arquivo: existência, tamanho, data de escrita e, no WAL, o header.
    private readonly record struct FileSignature(bool Exists, long Length, DateTime LastWriteUtc, string Header);

    private static FileSignature Sign(string path, bool withHeader = false)
    {
        var fi = new FileInfo(path);
        // A missing file yields default. Two reads of a file that stays missing compare equal, so
        // its absence counts as unchanged.
        if (!fi.Exists) return default;
        // Only the WAL gets a header. A WAL reset rewrites its header (checkpoint sequence and
        // salts), which can change even when length and write time do not.
        return new FileSignature(true, fi.Length, fi.LastWriteTimeUtc, withHeader ? ReadHeader(path) : "");
    }

    /// <summary>
    /// Primeiros 32 bytes do arquivo (o header do WAL), em hex. FileShare.Delete deixa
    /// o JW Library apagar ou renomear o arquivo enquanto o lemos.
    /// </summary>
    private static string ReadHeader(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[WalHeaderLength];
            // A WAL shorter than 32 bytes yields only the bytes read, without throwing.
            var n = stream.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            return Convert.ToHexString(buf, 0, n);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // O arquivo sumiu entre o FileInfo e o Open. As duas leituras devolvem
            // assinaturas distintas e a tentativa se repete.
            return "?";
        }
    }

    // Copia o .db e o WAL: copiar só o .db de um banco com WAL devolveria a foto
    // antiga sem que ninguém perceba.
    internal static string CopyDatabase(JwLibraryLocation location, string dir)
    {
        var dest = Path.Combine(dir, "userData.db");
        for (var attempt = 1; attempt <= MaxCopyAttempts; attempt++)
        {
            var before = Sign(location.DbPath);
            var walBefore = Sign(location.WalPath, withHeader: true);

            // A missing database fails at once and is not retried.
            if (!before.Exists) throw new InvalidDatabaseException("O banco do JW Library não foi encontrado.");

            var copied = true;
            try
            {
                CopyShared(location.DbPath, dest);

                AfterDbCopiedForTests?.Invoke(attempt);

                // With no source WAL, a -wal left by an earlier attempt is deleted so it cannot
                // pair with this database copy.
                if (walBefore.Exists) CopyShared(location.WalPath, dest + "-wal");
                else File.Delete(dest + "-wal");
            }
            catch (FileNotFoundException)
            {
                // A file that vanished mid-copy counts as a change, and the copy is retried.
                copied = false;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // FileNotFoundException is itself an IOException, so it must be caught above this
                // clause. Other I/O errors are not retried.
                throw new InvalidDatabaseException("Não foi possível ler o banco do JW Library agora; tentando de novo.");
            }

            // Record-struct equality compares all four fields, so any change in existence, size,
            // write time or WAL header forces another attempt.
            if (copied && before == Sign(location.DbPath) && walBefore == Sign(location.WalPath, withHeader: true))
                return dest;

            if (attempt == MaxCopyAttempts)
                throw new InvalidDatabaseException("O banco do JW Library mudou durante a leitura; tentando de novo.");

            Thread.Sleep(RetryDelayMs);
        }
        // Reached only if MaxCopyAttempts is below 1.
        throw new InvalidDatabaseException("O banco do JW Library mudou durante a leitura; tentando de novo.");
    }

    // Pooling=False: os caminhos se repetem entre leituras e o pool guardaria um handle
    // aberto contra um arquivo que é apagado logo em seguida, bloqueando o
    // Directory.Delete do finally.

    private static void QuickCheck(string db)
    {
        try
        {
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = db, Pooling = false
            };
            using var c = new SqliteConnection(csb.ToString());
            c.Open();
            using var q = c.CreateCommand();
            q.CommandText = "PRAGMA quick_check;";
            // quick_check returns a single "ok" row when clean; otherwise the first row is the
            // first problem found.
            if (q.ExecuteScalar() is not "ok")
                throw new InvalidDatabaseException("O banco do JW Library falhou na verificação de integridade.");
        }
        catch (SqliteException e)
        {
            // Corrupção pode manifestar como ERROR ("database disk image is malformed")
            // em vez de falha do quick_check. Nos dois casos o banco é inutilizável e o
            // usuário precisa ser avisado pelo caminho previsto, não por um crash.
            throw new InvalidDatabaseException($"Banco do JW Library ilegível (SQLite {e.SqliteErrorCode}).");
        }
    }

    private static void CopyShared(string source, string target)
    {
        using var src = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // FileMode.Create truncates a target left by an earlier attempt.
        using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        src.CopyTo(dst);
    }

    internal static void TryDeleteDirectory(string dir)
    {
        try { Directory.Delete(dir, recursive: true); }
        catch (IOException) { /* já limpo */ }
        catch (UnauthorizedAccessException) { /* arquivo preso por outro processo */ }
    }
}

/// <summary>Leitura com a data de criação do arquivo do banco.</summary>
public sealed record DbSnapshot(Core.Model.StudyState State, DateTime CreatedUtc);
