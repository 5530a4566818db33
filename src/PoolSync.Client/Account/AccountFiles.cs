namespace PoolSync.Client.Account;

/// <summary>The local files of the account: the state file, plus whatever else must go when the device forgets the account.</summary>
public sealed record AccountFiles(string StateFile, IReadOnlyList<string> ForgetAlso);
