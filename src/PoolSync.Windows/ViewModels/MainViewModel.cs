using System;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PoolSync.Desktop.Sync;
using PoolSync.Windows.Resources;

namespace PoolSync.Windows.ViewModels;

/// <summary>
/// View-model for the main window and the tray tooltip.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private string _pillText;

    [ObservableProperty]
    private string _pillTooltip;

    [ObservableProperty]
    private Brush _pillDot;

    [ObservableProperty]
    private Brush _pillBackground;

    /// <summary>
    /// The backing fields are set directly, so construction raises no change notifications. The
    /// Blue tone and Syncing kind are fixed here, not read from StatusPill.For.
    /// </summary>
    public MainViewModel(string version)
    {
        Version = version;
        _pillText = StatusPill.For(CoordinatorSnapshot.Initial).Text;
        _pillTooltip = StatusPill.Tooltip(CoordinatorSnapshot.Initial);
        _pillDot = Dot(PillTone.Blue);
        _pillBackground = Tint(PillTone.Blue);
        PillKind = SyncStatusKind.Syncing;
    }

    public string AppTitle => Strings.App_Name;

    public string Version { get; }

    /// <summary>Kind, kept next to the text so the toggle caption does not
    /// have to pattern-match the rendered string.</summary>
    public SyncStatusKind PillKind { get; private set; }

    /// <summary>HelpUri points at the help page.</summary>
    public static Uri HelpUri { get; } =
        new("https://docs.example/ajuda");

    /// <summary>UpdateStatus applies a coordinator snapshot to the pill.</summary>
    public void UpdateStatus(CoordinatorSnapshot snapshot)
    {
        var (label, tone) = StatusPill.For(snapshot);
        // PillKind is set before PillText, so anything reacting to the text change already reads
        // the new kind.
        PillKind = snapshot.Status.Kind;
        PillText = label;
        PillTooltip = StatusPill.Tooltip(snapshot);
        PillDot = Dot(tone);
        PillBackground = Tint(tone);
    }

    /// <summary>
    /// Any tone without a case here, Gray included, falls through to the neutral grey.
    /// </summary>
    private static Color ColorOf(PillTone tone) => tone switch
    {
        PillTone.Green => Color.FromRgb(0x22, 0xA5, 0x59),
        PillTone.Blue => Color.FromRgb(0x3B, 0x82, 0xF6),
        PillTone.Amber => Color.FromRgb(0xE5, 0xA0, 0x0D),
        PillTone.Orange => Color.FromRgb(0xF9, 0x73, 0x16),
        PillTone.Red => Color.FromRgb(0xE5, 0x48, 0x4D),
        _ => Color.FromRgb(0x8A, 0x8A, 0x8A),
    };

    /// <summary>Dot paints the status dot itself.</summary>
    private static SolidColorBrush Dot(PillTone tone) => Freeze(new SolidColorBrush(ColorOf(tone)));

    /// <summary>Tint washes the pill background with the same status colour.</summary>
    private static SolidColorBrush Tint(PillTone tone)
    {
        var c = ColorOf(tone);
        // Same RGB as the dot with alpha 0x2E (46 of 255, about 18%), so the background is a faint
        // wash of the status colour.
        return Freeze(new SolidColorBrush(Color.FromArgb(0x2E, c.R, c.G, c.B)));
    }

    private static SolidColorBrush Freeze(SolidColorBrush brush)
    {
        // A frozen brush is immutable and can be used from any thread. Each update creates a new
        // brush rather than changing a shared one.
        brush.Freeze();
        return brush;
    }
}
