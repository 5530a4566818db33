/*
 * Backs the Settings page. It loads the stored startup and ask-before-applying options into
 * observable properties and writes each user change straight back to the settings store. Account,
 * backup, local-data and update actions go through the injected SettingsServices callbacks. The
 * values stay at their defaults until Refresh runs, and the _loading flag keeps that load from
 * being saved back. Account actions run through ActAsync, which sets Busy and turns each outcome
 * or failure into a Message string.
 */
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using System.Windows;
using PoolSync.Core;
using PoolSync.Core.Net;
using PoolSync.Desktop.Storage;
using PoolSync.Desktop.Updates;
using PoolSync.Protocol;
using Strings = PoolSync.Windows.Resources.Strings;
namespace PoolSync.Windows.ViewModels;

public enum PillTone
{
    Green,
    Blue,
    Amber,
    Orange,
    Gray,
    Red,
}

/// <summary>The Settings page: startup, ask before applying, the account, backups, local data and updates.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly AutoStart _autoStart;
    private readonly string _exePath;
    /// <summary>
    /// True only while Refresh copies stored values into the properties, so the change handlers
    /// neither save nor toggle autostart for values that came from the store.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(SettingsStore settings, AutoStart autoStart,
        string exePath, string version)
    {
        _settings = settings;
        _autoStart = autoStart;
        _exePath = exePath;
        Version = version;
    }

    public StorageBarViewModel? Storage { get; init; }

    /// <summary>
    /// Required because Refresh and every command call through it; being init-only, it cannot be
    /// swapped after construction.
    /// </summary>
    public required SettingsServices Services { get; init; }

    public string Version { get; }

    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _askBeforeApplying;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _updateText = "";
    [ObservableProperty] private bool _canRestart;
    [ObservableProperty] private bool _busy;

    /// <summary>Reads the settings, the account and the update state again.</summary>
    public void Refresh()
    {
        // Set around the two assignments because each one fires its generated On…Changed handler,
        // which would otherwise write the just-loaded value back.
        _loading = true;
        var settings = _settings.Load();
        StartWithWindows = settings.StartWithWindows;
        AskBeforeApplying = settings.AskBeforeApplying;
        _loading = false;
        // A null username shows the no-account text instead.
        Username = Services.Username() ?? Strings.Settings_NoAccount;
        // The progress source is optional; if it is missing or returns null, the update text is
        // left unchanged.
        if (Services.CurrentUpdateProgress?.Invoke() is { } progress) OnUpdateProgress(progress);
    }

    public void OnUpdateProgress(UpdateProgress progress)
    {
        // A phase not listed keeps the current UpdateText rather than blanking it; Downloading
        // puts the percent into its format string.
        UpdateText = progress.Phase switch
        {
            UpdatePhase.Checking => Strings.Settings_Update_Progress_Checking,
            UpdatePhase.Downloading => StatusText.Format(Strings.Settings_Update_Progress_Downloading, progress.Percent),
            UpdatePhase.Ready => Strings.Settings_Update_Progress_Ready,
            UpdatePhase.Installing => Strings.Settings_Update_Progress_Installing,
            _ => UpdateText,
        };
        // Restart is offered whenever the services report a ready version, whatever phase was just
        // shown.
        CanRestart = Services.UpdateReadyVersion() is not null;
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        // Settings echoed back by Refresh are skipped; otherwise the handler saves first and then
        // enables or disables autostart, each step guarded by Run.
        if (_loading) return;
        // Reloads the stored settings and changes one field in a record copy, so the other fields
        // keep their latest saved values.
        Save(_settings.Load() with { StartWithWindows = value });
        Run(() => { if (value) _autoStart.Enable(_exePath); else _autoStart.Disable(); });
    }

    partial void OnAskBeforeApplyingChanged(bool value)
    {
        if (!_loading) Save(_settings.Load() with { AskBeforeApplying = value });
    }

    private void Save(DesktopSettings settings) => Run(() => _settings.Save(settings));

    private void Run(Action action)
    {
        // Only I/O, permission and security errors become the save-error message; any other
        // exception reaches the caller.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Message = Strings.Settings_Error_Save;
        }
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        // The validator returns error text or null when valid, checking in order: current password
        // not empty, new password at least MinPasswordLength characters, confirmation equal to the
        // new one. For example, if the minimum were 8, a new password "abc" would get the
        // short-password text.
        var values = await Services.AskPasswords(new PasswordPrompt(
            Strings.Settings_ChangePassword_Title, Strings.Settings_ChangePassword_Text,
            Strings.Settings_ChangePassword_Confirm,
            [Strings.Settings_Password_Current, Strings.Settings_Password_New, Strings.Settings_Password_NewConfirm],
            v => v[0].Length == 0 ? Strings.Settings_Error_CurrentPasswordEmpty
                : v[1].Length < AccountService.MinPasswordLength
                    ? StatusText.Format(Strings.Onboarding_Error_PasswordShort, AccountService.MinPasswordLength)
                : v[1] != v[2] ? Strings.Onboarding_Error_PasswordMismatch : null)).ConfigureAwait(true);
        // A null result ends the command without calling the server.
        if (values is null) return;
        await ActAsync(() => Services.ChangePassword(values[0], values[1], CancellationToken.None), Strings.Settings_PasswordChanged).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        // The second field must equal the current username exactly; on a mismatch the validator
        // returns that field's own label as the error text.
        var values = await Services.AskPasswords(new PasswordPrompt(
            Strings.Settings_Delete_Title, Strings.Settings_Delete_Text, Strings.Settings_Delete_Confirm,
            [Strings.Settings_Password_Current, Strings.Settings_Password_Delete],
            v => v[0].Length == 0 ? Strings.Settings_Error_CurrentPasswordEmpty
                : v[1] != Services.Username() ? Strings.Settings_Password_Delete : null)).ConfigureAwait(true);
        if (values is null) return;
        // No success text is passed, so Message stays null after a successful delete.
        await ActAsync(() => Services.DeleteAccount(values[0], CancellationToken.None), null).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (await Services.Confirm(Strings.Settings_SignOut_Title, Strings.Settings_SignOut_Text,
                Strings.Settings_SignOut_Confirm).ConfigureAwait(true))
            await ActAsync(Services.SignOut, null).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ClearLocalDataAsync()
    {
        if (await Services.Confirm(Strings.Settings_Clear_Title, Strings.Settings_Clear_Text,
                Strings.Settings_Clear_Confirm).ConfigureAwait(true))
            await ActAsync(Services.ClearLocalData, null).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RestoreFromAccountAsync()
    {
        if (!await Services.Confirm(Strings.Settings_Restore_Title, Strings.Settings_Restore_Text,
                Strings.Settings_Restore_Confirm).ConfigureAwait(true))
            return;
        var restored = false;
        // The lambda stores the result in the captured local, because ActAsync only accepts a
        // Func<Task> and returns nothing.
        await ActAsync(async () => restored = await Services.RestoreFromAccount().ConfigureAwait(true), null).ConfigureAwait(true);
        // After ActAsync, Message is null only on success, so ??= adds the started or not-running
        // note just then and keeps any error text.
        Message ??= restored ? Strings.Settings_Restore_Started : Strings.Settings_Restore_NotRunning;
    }

    [RelayCommand]
    private void OpenBackups()
    {
        // Only I/O, permission and Win32 errors are caught, and they become the open-backups error
        // message.
        try { Services.OpenBackups(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Message = Strings.Settings_Error_OpenBackups;
        }
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        // Shown while the check is awaited; any status not listed below is then reported as
        // failed.
        UpdateText = Strings.Settings_Update_Checking;
        var outcome = await Services.CheckUpdates(CancellationToken.None).ConfigureAwait(true);
        UpdateText = outcome.Status switch
        {
            UpdateCheckStatus.NotInstalled => Strings.Settings_Update_NotInstalled,
            UpdateCheckStatus.UpToDate => StatusText.Format(Strings.Settings_Update_UpToDate, Version),
            UpdateCheckStatus.Ready => Strings.Settings_Update_Ready,
            _ => Strings.Settings_Update_Failed,
        };
        CanRestart = Services.UpdateReadyVersion() is not null;
    }

    [RelayCommand]
    private Task RestartForUpdateAsync()
    {
        // Set before the restart call, so the text is showing while RestartForUpdate runs.
        UpdateText = Strings.Settings_Update_Restarting;
        return Services.RestartForUpdate();
    }

    /// <summary>One account action: busy while it runs, its outcome (or what went wrong) in <see cref="Message"/>.</summary>
    private async Task ActAsync(Func<Task> action, string? done)
    {
        // Cleared first so a message left from an earlier action never appears beside a new
        // outcome.
        Message = null;
        Busy = true;
        try
        {
            await action().ConfigureAwait(true);
            // Reached only on success; a null done leaves Message null.
            Message = done;
        }
        catch (SyncServerException ex) when (ex.Code == ErrorCodes.InvalidCredentials)
        {
            // The credentials check comes before the transient one, so a wrong password is never
            // shown as being offline.
            Message = Strings.Settings_Error_WrongPassword;
        }
        catch (SyncServerException ex) when (ex.IsTransient)
        {
            Message = Strings.Page_Error_Offline;
        }
        catch (Exception ex)
        {
            // Any other failure gets the generic text and goes to the optional Unexpected
            // callback; the exception is not rethrown.
            Message = Strings.Page_Error_Generic;
            Services.Unexpected?.Invoke(ex);
        }
        finally
        {
            // Reset in finally so a failed action never leaves the page stuck busy.
            Busy = false;
        }
    }
}
