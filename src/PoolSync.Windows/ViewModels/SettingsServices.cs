using PoolSync.Desktop.Updates;

namespace PoolSync.Windows.ViewModels;

/// <summary>
/// The page's way to act on the user's behalf, injected by the window.
///
/// A human signature on a DTO never leaves the server; the destructive account and
/// update operations only run on confirmation; and the service it leans on is
/// behind an interface, so the window hands in one that talks to the server.
/// </summary>
public sealed record SettingsServices
{
	/// <summary>
	/// Confirms a destructive action: message, title, and the label on the button
	/// that says Accept (<c>null</c> keeps Yes/No). True for Accept.
	/// </summary>
	public required Func<string, string, string?, Task<bool>> Confirm { get; init; }

	/// <summary>
	/// Prompts for the listed passwords. Values in label order, <c>null</c> to
	/// cancel. Its <see cref="PasswordPrompt.Validate"/> works on whatever was
	/// entered, so it runs without leaving the dialog and reports the reason.
	/// </summary>
	public required Func<PasswordPrompt, Task<string[]?>> AskPasswords { get; init; }

	/// <summary>The signed-in username.</summary>
	public required Func<string> Username { get; init; }

	/// <summary>
	/// Changes the password: the change-password route, and the only way when
	/// <c>must_change_password</c> is set, since nothing else works until it's done.
	/// </summary>
	public required Func<string, string, CancellationToken, Task> ChangePassword { get; init; }

	/// <summary>
	/// Deletes the account with its password (DELETE /account), and on success the
	/// window signs out. Used when the password is there to confirm it's the
	/// owner.
	/// </summary>
	public required Func<string, CancellationToken, Task> DeleteAccount { get; init; }

	/// <summary>
	/// Signs this device out (DELETE /devices/{id}) and then the user. Server's
	/// objection first, so a refused delete signs nothing out.
	/// </summary>
	public required Func<Task> SignOut { get; init; }

	/// <summary>
	/// Asks "delete all local backups for this account?" — on Yes (and only then,
	/// only after a destructive-scope re-auth, which already happened to get here)
	/// the window clears this device's local backups for the account.
	/// </summary>
	public required Func<Task> ClearLocalData { get; init; }

	/// <summary>
	/// Restores this account's backups from the server. Yes/No first, then a close
	/// second so the user can move whatever's in JW Library out of the way before
	/// it's overwritten. True if it restored anything; false if cancelled or failed.
	/// </summary>
	public required Func<Task<bool>> RestoreFromAccount { get; init; }

	/// <summary>Opens the device's backup folder in the file manager.</summary>
	public required Action OpenBackups { get; init; }

	/// <summary>Checks for a new release now (the same check the launch one makes).</summary>
	public required Func<CancellationToken, Task<UpdateCheckOutcome>> CheckUpdates { get; init; }

	/// <summary>The version waiting to download right now, null if there isn't one.</summary>
	public required Func<string?> UpdateReadyVersion { get; init; }

	/// <summary>Applies it and restarts into it.</summary>
	public required Func<Task> RestartForUpdate { get; init; }

	/// <summary>
	/// How far the download started at launch has got, or null if it isn't (a
	/// restored settings page asks once; the running event after that).
	/// </summary>
	public Func<UpdateProgress?>? CurrentUpdateProgress { get; init; }

	/// <summary>
	/// A throw from anywhere else, so a bug shows what it did rather than dying
	/// silently in a handler nothing watches.
	/// </summary>
	public Action<Exception>? Unexpected { get; init; }
}
