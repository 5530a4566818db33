using System.Globalization;
using Microsoft.Data.Sqlite;
using PoolSync.Core;
using PoolSync.Core.Db;
using PoolSync.Core.Model;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

/// <summary>Grava no banco do JW Library nesta ordem: bloqueia se ele
/// está aberto → copia o original para o backup rotativo → pluga uma cópia num diretório de
/// trabalho → roda as migrações reais → checkpoint/desliga WAL → troca atômica, guardando o
/// original sob o sufixo ".poolsync-old" até o sucesso (rollback em desastre).
///
/// A troca nunca é do banco sozinho nem do -wal/-shm sozinhos: juntos, esses arquivos formam
/// o estado daquele banco. Todos os sidecars e o banco são movidos juntos para ".poolsync-old" e,
/// se a troca falhar, voltam ao lugar.
///
/// Como a troca não é transacional — um crash no meio dos renames pode deixar a base movida com o
/// sufixo, ou o arquivo de staging para trás —, o passo de gravação usa um sufixo só de staging
/// (".poolsync-new"), e <see cref="RecoverInterruptedSwap"/> recompõe o conjunto na próxima
/// execução — preservando o que sobrar num diretório arquivado, nunca descartado em silêncio.</summary>
public sealed class SafeDbWriter
{
    /// <summary>
    /// This suffix marks the original base and sidecars set aside during Swap. Any file still
    /// carrying it blocks the next Swap until RecoverInterruptedSwap has dealt with it.
    /// </summary>
    private const string OldSuffix = ".poolsync-old";
    internal const string OldSuffixForRecovery = OldSuffix;
    /// <summary>
    /// Staging sits next to the base, so the final move into DbPath is a rename within the same
    /// folder.
    /// </summary>
    private const string NewSuffix = ".poolsync-new";

    private readonly DesktopPaths _paths;
    private readonly BackupRing _backups;
    private readonly IJwLibraryProcess _process;

    public SafeDbWriter(DesktopPaths paths, BackupRing backups, IJwLibraryProcess process)
    {
        _paths = paths;
        _backups = backups;
        _process = process;
    }

    /// <summary>Restaura a pasta do JW Library ao estado de antes de uma gravação interrompida
    /// (crash, queda de energia).</summary>
    internal void RecoverIfInterrupted(JwLibraryLocation location)
    {
        RecoverInterruptedSwap(location, _paths.RecoveredDir);
    }

    /// <summary>Grava o estado calculado no banco do JW Library de forma atômica e reversível.</summary>
    public DbSnapshot Write(JwLibraryLocation location, StudyState state)
    {
        // This check comes before the backup and the copy, so an open app costs no backup and no
        // migration.
        if (_process.IsRunning)
        {
            // Nem começa uma gravação com o JW Library aberto.
            throw new JwLibraryOpenException();
        }

        // Antes de tudo, recompõe a pasta se uma gravação anterior foi interrompida.
        RecoverInterruptedSwap(location, _paths.RecoveredDir);

        // The backup is taken from the untouched original. Its path travels in every
        // DesktopWriteException from Swap, so the user always has something to restore from.
        string backup = _backups.Save(location);

        // A fresh folder per write keeps leftovers from an earlier run from mixing with this copy.
        // The finally below deletes it on success and on failure.
        string work = Path.Combine(_paths.WorkDir, "write-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            string working = DbReader.CopyDatabase(location, work);
            StudyState newState = StudyWriter.Write(working, state);

            Consolidate(working);

            // Segunda checagem do processo: o usuário pode ter aberto o app durante a
            // migração/checkpoint (que demora), e trocar o arquivo debaixo de uma instância aberta a
            // deixaria com o banco antigo na memória — as gravações dela parariam de ir pro arquivo.
            if (_process.IsRunning)
            {
                throw new JwLibraryOpenException();
            }

            Swap(location, working, backup);
            // This is read after the swap, so it describes the file now at DbPath. The coordinator
            // compares it on the next cycle to tell whether the file was replaced.
            return new DbSnapshot(newState, File.GetCreationTimeUtc(location.DbPath));
        }
        finally
        {
            DbReader.TryDeleteDirectory(work);
        }
    }

