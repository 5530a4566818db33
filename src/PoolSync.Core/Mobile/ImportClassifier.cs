namespace PoolSync.Core.Mobile;

using System.Linq;
using PoolSync.Core.Model;

/// <summary>
/// Pure classification helpers for device-offered study.
/// </summary>
public static class ImportClassifier
{
    /// <summary>
    /// Whether the device looks restored: among records that differ between the
    /// last-imported and the last-offered state, more now match the last-offered
    /// state than the last-imported one. Ties are not a restore. A first import
    /// (no last-offered state) is never a restore.
    /// </summary>
    public static bool WasRestored(StudyState lastImport, StudyState? lastOffered, StudyState newImport)
    {
        if (lastOffered == null)
        {
            return false;
        }

        int restoreShaped = 0;
        int deletionShaped = 0;
        // The union lets a record missing from either state take part, so additions and deletions
        // count as well as edits.
        foreach (RecordKey key in lastImport.Records.Keys.Union(lastOffered.Records.Keys))
        {
            string importHash = ContentHash.Of(lastImport.Get(key));
            string offeredHash = ContentHash.Of(lastOffered.Get(key));
            if (importHash == offeredHash)
            {
                continue; // same in the last import and the last offer
            }

            // A record whose current content matches neither state counts toward neither side.
            string currentHash = ContentHash.Of(newImport.Get(key));
            if (currentHash == offeredHash)
            {
                restoreShaped++;
            }
            else if (currentHash == importHash)
            {
                deletionShaped++;
            }
        }

        // Strictly greater, so ties fall back to the last import. For example, three
        // restore-shaped and three deletion-shaped records give false, as do zero differences.
        return restoreShaped > deletionShaped;
    }

    /// <summary>
    /// The base for two-way reconciliation against the device payload: the
    /// last-offered state when the device looks restored, otherwise the
    /// last-imported state.
    /// </summary>
    public static StudyState DeviceBase(StudyState lastImport, StudyState? lastOffered, StudyState newImport) =>
        WasRestored(lastImport, lastOffered, newImport) ? lastOffered! : lastImport;
}
