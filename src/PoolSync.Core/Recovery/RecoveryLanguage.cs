using System.Numerics;
using System.Security.Cryptography;

namespace PoolSync.Core.Recovery;

/// <summary>Idioma usado pelo código de recuperação alfanumérico.</summary>
public enum RecoveryLanguage
{
    /// <summary>
    /// English is ordinal zero, so it is the enum's default value.
    /// </summary>
    English,
    Portuguese
}
