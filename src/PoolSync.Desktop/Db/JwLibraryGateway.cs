/*
 * Passes location, read, write and backup calls to the injected locator, reader, writer and backup
 * ring. When locating finds no database but an interrupted swap left its recovery file, it
 * recovers that swap and locates again.
 */
using PoolSync.Core;
using PoolSync.Desktop.JwLibrary;

namespace PoolSync.Desktop.Db;

public sealed class JwLibraryGateway(
    JwLibraryLocator locator,
    DbReader reader,
    SafeDbWriter writer,
    BackupRing backups) : IJwLibraryGateway
{
    public JwLibraryLocateResult Locate()
    {
        var result = locator.Locate();
        // NoDatabase alone may mean a swap stopped midway, so recovery runs only when the file
        // with the recovery suffix exists at the expected location.
        if (result.Problem == JwLibraryProblem.NoDatabase
            && locator.ExpectedLocation() is { } expected
            && File.Exists(expected.DbPath + SafeDbWriter.OldSuffixForRecovery))
        {
            writer.RecoverIfInterrupted(expected);
            result = locator.Locate();
        }
        return result;
    }
    public DbSnapshot Read(JwLibraryLocation location) => reader.Read(location);
    public DbSnapshot Write(JwLibraryLocation location, Core.Model.StudyState state) => writer.Write(location, state);
    public string Backup(JwLibraryLocation location) => backups.Save(location);
}

public sealed class JwLibraryOpenException : PoolSyncException
{
    public JwLibraryOpenException() : base("O JW Library está aberto; feche-o para aplicar as alterações.") { }
}

public sealed class DesktopWriteException(string message, string backupPath) : PoolSyncException(message)
{
    public string BackupPath { get; } = backupPath;
}