    /// <summary>Recompõe o conjunto consistente de arquivos da pasta do JW Library depois de uma
    /// gravação interrompida à força (crash, queda de energia, kill do processo do PoolSync no meio
    /// da troca):
    ///
    ///  - Base sumiu: os arquivos ".poolsync-old" voltam ao lugar e o staging é apagado.
    ///  - Base existe e sobraram tanto ".poolsync-old" quanto ".poolsync-new": tudo isso é guardado
    ///    num subdiretório com data em <paramref name="recoveredDir"/> e a gravação é recusada,
    ///    informando onde os arquivos ficaram.
    ///  - Base existe e sobrou só um dos dois: os ".poolsync-old" vão para um subdiretório
    ///    "-anterior" com data e o staging é apagado.
    ///
    /// Aqui não se abre conexão SQLite nenhuma.</summary>
    internal static void RecoverInterruptedSwap(JwLibraryLocation location, string recoveredDir)
    {
        // The base comes last, so when the originals are moved back it returns after its sidecars.
        // If that is cut short, the base is still missing and the next run takes the same branch
        // again.
        var components = new[] { location.ShmPath, location.WalPath, location.DbPath };
        var finalNew = location.DbPath + NewSuffix;
        bool anyOld = components.Any(f => File.Exists(f + OldSuffix));
        bool anyNew = File.Exists(finalNew);
        if (!anyOld && !anyNew)
        {
            return;
        }

        string? archived = null;
        try
        {
            // A missing base means the crash came after the originals were set aside and before
            // staging took their place, so the ".poolsync-old" files are the only complete set.
            if (!File.Exists(location.DbPath))
            {
                foreach (var component in components.Where(f => File.Exists(f + OldSuffix)))
                {
                    File.Move(component + OldSuffix, component);
                }
                // File.Delete does not throw when the file is absent, so this also covers runs
                // where staging was never created.
                File.Delete(finalNew); // Staging vestigial, se existir; nunca chegou a ser a base.
            }
            else
            {
                // With the base present and both leftovers around, no set is discarded. Everything
                // is archived and the write is refused below.
                if (anyOld && anyNew)
                {
                    string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                    string dir = Path.Combine(recoveredDir, timestamp);
                    // Folder names go timestamp, timestamp-2, timestamp-3…, so two recoveries in
                    // the same second never share a folder.
                    int attempt = 2;
                    while (Directory.Exists(dir))
                    {
                        dir = Path.Combine(recoveredDir, $"{timestamp}-{attempt}");
                        attempt++;
                    }

                    Directory.CreateDirectory(dir);
                    // Only files that exist are moved, and the staging file is archived with them.
                    foreach (string component in components.Select(f => f + OldSuffix).Append(finalNew).Where(File.Exists))
                    {
                        File.Move(component, Path.Combine(dir, Path.GetFileName(component)));
                    }
                    archived = dir;
                }
                else
                {
                    // Only old files left means the swap finished but their cleanup failed; they
                    // go to a "-anterior" folder. Only staging left means the originals never
                    // moved, so it is just deleted.
                    var leftovers = components.Select(f => f + OldSuffix).Where(File.Exists).ToList();
                    if (leftovers.Count > 0)
                    {
                        string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                        string dir = Path.Combine(recoveredDir, timestamp + "-anterior");
                        int attempt = 2;
                        while (Directory.Exists(dir))
                        {
                            dir = Path.Combine(recoveredDir, $"{timestamp}-anterior-{attempt}");
                            attempt++;
                        }

                        Directory.CreateDirectory(dir);
                        foreach (string extra in leftovers)
                        {
                            File.Move(extra, Path.Combine(dir, Path.GetFileName(extra)));
                        }
                    }
                    File.Delete(finalNew);
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Se sobrar rastro ".poolsync-old", a checagem de Swap recusa a troca.
        }

        // The refusal is thrown outside the try, so it reaches the caller even though I/O failures
        // above are swallowed.
        if (archived != null)
        {
            throw new DesktopWriteException("Uma gravação interrompida foi encontrada; os arquivos originais foram guardados em " + archived + ". Restaure pelo backup do JW Library se faltar algo.", "");
        }
    }

    /// <summary>Faz o checkpoint do -wal na cópia de trabalho e apaga os sidecars; recusa se
    /// sobrarem alterações no -wal.</summary>
    private static void Consolidate(string db)
    {
        try
        {
            // Without pooling, the file is closed when the connection is disposed, so the sidecar
            // deletes and the copy in Stage do not meet a handle still held by the pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = db,
                Pooling = false,
            };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // TRUNCATE writes every WAL frame into the main file and leaves the -wal at
                    // zero bytes, which is what the length check below expects.
                    command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    command.ExecuteNonQuery();
                }
            }
        }
        catch (SqliteException ex)
        {
            throw new InvalidDatabaseException($"Não foi possível consolidar o banco (SQLite {ex.SqliteErrorCode}); nada foi alterado.");
        }

