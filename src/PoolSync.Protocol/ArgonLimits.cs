namespace PoolSync.Protocol;

/// <summary>Argon2id parameter limits. The caps below keep a hostile or misbehaving login response from steering
/// the client into unbounded Argon2 memory, parallelism, or pass counts.</summary>
public static class ArgonLimits
{
    /// <summary>Argon2id salt size in bytes.</summary>
    public const int SaltSize = 16;

    /// <summary>Upper bound on Argon2id memory cost (KiB) accepted in a server prehash response.</summary>
    public const int MaxMemoryKiB = 262144; // 256 MiB

    /// <summary>Strongest accepted Argon2id passes from a server prehash response.</summary>
    public const int MaxPasses = 10;

    /// <summary>Expected parallelism (p=1) from a server prehash response.</summary>
    public const int Parallelism = 1;
}
