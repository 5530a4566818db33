/*
 * Finds the JW Library user-data folder under the local application data directory by first
 * checking a fixed package folder under Packages and then the database file inside it. Locate
 * reports which of the two checks failed as a problem value. ExpectedLocation returns the path as
 * soon as the package folder exists, even when there is no database yet.
 */
using PoolSync.Desktop.Storage;

namespace PoolSync.Desktop.JwLibrary;

public sealed record JwLibraryLocation(string UserDataDir)
{
    public string DbPath => Path.Combine(UserDataDir, "userData.db");
    public string WalPath => DbPath + "-wal";
    public string ShmPath => DbPath + "-shm";
}

/// <summary>
/// Locate sets exactly one of the two values: a location when the database file exists, otherwise a
/// problem.
/// </summary>
public sealed record JwLibraryLocateResult(JwLibraryLocation? Location, JwLibraryProblem? Problem);

public sealed class JwLibraryLocator
{
    private string _localAppData;

    public const string PackageFolder = "WatchtowerBibleandTractSo.45909CDBADF3C_5rz59y55nfz3e";

    public JwLibraryLocator(string localAppData)
    {
        _localAppData = localAppData;
    }

    public static JwLibraryLocator Default()
    {
        return new JwLibraryLocator(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public JwLibraryLocateResult Locate()
    {
        var package = Path.Combine(_localAppData, "Packages", PackageFolder);
        if (!Directory.Exists(package))
            return new JwLibraryLocateResult(null, JwLibraryProblem.NotInstalled);

        var location = Expected(package);
        if (!File.Exists(location.DbPath))
            return new JwLibraryLocateResult(null, JwLibraryProblem.NoDatabase);

        return new JwLibraryLocateResult(location, null);
    }

    public JwLibraryLocation? ExpectedLocation()
    {
        var package = Path.Combine(_localAppData, "Packages", PackageFolder);
        return Directory.Exists(package) ? Expected(package) : null;
    }

    private static JwLibraryLocation Expected(string package)
    {
        return new JwLibraryLocation(Path.Combine(package, "LocalState", "Userdata"));
    }
}
