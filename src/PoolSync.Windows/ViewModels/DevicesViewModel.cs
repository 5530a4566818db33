using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PoolSync.Core;
using PoolSync.Core.Crypto;
using PoolSync.Protocol;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

public sealed partial class DevicesViewModel : ObservableObject
{
	/// <summary>
	/// This is the local countdown length: the deadline is the start time plus 120 seconds.
	/// </summary>
	public const int PairingSeconds = 120;

	private readonly Func<CancellationToken, Task<IReadOnlyList<DeviceDto>>> _list;
	private readonly Func<Guid, CancellationToken, Task> _remove;
	private readonly Func<string, Task<bool>> _confirm;
	private readonly PairingServices? _pairing;
	private readonly Func<Action, IDisposable> _startTicker;
	private readonly Action<Exception>? _unexpected;
	private readonly TimeProvider _time;

	/// <summary>
	/// This identifies the current pairing attempt. After every await the code checks IsCurrent, so
	/// a superseded attempt stops changing state.
	/// </summary>
	private CancellationTokenSource? _pairingCts;
	private IDisposable? _ticker;
	private PairingQr? _qr;
	private DateTimeOffset _deadline;

	public ObservableCollection<DeviceRow> Devices { get; } = [];

	public DevicesViewModel(
		Func<CancellationToken, Task<IReadOnlyList<DeviceDto>>> list,
		Func<Guid, CancellationToken, Task> remove,
		Func<string, Task<bool>> confirm,
		PairingServices? pairing = null,
		Func<Action, IDisposable>? startTicker = null,
		Action<Exception>? unexpected = null,
		TimeProvider? time = null)
	{
		_list = list;
		_remove = remove;
		_confirm = confirm;
		_pairing = pairing;
		// The ViewModel is UI-agnostic (the tray needs it too), so the real
		// WPF ticker is injected; tests drive ticks synchronously instead.
		_startTicker = startTicker ?? StartDispatcherTicker;
		_unexpected = unexpected;
		_time = time ?? TimeProvider.System;
		Devices.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsEmpty));
	}

	// Convenience overload for the VM tests that don't care about pairing.
	public DevicesViewModel(
		Func<CancellationToken, Task<IReadOnlyList<DeviceDto>>> list,
		Func<Guid, CancellationToken, Task> remove,
		Func<string, bool> confirm)
		: this(list, remove, text => Task.FromResult(confirm(text)))
	{
	}

	public bool IsEmpty => Devices.Count == 0;

	// Hidden when pairing isn't wired (the tray host leaves it null). The list
	// itself still reflects auto-generated devices from pulls.
	public bool CanAddPhone => _pairing is not null;

	public bool ShowQr => PairingState == PairingState.ShowingQr;
	public bool ShowClaimed => PairingState == PairingState.Claimed;
	public bool ShowDone => PairingState == PairingState.Done;
	public bool ShowExpired => PairingState == PairingState.Expired;
	public bool ShowPairingCard => PairingState != PairingState.None;

	public string QrInstructions => StatusText.Format(Strings.Devices_Qr_Instructions, SecondsLeft);

	public string ClaimedText => StatusText.Format(Strings.Devices_Claimed, ClaimantName ?? "");

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ShowQr), nameof(ShowClaimed), nameof(ShowDone), nameof(ShowExpired), nameof(ShowPairingCard))]
	public partial PairingState PairingState { get; set; }

	[ObservableProperty]
	public partial string? QrPayload { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(QrInstructions))]
	public partial int SecondsLeft { get; set; }

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ClaimedText))]
	public partial string? ClaimantName { get; set; }

	[ObservableProperty]
	public partial string? Error { get; set; }

	[ObservableProperty]
	public partial bool Busy { get; set; }

	[RelayCommand]
	private async Task RefreshAsync()
	{
		try
		{
			var devices = await _list(CancellationToken.None).ConfigureAwait(true);
			// The list is cleared only after the fetch succeeds, so a failed fetch leaves the
			// previous rows visible.
			Devices.Clear();
			// This device comes first, since true sorts before false when descending. The others
			// follow by name, ignoring case.
			foreach (var device in devices.OrderByDescending(d => d.Current)
				.ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
			{
				Devices.Add(new DeviceRow(device.Id, device.Name, StatusText.Platform(device.Platform),
					LastSeenText(device), device.Current));
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Fail(ex);
		}
	}

	private static string LastSeenText(DeviceDto device) => StatusText.Format(
		Strings.Devices_LastSeen,
		device.LastSeenAt is { } seen
			? seen.ToLocalTime().ToString("g", StatusText.Culture)
			: Strings.Devices_NeverSeen);

	[RelayCommand]
	private async Task RemoveAsync(DeviceRow? row)
	{
		if (row is null)
		{
			return;
		}
		Error = null;
		if (row.IsThis)
		{
			// The API refuses this too; stating why beats a generic error.
			Error = Strings.Devices_RemoveThis_Refused;
			return;
		}
		try
		{
			if (!await _confirm(StatusText.Format(Strings.Devices_Remove_Text, row.Name)).ConfigureAwait(true))
			{
				return;
			}
			await _remove(row.Id, CancellationToken.None).ConfigureAwait(true);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			Fail(ex);
			return;
		}
		// The list refreshes only after a removal that went through. A declined confirmation or a
		// failure returns before it.
		await RefreshAsync().ConfigureAwait(true);
	}

	[RelayCommand]
	private async Task AddPhoneAsync()
	{
		// A start in progress, a live QR or an open claim blocks a second attempt. Done and
		// Expired allow a new one.
		if (_pairing is null || Busy
			|| PairingState is PairingState.ShowingQr or PairingState.Claimed)
		{
			return;
		}
		// This resets any previous Done or Expired card and cancels leftovers before the new token
		// is created.
		EndPairing(PairingState.None);
		Error = null;

		var cts = _pairingCts = new CancellationTokenSource();
		Busy = true;
		try
		{
			var qr = await _pairing.Start(cts.Token).ConfigureAwait(true);
			if (!IsCurrent(cts))
			{
				return;
			}
			_qr = qr;
			QrPayload = qr.ToUri();
			// The deadline comes from the local clock. A start at t expires when Tick first sees t
			// + 120 s.
			_deadline = _time.GetUtcNow().AddSeconds(PairingSeconds);
			SecondsLeft = PairingSeconds;
			PairingState = PairingState.ShowingQr;
			_ticker = _startTicker(Tick);
			// Busy covers only the start request. Waiting for the claim is not Busy, which leaves
			// Approve reachable once a claim arrives.
			Busy = false;

			var claimant = await _pairing.WaitForClaim(qr.PairingId, cts.Token).ConfigureAwait(true);
			if (!IsCurrent(cts))
			{
				return;
			}
			// A null claimant means the wait ended with nobody claiming, which is shown as expiry.
			if (claimant is null)
			{
				Expire();
				return;
			}
			ClaimantName = claimant;
			PairingState = PairingState.Claimed;
		}
		catch (OperationCanceledException) when (cts.IsCancellationRequested)
		{
			// Cancelled by Cancel/Dispose, not by this pairing ending — the new
			// owner is already in charge of the card and Busy.
		}
		catch (Exception ex)
		{
			if (IsCurrent(cts))
			{
				EndPairing(PairingState.None);
				Fail(ex);
			}
		}
		finally
		{
			// Only the current attempt resets Busy, because a newer attempt owns it otherwise.
			if (IsCurrent(cts))
			{
				Busy = false;
			}
		}
	}

	[RelayCommand]
	private async Task ApproveAsync()
	{
		// Approve uses the pairing's own token, so cancelling or expiring during the request
		// aborts it.
		if (_pairing is null || PairingState != PairingState.Claimed || _qr is not { } qr
			|| Busy || _pairingCts is not { } cts)
		{
			return;
		}

		Error = null;
		Busy = true;
		try
		{
			await _pairing.Approve(qr, cts.Token).ConfigureAwait(true);
			if (!IsCurrent(cts))
			{
				return;
			}
			// Done clears the payload but keeps _qr, since only None forgets it.
			EndPairing(PairingState.Done);
		}
		catch (OperationCanceledException) when (cts.IsCancellationRequested)
		{
			return;
		}
		catch (SyncServerException ex) when (ex.StatusCode is 404 or 409)
		{
			// Raced server-side: the claim window closed between the poll
			// and approve, or someone else's claim already won.
			if (IsCurrent(cts))
			{
				EndPairing(PairingState.Expired);
				Error = Strings.Devices_PairingGone;
			}
			return;
		}
		catch (Exception ex)
		{
			if (IsCurrent(cts))
			{
				Fail(ex);
			}
			return;
		}
		finally
		{
			if (IsCurrent(cts))
			{
				Busy = false;
			}
		}
		// The list refreshes only after a successful approve, so the new device appears.
		await RefreshAsync().ConfigureAwait(true);
	}

	[RelayCommand]
	private async Task RejectAsync()
	{
		// Only a claim can be rejected.
		if (_pairing is null || _qr is not { } qr || PairingState != PairingState.Claimed)
		{
			return;
		}
		// The card ends before the reject request, so the UI resets even if the request fails.
		EndPairing(PairingState.None);
		await RejectQuietlyAsync(qr.PairingId).ConfigureAwait(true);
	}

	[RelayCommand]
	public void CancelPairing()
	{
		// Cancel == reject (the server has no cancel endpoint); the idempotent
		// 204 absorbs the already-expired case.
		var pending = PairingState == PairingState.Claimed ? _qr : null;
		EndPairing(PairingState.None);
		if (pending is not null)
		{
			// Fire-and-forget, because RejectQuietlyAsync absorbs its own failures.
			_ = RejectQuietlyAsync(pending.PairingId);
		}
	}

	private async Task RejectQuietlyAsync(Guid pairingId)
	{
		try
		{
			// _pairing is non-null here because every caller reaches this only with a _qr, and _qr
			// is set only while pairing is wired.
			await _pairing!.Reject(pairingId, CancellationToken.None).ConfigureAwait(true);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// The server TTL is the backstop; a best-effort reject failing
			// must never surface UI-side.
			_unexpected?.Invoke(ex);
		}
	}

	/// <summary>
	/// Reference comparison: each attempt has its own source, and EndPairing sets the field to
	/// null.
	/// </summary>
	private bool IsCurrent(CancellationTokenSource cts) => _pairingCts == cts;

	private void Tick()
	{
		// A tick that arrives after the pairing ended or moved on is ignored.
		if (PairingState is not (PairingState.ShowingQr or PairingState.Claimed))
		{
			return;
		}
		// Ceiling keeps the display from showing 0 early: 119.2 s left shows 120, 0.3 s shows 1.
		// Expiry starts only at or after the deadline.
		var left = (int)Math.Ceiling((_deadline - _time.GetUtcNow()).TotalSeconds);
		if (left <= 0)
		{
			Expire();
			return;
		}
		SecondsLeft = left;
	}

	private void Expire()
	{
		// A claim nobody decided on is rejected by the app at local expiry;
		// the server TTL backstops a client that dies first.
		var wasClaimed = PairingState == PairingState.Claimed;
		var pending = _qr;
		EndPairing(PairingState.Expired);
		if (wasClaimed && pending is not null)
		{
			_ = RejectQuietlyAsync(pending.PairingId);
		}
	}

	private void EndPairing(PairingState state)
	{
		var cts = _pairingCts;
		// The field is cleared before Cancel, so anything reacting to the cancellation already
		// sees the attempt as not current.
		_pairingCts = null;
		cts?.Cancel();
		cts?.Dispose();
		_ticker?.Dispose();
		_ticker = null;
		// The payload carries the private key the moment the poll claims the
		// pairing; an ended pairing must not keep that secret bound
		// to the view while the ViewModel lives on (until Done's dismount).
		if (state is PairingState.None or PairingState.Done or PairingState.Expired)
		{
			QrPayload = null;
		}
		if (state == PairingState.None)
		{
			// _qr survives Claimed, Done and Expired. Expire and CancelPairing read it to reject a
			// pending claim.
			_qr = null;
		}
		SecondsLeft = 0;
		Busy = false;
		// The state is set last, so the Show* notifications fire after the payload, countdown and
		// Busy are already reset.
		PairingState = state;
	}

	private void Fail(Exception ex)
	{
		// Order matters here: a transient server error shows as offline even when it also carries
		// the client_outdated code.
		switch (ex)
		{
			// Transient before the server answered — same offline affordance as
			// Onboarding's hello leg, or a sleeping laptop reads as a lockout.
			case SyncServerException { IsTransient: true }:
				Error = Strings.Page_Error_Offline;
				break;
			// The server reports client_outdated when this client is too old —
			// name the real fix instead of the generic error.
			case SyncServerException { Code: ErrorCodes.ClientOutdated } or UpdateRequiredException:
				Error = Strings.Onboarding_Error_ClientOutdated;
				break;
			default:
				Error = Strings.Page_Error_Generic;
				_unexpected?.Invoke(ex);
				break;
		}
	}

	// The window consumer's ticker: a WPF DispatcherTimer ticking every second
	// to keep QrInstructions' countdown alive, stopped when the handle is
	// disposed. The tray injects a no-op ticker instead — pairing lives on the
	// Devices page, which the tray host never renders.
	private static IDisposable StartDispatcherTicker(Action tick)
	{
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		timer.Tick += (_, _) => tick();
		timer.Start();
		return new TimerHandle(timer);
	}

	private sealed class TimerHandle(System.Windows.Threading.DispatcherTimer timer) : IDisposable
	{
		/// <summary>
		/// Stopping is enough, because a stopped DispatcherTimer raises no more Tick events.
		/// </summary>
		public void Dispose() => timer.Stop();
	}
}
