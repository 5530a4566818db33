namespace PoolSync.Windows.ViewModels;

/// <summary>
/// A password / credentials prompt, described for the window: <see cref="Validate"/>
/// decides Accept (returning null) or Reject (returning the message to show) from
/// the entered values alone, with no I/O, so it can run so. The presenter owns the
/// confirmations and the progress around it.
/// </summary>
public sealed record PasswordPrompt(
    string Title,
    string Text,
    string ConfirmLabel,
    IReadOnlyList<string> Labels,
    Func<string[], string?> Validate);
