/*
 * Drives the onboarding window as a step machine. The user goes from Welcome to a choice of
 * registering, logging in or recovering. Each form's submit runs its injected delegate through
 * RunAsync, which sets Busy, turns failures into Error and leaves Step where it was when a call
 * fails. Registration returns the recovery words, which are shown in a grid and then checked at
 * three random positions before they are cleared. Login, recovery and a passed check all end in
 * GoToFindStep, which calls the locate delegate and lands on Done or FindJwLibrary. The Step, Busy
 * and JwProblem change handlers re-raise every computed flag and command state that depends on
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PoolSync.Core;
using PoolSync.Core.Net;
using PoolSync.Desktop.JwLibrary;
using PoolSync.Protocol;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

/// <summary>
/// Leads the first run from the welcome to the JW Library database found.
/// One instance for the whole onboarding window; the steps change through Step.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// Must match the three Answer and AskedLabel property pairs below, which are hard-wired to
    /// indexes 0 to 2.
    /// </summary>
    public const int AskedWordCount = 3;
    /// <summary>
    /// The asked positions are drawn from 1 to this constant, not from Words.Count.
    /// </summary>
    private const int WordCount = Core.Recovery.RecoveryPhrase.WordCount;
    private const int WordColumns = 4;
    private const string StoreUri = "ms-windows-store://pdp/?productid=9WZDNCRFJ3TV";

    /// <summary>
    /// Takes the normalized username and the new password, and returns the recovery words that
    /// ShowWords displays.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<IReadOnlyList<string>>> _register;
    private readonly Func<string, string, CancellationToken, Task> _login;
    /// <summary>
    /// Called with the normalized username, the recovery phrase and the new password, in that
    /// order.
    /// </summary>
    private readonly Func<string, string, string, CancellationToken, Task> _recover;
    private readonly Func<JwLibraryLocateResult> _locate;
    /// <summary>
    /// Used only to draw the asked positions, so a seeded Random gives a repeatable draw.
    /// </summary>
    private readonly Random _rng;
    /// <summary>
    /// Receives only exceptions that Friendly cannot turn into a message; the user then sees the
    /// generic error.
    /// </summary>
    private readonly Action<Exception>? _unexpected;
    /// <summary>
    /// This one source is shared by every network call and is never replaced, so after Cancel every
    /// later call starts with a cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    [ObservableProperty] private string username = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string passwordConfirm = "";
    [ObservableProperty] private string recoveryPhrase = "";

    public IReadOnlyList<string> Words { get; private set; } = [];
    /// <summary>The same Words laid out in WordColumns columns, column by
    /// column, each cell already numbered: "7. market". The cells run row
    /// by row, so a cell's index is not the word's index in
    /// Words.</summary>
    public IReadOnlyList<string> WordCells { get; private set; } = [];
    /// <summary>
    /// Sorted ascending, so AskedLabel1 always names the lowest position asked.
    /// </summary>
    public IReadOnlyList<int> AskedPositions { get; private set; } = []; // 1-based
    /// <summary>
    /// The entries start as null, not "", until DrawAskedPositions fills them; ConfirmWords treats
    /// null as empty.
    /// </summary>
    public string[] Answers { get; private set; } = new string[AskedWordCount];

    public OnboardingViewModel(
        Func<string, string, CancellationToken, Task<IReadOnlyList<string>>> register,
        Func<string, string, CancellationToken, Task> login,
        Func<string, string, string, CancellationToken, Task> recover,
        Func<JwLibraryLocateResult> locate,
        Random rng,
        string? notice = null,
        Action<Exception>? unexpected = null)
    {
        _register = register;
        _login = login;
        _recover = recover;
        _locate = locate;
        _rng = rng;
        _unexpected = unexpected;
        Notice = notice;
    }

    public event Action? Completed;
    /// <summary>The user confirmed the 24 words; by then they are already
    /// gone from memory.</summary>
    public event Action? WordsConfirmed;

    [ObservableProperty] private OnboardingStep step = OnboardingStep.Welcome;
    [ObservableProperty] private string? error;
    [ObservableProperty] private bool busy;
    /// <summary>A banner of its own above the forms; set by the
    /// constructor's parameter.</summary>
    [ObservableProperty] private string? notice;
    [ObservableProperty] private bool startWithWindows = true;
    [ObservableProperty] private JwLibraryProblem? jwProblem;

    /// <summary>
    /// These bind the three answer boxes to the entries of Answers. After ClearWords empties the
    /// array, they read "" and ignore writes.
    /// </summary>
    public string Answer1 { get => AnswerAt(0); set => SetAnswer(0, value); }
    public string Answer2 { get => AnswerAt(1); set => SetAnswer(1, value); }
    public string Answer3 { get => AnswerAt(2); set => SetAnswer(2, value); }
    public string AskedLabel1 => AskedLabel(0);
    public string AskedLabel2 => AskedLabel(1);
    public string AskedLabel3 => AskedLabel(2);

    /// <summary>
    /// Decides only whether the button is visible; the Back command itself checks just Busy.
    /// </summary>
    public bool ShowBack => !Busy && Step is OnboardingStep.Choose or OnboardingStep.Register
        or OnboardingStep.Login or OnboardingStep.Recover or OnboardingStep.ConfirmWords;

    /// <summary>The button that installs JW Library on the find step, only when
    /// the app is not installed.</summary>
    public bool ShowStoreButton =>
        JwProblem == JwLibraryProblem.NotInstalled;

    public string FindText => JwProblem == JwLibraryProblem.NotInstalled
        ? Strings.Onboarding_Find_NotInstalled
        : Strings.Onboarding_Find_NoDatabase;

    /// <summary>The close button works while no network call runs and the
    /// 24 words are not on screen (neither shown nor checked).</summary>
    public bool CanClose =>
        !Busy
        && Step is not (OnboardingStep.ShowWords or OnboardingStep.ConfirmWords);

    /// <summary>The 24 words are being shown or checked.</summary>
    public bool WordsPending => Step is OnboardingStep.ShowWords or OnboardingStep.ConfirmWords;

    /// <summary>Cancels the register/login call and wipes the 24 words from
    /// memory.</summary>
    public void Cancel()
    {
        _cts.Cancel();
        ClearWords();
    }

    private bool CanNavigate() => !Busy;

    /// <summary>
    /// Next depends on Step as well as Busy, so OnStepChanged must re-query it.
    /// </summary>
    private bool CanNext() => !Busy
        && Step is OnboardingStep.Welcome or OnboardingStep.ShowWords or OnboardingStep.Done;

    /// <summary>Welcome → Choose, ShowWords → ConfirmWords (with a fresh
    /// draw of the words to check), Done → finish.</summary>
    [RelayCommand(CanExecute = nameof(CanNext))]
    private void Next()
    {
        switch (Step)
        {
            // Choose has no Next; its three Choose commands lead on instead.
            case OnboardingStep.Welcome:
                Step = OnboardingStep.Choose;
                break;
            case OnboardingStep.ShowWords:
                DrawAskedPositions();
                Step = OnboardingStep.ConfirmWords;
                break;
            // Clears the words once more before Completed, in case any are left, so the window can
            // close with none in memory.
            case OnboardingStep.Done:
                ClearWords();
                Completed?.Invoke();
                break;
        }
    }

    /// <summary>Back works everywhere no network call is running.</summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void Back()
    {
        switch (Step)
        {
            case OnboardingStep.Welcome:
                break;
            case OnboardingStep.Choose:
                Step = OnboardingStep.Welcome;
                break;
            case OnboardingStep.Register:
            case OnboardingStep.Login:
            case OnboardingStep.Recover:
                Step = OnboardingStep.Choose;
                break;
            case OnboardingStep.ConfirmWords:
                Step = OnboardingStep.ShowWords;
                break;
            // ShowWords, FindJwLibrary and Done stay put; once the server has issued the words,
            // there is no way back to the Register form.
            default:
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void ChooseRegister() => StartForm(OnboardingStep.Register);

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void ChooseLogin() => StartForm(OnboardingStep.Login);

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void ChooseRecover() => StartForm(OnboardingStep.Recover);

    private void StartForm(OnboardingStep step)
    {
        // The chained assignment sets all three to "" but keeps Username, so a name typed in one
        // form carries over to the next.
        PasswordConfirm = RecoveryPhrase = Password = "";
        Step = step;
    }

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // SubmitCommand has no CanExecute, so this check is what stops a second call while one is
        // running.
        if (Busy) return; // guard against a double click
        // A stale message must not survive a new attempt; on the steps not listed below, the
        // submit only clears it.
        Error = null;
        switch (Step)
        {
            case OnboardingStep.Register:
                // ConfigureAwait(true) resumes on the captured synchronization context, where the
                // bound properties are set afterwards.
                await RunAsync(RegisterCoreAsync).ConfigureAwait(true);
                break;
            case OnboardingStep.Login:
                await RunAsync(LoginCoreAsync).ConfigureAwait(true);
                break;
            case OnboardingStep.Recover:
                await RunAsync(RecoverCoreAsync).ConfigureAwait(true);
                break;
            case OnboardingStep.ConfirmWords:
                ConfirmWords();
                break;
        }
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private void RetryFind() => GoToFindStep();

    /// <summary>Opens JW Library's page in the Microsoft Store through the
    /// Windows shell.</summary>
    [RelayCommand]
    private static void OpenStore()
    {
        var psi = new ProcessStartInfo(StoreUri) { UseShellExecute = true };
        // The returned Process handle, if there is one, is disposed at once; the app does not wait
        // for the Store.
        using (Process.Start(psi)) { }
    }


    private async Task RegisterCoreAsync(CancellationToken ct)
    {
        // Checks run in order, and only the first failure's message reaches Error.
        if (!ValidateUsername() || !ValidateNewPassword()) return;
        // If the call throws, the code below never runs: the step stays Register and the typed
        // passwords are kept, so the user can retry.
        Words = await _register(Normalized(), Password, ct).ConfigureAwait(true);
        WordCells = Layout(Words, WordColumns);
        // Words and WordCells have plain setters that raise no change of their own, so the view is
        // told here.
        OnPropertyChanged(nameof(Words));
        OnPropertyChanged(nameof(WordCells));
        Password = PasswordConfirm = "";
        Step = OnboardingStep.ShowWords;
    }

    private async Task LoginCoreAsync(CancellationToken ct)
    {
        if (!ValidateUsername()) return;
        if (Password.Length == 0) { Error = Strings.Onboarding_Error_PasswordEmpty; return; }
        await _login(Normalized(), Password, ct).ConfigureAwait(true);
        Password = "";
        GoToFindStep();
    }

    private async Task RecoverCoreAsync(CancellationToken ct)
    {
        if (!ValidateUsername()) return;
        if (string.IsNullOrWhiteSpace(RecoveryPhrase)) { Error = Strings.Onboarding_Error_PhraseEmpty; return; }
        if (!ValidateNewPassword()) return;
        await _recover(Normalized(), RecoveryPhrase, Password, ct).ConfigureAwait(true);
        PasswordConfirm = RecoveryPhrase = Password = "";
        GoToFindStep();
    }

    private void ConfirmWords()
    {
        // Does nothing if the words were cleared or no draw has happened yet, so a late submit
        // cannot index past the arrays.
        if (Words.Count == 0 || AskedPositions.Count < AskedWordCount || Answers.Length < AskedWordCount) return;
        for (var i = 0; i < AskedWordCount; i++)
        {
            // Positions are 1-based. Asked position 7 reads Words[6], the word shown as "7. …" in
            // the grid.
            var expected = Words[AskedPositions[i] - 1];
            var given = (Answers[i] ?? "").Trim();
            // Trimmed and case-insensitive, so " Market" matches "market". The first mismatch
            // stops the check and keeps the words, so the user can retry.
            if (!string.Equals(expected, given, StringComparison.OrdinalIgnoreCase))
            {
                Error = Strings.Onboarding_Error_WordsMismatch;
                return;
            }
        }
        // The words are wiped before the event, as WordsConfirmed's own comment promises.
        ClearWords();
        WordsConfirmed?.Invoke();
        GoToFindStep();
    }

    private void GoToFindStep()
    {
        var locate = _locate();
        JwProblem = locate.Problem;
        // A null Problem means the database was found, so the find step is skipped.
        Step = locate.Problem == null ? OnboardingStep.Done : OnboardingStep.FindJwLibrary;
    }

    /// <summary>Any of the network actions above: Busy during the call,
    /// a cancel silently, other errors into Error.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        Busy = true;
        try { await action(_cts.Token).ConfigureAwait(true); }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Error = Friendly(ex);
            // Friendly returns null for anything it does not know; that case gets the generic text
            // and is handed to _unexpected.
            if (Error == null)
            {
                Error = Strings.Onboarding_Error_Generic;
                _unexpected?.Invoke(ex);
            }
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Arms are tried in order. Known server codes win over IsTransient, and any other server error
    /// falls to null, so the generic path applies.
    /// </summary>
    private string? Friendly(Exception ex) => ex switch
    {
        SyncServerException { Code: ErrorCodes.UsernameTaken } => Strings.Onboarding_Error_UsernameTaken,
        SyncServerException { Code: ErrorCodes.InvalidCredentials } => Step == OnboardingStep.Recover
            ? Strings.Onboarding_Error_InvalidCredentialsRecover
            : Strings.Onboarding_Error_InvalidCredentials,
        SyncServerException { Code: ErrorCodes.RateLimited } => Strings.Onboarding_Error_RateLimited,
        SyncServerException { Code: ErrorCodes.DeviceLimit } => Strings.Onboarding_Error_DeviceLimit,
        SyncServerException { Code: ErrorCodes.ClientOutdated } => Strings.Onboarding_Error_ClientOutdated,
        SyncServerException { IsTransient: true } => Strings.Onboarding_Error_Offline,
        SyncServerException => null,
        UpdateRequiredException => Strings.Onboarding_Error_ClientOutdated,
        InvalidRecoveryPhraseException => Strings.Onboarding_Error_InvalidPhrase,
        InvalidAccountInputException => Strings.Onboarding_Error_InvalidInput,
        _ => null
    };

    /// <summary>
    /// The null-forgiving operator holds because every caller has just passed ValidateUsername,
    /// which checks this same call for null.
    /// </summary>
    private string Normalized() => Usernames.Normalize(Username)!;

    private bool ValidateUsername()
    {
        if (Usernames.Normalize(Username) != null) return true;
        Error = Strings.Onboarding_Error_Username;
        return false;
    }

    /// <summary>The password rule in one place: at least the minimum length,
    /// and the same as its repeat.</summary>
    private bool ValidateNewPassword()
    {
        if (Password.Length < AccountService.MinPasswordLength)
        {
            // The minimum length is formatted into the localized message.
            Error = StatusText.Format(Strings.Onboarding_Error_PasswordShort, AccountService.MinPasswordLength);
            return false;
        }
        if (Password != PasswordConfirm)
        {
            Error = Strings.Onboarding_Error_PasswordMismatch;
            return false;
        }
        return true;
    }

    private void DrawAskedPositions()
    {
        // Partial Fisher–Yates shuffle: only the first AskedWordCount slots are shuffled, which
        // draws three distinct positions.
        var positions = Enumerable.Range(1, WordCount).ToArray();
        for (var i = 0; i < AskedWordCount; i++)
        {
            // Random.Next(i, n) returns a value from i to n - 1. Draws j = 17, 4 and 2 give slots
            // 18, 5 and 3, which are sorted to [3, 5, 18].
            var j = _rng.Next(i, positions.Length);
            (positions[i], positions[j]) = (positions[j], positions[i]);
        }
        AskedPositions = positions.Take(AskedWordCount).Order().ToArray();
        // A fresh array on every visit, so answers typed before going Back to ShowWords do not
        // carry over to the new draw.
        Answers = new string[AskedWordCount];
        Array.Fill(Answers, "");
        OnPropertyChanged(nameof(AskedPositions));
        OnPropertyChanged(nameof(Answers));
        // The Answer and label properties are computed, so each needs its own notification.
        foreach (var p in new[] { nameof(Answer1), nameof(Answer2), nameof(Answer3),
                 nameof(AskedLabel1), nameof(AskedLabel2), nameof(AskedLabel3) })
            OnPropertyChanged(p);
    }

    private void ClearWords()
    {
        Words = [];
        WordCells = [];
        AskedPositions = [];
        // Empty arrays, not null: AnswerAt, SetAnswer and AskedLabel all check lengths and then
        // return "" or do nothing.
        Answers = [];
        foreach (var p in new[] { nameof(Words), nameof(WordCells), nameof(AskedPositions), nameof(Answers),
                 nameof(Answer1), nameof(Answer2), nameof(Answer3),
                 nameof(AskedLabel1), nameof(AskedLabel2), nameof(AskedLabel3) })
            OnPropertyChanged(p);
    }

    private string AnswerAt(int index) => index < Answers.Length ? Answers[index] : "";

    private void SetAnswer(int index, string? value)
    {
        if (index >= Answers.Length) return;
        // Writes into the array in place, so only the matching AnswerN property is raised, not
        // Answers.
        Answers[index] = value ?? "";
        OnPropertyChanged($"Answer{index + 1}");
    }

    private string AskedLabel(int index) => index < AskedPositions.Count
        ? StatusText.Format(Strings.Onboarding_Confirm_Word, AskedPositions[index])
        : "";

    /// <summary>Column by column: the cells run row by row, and each cell's
    /// word comes from the source list with its number: "7. market".</summary>
    private static string[] Layout(IReadOnlyList<string> words, int columnCount)
    {
        // Rounds up. Example: 24 words in 4 columns give rows = 6.
        var rows = (words.Count + columnCount - 1) / columnCount;
        var result = new string[words.Count];
        for (var i = 0; i < words.Count; i++)
        {
            // Despite its name, this value is the cell's row; i % columnCount is its column.
            var column = i / columnCount;
            // Each column holds a block of rows consecutive words. With 6 rows, cell i = 1 gets
            // source index 6, shown as "7. …", and cell 4 gets index 1, so the first row reads 1,
            // 7, 13, 19.
            var sourceIndex = i % columnCount * rows + column;
            // A source index past the end gives an empty cell.
            result[i] = sourceIndex < words.Count ? $"{sourceIndex + 1}. {words[sourceIndex]}" : "";
        }
        return result;
    }

    partial void OnStepChanged(OnboardingStep value)
    {
        // Every step change wipes the error, so a message can only be set after the step has
        // settled.
        Error = null;
        OnPropertyChanged(nameof(ShowBack));
        OnPropertyChanged(nameof(CanClose));
        OnPropertyChanged(nameof(WordsPending));
        // Only Next and Back are re-queried here; the Choose and RetryFind commands depend on Busy
        // alone.
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
    }

    partial void OnBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBack));
        OnPropertyChanged(nameof(CanClose));
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        ChooseRegisterCommand.NotifyCanExecuteChanged();
        ChooseLoginCommand.NotifyCanExecuteChanged();
        ChooseRecoverCommand.NotifyCanExecuteChanged();
        RetryFindCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// FindText and ShowStoreButton are computed from JwProblem, so they are raised here.
    /// </summary>
    partial void OnJwProblemChanged(JwLibraryProblem? value)
    {
        OnPropertyChanged(nameof(ShowStoreButton));
        OnPropertyChanged(nameof(FindText));
    }
}
