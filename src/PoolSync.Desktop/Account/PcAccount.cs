using System.Net.Http;
using NSec.Cryptography;
using PoolSync.Client.Account;
using PoolSync.Core.Net;
using PoolSync.Desktop.Storage;
using PoolSync.Protocol;

namespace PoolSync.Desktop.Account;

/// <summary>Montagem da conta real do PC a partir do layout do
/// <see cref="DesktopPaths"/>. Único ponto que conhece SO vs nome-da-máquina e onde
/// <see cref="CredentialStore"/> e <see cref="AccountFiles"/>
/// se encontram — o resto do tray só fala com <see cref="ClientAccount"/>.</summary>
public static class PcAccount
{
    /// <summary>Este PC como dispositivo diante do servidor: o nome da máquina e o SO.
    /// O nome é aparado a 64 caracteres (mesmo teto do servidor).</summary>
    public static DeviceInfoRequest ThisPc()
    {
        string name = Environment.MachineName;
        // Only names over 64 characters are cut, so a 70-character name keeps its first 64;
        // shorter names pass unchanged.
        if (name.Length > 64)
        {
            // The check above guarantees the slice is in range.
            name = name[..64];
        }

        // The OS is a fixed value, not read from the running system.
        return new DeviceInfoRequest(name, "windows");
    }

    /// <summary>Cria a conta do PC apontada para <paramref name="server"/>.</summary>
    public static ClientAccount Create(
        DesktopPaths paths,
        HttpMessageHandler handler,
        Uri server,
        string clientVersion,
        Argon2Parameters? argon = null,
        RetryPolicy? retry = null)
        => new(
            new CredentialStore(paths.CredentialsFile),
            new AccountFiles(paths.StateFile, new[] { paths.AppliedFile }),
            ThisPc(),
            handler,
            server,
            clientVersion,
            argon,
            retry);
}
