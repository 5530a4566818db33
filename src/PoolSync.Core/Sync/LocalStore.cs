using NSec.Cryptography;
using PoolSync.Core.Crypto;
using PoolSync.Core.Model;
using System.Text.Json;
using PoolSync.Protocol;

namespace PoolSync.Core.Sync;

/// Known errors reading/writing the local state file and loading it.
public class LocalStateAccessException(string message) : Exception(message);

/// <summary>
/// The local state is sealed with the account key and written through a temporary file that
/// replaces the real one.
/// </summary>
public static class LocalStore
{
    public static void Save(string path, byte[] accountKey, LocalState state)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(state, PoolSyncJson.Options);
            // Opening must pass the same associated data, which ties the sealed blob to this use.
            var blob = SecretBox.Seal(accountKey, json, AssociatedData.For(AssociatedData.LocalState));
            var tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(blob);
                // Flushed to disk before the swap, so the replace never publishes a file whose
                // bytes are not yet written.
                fs.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path))
                File.Replace(tmp, path, null);   // atomic
            else
                File.Move(tmp, path, true);
        }
        catch (IOException)
        {
            // Best-effort cleanup of the temp file. Only IO and access errors are mapped; anything
            // else, such as sealing errors, propagates as is.
            try { File.Delete(path + ".tmp"); } catch { }
            throw new LocalStateAccessException("Não foi possível gravar o estado local: arquivo inacessível.");
        }
        catch (UnauthorizedAccessException)
        {
            try { File.Delete(path + ".tmp"); } catch { }
            throw new LocalStateAccessException("Não foi possível gravar o estado local: arquivo inacessível.");
        }
    }

    public static LocalState? Load(string path, byte[] accountKey)
    {
        // No file means no local state; the engine then bootstraps from the server.
        if (!File.Exists(path)) return null;
        // FileNotFound and DirectoryNotFound are caught before IOException, their base type, so a
        // file removed after the Exists check counts as absent rather than inaccessible.
        try
        {
            var blob = File.ReadAllBytes(path);
            var json = SecretBox.Open(accountKey, blob, AssociatedData.For(AssociatedData.LocalState));
            LocalState? state;
            try { state = JsonSerializer.Deserialize<LocalState>(json, PoolSyncJson.Options); }
            catch (JsonException) { throw new PoolSyncCryptoException("Estado local corrompido."); }
            catch (NotSupportedException) { throw new PoolSyncCryptoException("Estado local corrompido."); }
            catch (InvalidOperationException) { throw new PoolSyncCryptoException("Estado local corrompido."); }
            // The decrypted file is trusted, but Deserialize may come out
            // null or incomplete if it was handcrafted with valid AEAD.
            if (state?.Sync is null || state.Outbox is null || state.KnownDeviceIds is null ||
                string.IsNullOrEmpty(state.DeviceId))
                throw new PoolSyncCryptoException("Estado local corrompido.");
            // Null entries are rejected. A missing list becomes empty so callers can iterate
            // without null checks.
            if (state.PendingNewDevices is not null)
                if (state.PendingNewDevices.Any(d => d is null))
                    throw new PoolSyncCryptoException("Estado local corrompido.");
            state = state with { PendingNewDevices = state.PendingNewDevices ?? Array.Empty<DeviceDto>() };
            // Each pending item needs a blob: a handcrafted cache with `"outbox":[null]` or
            // `{"opId":...}` (JSON with an authenticated sealed box) would blow up later with a
            // NullReferenceException/KeyNotFound instead of the terminal PoolSyncCryptoException.
            foreach (var item in state.Outbox)
                if (item is null || item.Blob is null)
                    throw new PoolSyncCryptoException("Estado local corrompido.");
            // The dashboard view also comes from a decrypted JSON (handcrafted with
            // valid AEAD) — each cached record re-enters the normal validation, so
            // DashboardView can trust its values without defensive try per render.
            if (state.DeviceBase is not null)
                foreach (var r in state.DeviceBase) RecordValidator.Validate(r);
            if (state.LastImport is not null)
                foreach (var r in state.LastImport) RecordValidator.Validate(r);
            if (state.LastOffered is not null)
                foreach (var r in state.LastOffered) RecordValidator.Validate(r);
            // Structurally validated SyncState (a handcrafted cache must not surface as junk data).
            state.Sync.Validate();
            return state;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (IOException)
        {
            throw new LocalStateAccessException("Não foi possível ler o estado local: arquivo inacessível.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new LocalStateAccessException("Não foi possível ler o estado local: arquivo inacessível.");
        }
    }
}