        var wal = new FileInfo(db + "-wal");
        // A non-empty -wal still holds changes outside the main file. Stage copies only the main
        // file, so those changes would be lost.
        if (wal.Exists && wal.Length > 0)
        {
            throw new InvalidDatabaseException("O banco ainda tem alterações no -wal que não puderam ser consolidadas; nada foi alterado.");
        }

        File.Delete(db + "-wal");
        File.Delete(db + "-shm");
    }

    private static void Swap(JwLibraryLocation location, string newDb, string backup)
    {
        var spares = new[] { location.DbPath, location.WalPath, location.ShmPath };
        // Moving on top of an earlier set of ".poolsync-old" files would mix two generations of
        // originals, so the write stops with nothing touched.
        if (spares.Any(data => File.Exists(data + OldSuffix)))
        {
            throw new DesktopWriteException("Existe uma gravação interrompida pendente; nada foi alterado.", backup);
        }

        string staged = location.DbPath + NewSuffix;
        var moved = new List<string>();
        bool valid = false;

        try
        {
            // Staging is written and flushed before any original moves. A failure here leaves only
            // the staging file, which the catch deletes.
            Stage(newDb, staged);

            // Banco e sidecars saem juntos do caminho, sob o sufixo ".poolsync-old".
            foreach (string component in spares.Where(File.Exists))
            {
                // Files are moved in the order db, wal, shm, and only the ones that exist. moved
                // records each one, so the rollback knows exactly what to put back.
                File.Move(component, component + OldSuffix);
                moved.Add(component);
            }

            File.Move(staged, location.DbPath);
            valid = true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            TryDelete(staged);
            // Nothing was moved, so the originals are all in place.
            if (moved.Count == 0)
            {
                throw new DesktopWriteException("Não foi possível gravar no banco do JW Library; nada foi alterado.", backup);
            }

            // Devolve os originais ao lugar, na ordem inversa.
            try
            {
                if (valid && File.Exists(location.DbPath))
                {
                    File.Delete(location.DbPath);
                }

                // The reverse order puts the base back last. If this stops halfway, the base is
                // missing and RecoverInterruptedSwap restores the rest on the next run.
                foreach (string component in moved.AsEnumerable().Reverse())
                {
                    if (File.Exists(component + OldSuffix))
                    {
                        File.Move(component + OldSuffix, component);
                    }
                }
            }
            catch (Exception restore) when (restore is System.IO.IOException or UnauthorizedAccessException)
            {
                // Some originals may still carry the suffix here, so only the backup is offered as
                // the way back.
                throw new DesktopWriteException(
                    "Falha ao gravar e ao restaurar o banco do JW Library. Restaure o backup " +
                    Path.GetFileName(backup)
                    + " pelo próprio JW Library.",
                    backup);
            }

            throw new DesktopWriteException("Não foi possível gravar no banco do JW Library; nada foi alterado.", backup);
        }

        // The swap has already succeeded; a failure deleting an old file does not undo it. The
        // leftover goes to the "-anterior" folder on the next recovery.
        foreach (string old in moved)
        {
            try
            {
                File.Delete(old + OldSuffix);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                // O rastro que sobrar é tratado por RecoverInterruptedSwap na próxima gravação.
            }
        }
    }

    /// <summary>Apaga o arquivo, ignorando falhas de E/S.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Copia o banco consolidado para o arquivo de staging ao lado da base, forçando a
    /// escrita no disco antes da troca.</summary>
    private static void Stage(string source, string target)
    {
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            input.CopyTo(output);
            // flushToDisk pushes the bytes to storage before the rename, so a power cut after the
            // swap does not leave a base whose contents never reached the disk.
            output.Flush(flushToDisk: true);
        }
    }
}
