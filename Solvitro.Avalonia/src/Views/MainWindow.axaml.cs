using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Solvitro.Avalonia.Markdown;
using Solvitro.Avalonia.Platform;
using Solvitro.Avalonia.Theming;
using Solvitro.ViewModels;
using Solvitro.Core.Models;
using System;
using System.Linq;
using System.Threading;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Avalonia.Input;

namespace Solvitro.Avalonia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Both key-down handlers tunnel, so they run before the focused control sees the key. This
        // one is registered first and so runs first for a given key.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnPreviewKeyUp, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnPreviewWheel, RoutingStrategies.Tunnel);

        AddHandler(MarkdownView.CitationRequestedEvent, OnCitationRequested);

        // The view model arrives after construction, so all state that depends on it is applied
        // here instead of in the constructor.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;

            // The subscription is never removed, so assigning a second view model leaves the first
            // one still raising into this window.
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // The pill is window-owned, so the VM reaches it through the
            // request hook.
            vm.FloatPillRequested += () => WindowState = WindowState.Minimized;
            // Typography, contrast and placement are applied before the first layout so the window
            // never shows one frame at the default size or scale.
            ReadingTypography.Apply(vm.TextScale);
            Classes.Set("hc", vm.IsHighContrast);
            RestorePlacement(vm);

            // The opening mode seeds the column split before the first layout.
            SeedColumnSplitFromMode(vm.CurrentMode);
            // This must follow SeedColumnSplitFromMode, because it copies the seeded split into
            // the grid.
            SyncMainColumns();
            // animate is false here so a window that opens on home shows it fully opaque, with the
            // columns already hidden underneath.
            ApplyHomeVisibility(vm.ShowsHome, animate: false);
        };

        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
        PropertyChanged += OnPropertyChanged;
        PositionChanged += OnPositionChanged;
    }

    // Remembered placement — tracked while the window is normal so a maximized
    // close still restores the window size too. _hasPreCompactSize matters:
    // Compact Mode resizes the real Width/Height, which would otherwise record
    // 460×640; and ApplyCompact(false) leaves the window Normal, so without it
    // a compact close would record exactly that store size.
    private PixelPoint _normalPosition;
    private double _normalWidth;
    private double _normalHeight;
    private bool _haveNormalBounds;
    // Below this client width the header switches to its narrow layout.
    private const double NarrowHeaderBelow = 1100;

    private void OnOpened(object? sender, EventArgs e)
    {
        // The tray icon and hotkey need a live native window, so they are set up on Opened, not in
        // the constructor.
        SetUpPanicRestore();
        ApplyTitleBarInset();
        ApplyMicaClass();
        // The update check runs in the background; its result is offered
        // whenever it arrives.
        _ = CheckForUpdateAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // A downloaded update not yet handed off still installs on exit.
        if (_pendingUpdate is { } update && !_updateHandedOff)
        {
            _updateHandedOff = true;
            update.InstallOnExit(false);
        }
        _panicHotkey?.Dispose();
        _panicHotkey = null;
        _panicTray?.Dispose();
        _panicTray = null;
        _pill?.Close();
        _pill = null;
    }

    private void RestorePlacement(MainViewModel vm)
    {
        // Only working areas are passed, so a saved placement is checked against space not taken
        // by taskbars or docks.
        var screens = Screens.All.Select(s => new ScreenArea(
            s.WorkingArea.X,
            s.WorkingArea.Y,
            s.WorkingArea.Width,
            s.WorkingArea.Height)).ToList();

        // A null result covers both a missing record and one that no longer fits any current
        // screen.
        var restored = WindowPlacement.Restore(
            vm.SavedWindowPlacement, screens, MinWidth, MinHeight);
        if (restored is null)
        {
            // No usable record: keep the window's own startup location.
            return;
        }

        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = new PixelPoint(restored.X, restored.Y);
        Width    = restored.Width;
        Height   = restored.Height;

        // Seeding the tracked bounds means a window closed before any move or resize still saves
        // what it restored.
        _normalPosition  = Position;
        _normalWidth     = restored.Width;
        _normalHeight    = restored.Height;
        _haveNormalBounds = true;

        // Maximizing comes after Width and Height are set, so un-maximizing later returns to the
        // restored size.
        if (restored.Maximized)
            WindowState = WindowState.Maximized;
    }

    private void TrackNormalBounds()
    {
        // Nothing is recorded while maximized, minimized, in Compact Mode or hidden to the tray.
        // Any of those states would overwrite the normal placement with a size the user never
        // chose.
        if (WindowState != WindowState.Normal || _hasPreCompactSize || !IsVisible)
            return;
        // A zero client size can be reported during state transitions and would save an unusable
        // placement.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            return;
        _normalPosition   = Position;
        // ClientSize is stored, not Width and Height, so the saved size excludes the native frame
        // when it is assigned back to Width and Height.
        _normalWidth      = ClientSize.Width;
        _normalHeight     = ClientSize.Height;
        _haveNormalBounds = true;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // With no tracked bounds, nothing is saved and the previous record stays as it was.
        if (DataContext is not MainViewModel vm || !_haveNormalBounds) return;
        vm.RememberWindowPlacement(new WindowPlacement(
            _normalPosition.X, _normalPosition.Y,
            _normalWidth, _normalHeight,
            WindowState == WindowState.Maximized));
    }

    /// <summary>
    /// Reserve the native caption cluster at the width the theme's
    /// Chrome.CaptionClusterWidth resource gives, or zero when the window
    /// isn't extended into its decorations.
    /// </summary>
    private void ApplyTitleBarInset()
    {
        // The inset is recomputed whenever size, state or decoration mode changes, because the
        // caption cluster only exists when the client area extends into the decorations.
        var inset = IsExtendedIntoWindowDecorations &&
                    this.TryFindResource("Chrome.CaptionClusterWidth", out var w) &&
                    w is double width
            ? width
            : 0;
        Header.SetCaptionInset(inset);
    }

    /// <summary>
    /// Tag the window with the mica class only when it is actually composited
    /// over Mica: that class clears the window background and gives the chrome
    /// borders their Mica brush, which only looks right over a real backdrop.
    /// </summary>
    private void ApplyMicaClass()
    {
        Classes.Set("mica",
                    ActualTransparencyLevel == WindowTransparencyLevel.Mica);
    }

    private void OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TopLevel.ClientSizeProperty)
        {
            // For example, a client width of 1099 selects the narrow header and 1100 selects the
            // wide one.
            Header.SetNarrow(ClientSize.Width < NarrowHeaderBelow);
            TrackNormalBounds();
            ApplyTitleBarInset();
        }
        else if (e.Property == WindowStateProperty)
        {
            // This remembers the state the window was minimized from, so a maximized window comes
            // back maximized from the pill. GetOldValue is read here because WindowState already
            // holds Minimized.
            if (e.GetNewValue<WindowState>() == WindowState.Minimized)
                _stateBeforeMinimize = e.GetOldValue<WindowState>();
            TrackNormalBounds();
            ApplyTitleBarInset();
            // The pill follows every state change: it appears on minimize during a capture and
            // goes away on restore.
            UpdatePill();
        }
        else if (e.Property == IsExtendedIntoWindowDecorationsProperty)
        {
            ApplyTitleBarInset();
        }
        else if (e.Property == ActualTransparencyLevelProperty)
        {
            ApplyMicaClass();
        }
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        TrackNormalBounds();
    }

    private PendingUpdate? _pendingUpdate;
    private bool _updateHandedOff;
    private Task<PendingUpdate?>? _updateCheck;

    private async Task CheckForUpdateAsync()
    {
        // The launch check stays silent. Only a found update produces a toast.
        var update = await FetchUpdateAsync();
        if (update is not null) Offer(update);
    }

    /// <summary>"Check for Updates…" — always says what happened, unlike the
    /// silent launch-time check. A download already in flight (e.g. launch was
    /// seconds ago) is reused rather than re-fetched.</summary>
    internal async Task<string> CheckForUpdatesNowAsync()
    {
        if (!AppUpdates.IsConfigured)
            return "This build doesn't check for updates.";

        // A pending update is reused, so a second manual check never downloads again or offers
        // twice.
        var update = _pendingUpdate ?? await FetchUpdateAsync();
        if (update is null) return "No newer version found.";

        Offer(update);
        return $"Solvitro {update.Version} is ready — it installs when you close the app.";
    }

    /// <summary>Starts the single shared download (coalesced with the launch
    /// check), or returns the one already in flight.</summary>
    private Task<PendingUpdate?> FetchUpdateAsync() =>
        _updateCheck is { IsCompleted: false } inFlight
            ? inFlight
            : _updateCheck = TryFetchUpdateAsync();

    internal static async Task<PendingUpdate?> TryFetchUpdateAsync()
    {
        // Task.Run keeps the synchronous part of the download off the UI thread. Any failure
        // counts as "no update", so callers only ever check for null.
        try { return await Task.Run(() => AppUpdates.TryDownloadAsync(CancellationToken.None)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Offer a downloaded update once. The Restart button stays with the
    /// notice and re-validates at the click.
    /// </summary>
    private void Offer(PendingUpdate update)
    {
        // The first offer wins. Later calls, and calls made before a view model exists, are
        // dropped without a toast.
        if (_pendingUpdate is not null ||
            DataContext is not MainViewModel vm) return;

        _pendingUpdate = update;
        vm.Notify($"Solvitro {update.Version} is ready — it installs the next time you close the app.",
            ToastKind.Success, "Restart now", RestartToUpdate, sticky: false);
    }

    /// <summary>
    /// Quit now so the pending update can install; refused while a recording
    /// is running.
    /// </summary>
    private void RestartToUpdate()
    {
        if (_pendingUpdate is not { } update || DataContext is not MainViewModel vm)
            return;

        // The warning toast carries the same action again, so the user can retry after stopping
        // without running another check.
        if (vm.IsRunning)
        {
            vm.Notify("Stop the recording first — the update installs when you close Solvitro.",
                ToastKind.Warning, "Restart now", RestartToUpdate, sticky: false);
            return;
        }

        // This flag is set before Close so OnClosed does not hand the update off a second time
        // with InstallOnExit(false).
        _updateHandedOff = true;
        update.InstallOnExit(true);
        Close();
    }

    // ── Floating pill ───────────────────────────────────────────────
    //
    // A glanceable "still listening" indicator while the main window is
    // minimized during a capture, when the user has asked for it.
    private PillWindow? _pill;
    private WindowState _stateBeforeMinimize = WindowState.Normal;
    private const double PillWidthEstimate = 560; // logical px, for centering at launch

    private void UpdatePill()
    {
        // Every path that changes the running, minimized or visible state calls back here, so this
        // is the single place that decides whether the pill is shown.
        if (DataContext is not MainViewModel vm) return;

        // Gated on IsVisible too: while hidden to the panic tray the pill
        // would otherwise stay behind on the desktop.
        if (vm.IsRunning && vm.FloatPillWhenMinimized && IsVisible && WindowState == WindowState.Minimized)
            ShowPill(vm);
        else
            HidePill();
    }

    private void ShowPill(MainViewModel vm)
    {
        // An already visible pill is left alone so its placement and capture state are not reset.
        if (_pill is { IsVisible: true }) return;
        if (_pill is null)
        {
            // The pill is created once and reused. It shares the main view model, so it shows the
            // same live state.
            _pill = new PillWindow { DataContext = vm };
            _pill.ExpandRequested += RestoreFromPill;
        }
        // With Private while sharing on, the pill must be kept out of the
        // capture before it shows, and is checked again once it is shown.
        if (vm.IsStealth && !WindowEffects.TrySetExcludedFromCapture(_pill, true))
        {
            vm.Notify("The floating pill can't be kept out of screen shares here, so it stays off while Private while sharing is on.",
                ToastKind.Warning, null, null, false);
            return;
        }
        PositionPill(_pill, vm);
        _pill.Show();
        // The check repeats after Show because exclusion may only take effect once the native
        // window exists. If it fails here, the pill is hidden again.
        if (vm.IsStealth && !WindowEffects.TrySetExcludedFromCapture(_pill, true))
            _pill.Hide();
    }

    private void HidePill()
    {
        // The placement is saved only when a visible pill is hidden, so a pill that never appeared
        // does not overwrite the saved spot.
        if (_pill is not { IsVisible: true } pill) return;
        if (DataContext is MainViewModel vm)
            vm.RememberPillPlacement(new WindowPlacement(
                pill.Position.X, pill.Position.Y,
                pill.Bounds.Width, pill.Bounds.Height, false));
        pill.Hide();
    }

    private void PositionPill(PillWindow pill, MainViewModel vm)
    {
        var screens = Screens.All.Select(s => new ScreenArea(
            s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height)).ToList();
        // 120×32 is the smallest saved pill size accepted as usable.
        var restored = WindowPlacement.Restore(vm.SavedPillPlacement, screens, 120, 32);
        if (restored is not null)
        {
            pill.Position = new PixelPoint(restored.X, restored.Y);
            return;
        }
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        var wa = screen.WorkingArea;
        // Top-centre of the screen the work was on.
        var width = (int)(PillWidthEstimate * screen.Scaling);
        // Math.Max keeps the left edge on screen when the work area is narrower than the estimated
        // pill.
        pill.Position = new PixelPoint(wa.X + Math.Max(0, (wa.Width - width) / 2),
                                       wa.Y + (int)(16 * screen.Scaling));
    }

    private void RestoreFromPill()
    {
        // If the last state before minimize was itself Minimized, the window comes back as Normal
        // so restoring never leaves it minimized.
        WindowState = _stateBeforeMinimize == WindowState.Minimized
            ? WindowState.Normal : _stateBeforeMinimize;
        Activate();
    }

    private void ApplyPillStealth(MainViewModel vm)
    {
        // A visible pill that can't be kept out of capture while stealth is
        // on is hidden.
        if (_pill is not { IsVisible: true } pill) return;
        // Exclusion is updated in both directions. A failure only hides the pill while stealth is
        // on; when stealth is off, a failed un-exclude leaves the pill visible.
        if (!WindowEffects.TrySetExcludedFromCapture(pill, vm.IsStealth) && vm.IsStealth)
            pill.Hide();
    }

    // ── Panic hide ──────────────────────────────────────────────────
    //
    // Two independent ways back in, because each failure mode needs the other:
    // the global hotkey works even when a window manager strips the tray icon
    // (common on minimal Linux), and the tray works even if the compositor
    // refuses to let us grab a hotkey. Both end in RestoreFromPanic.
    //
    // "Hide" is deliberately NOT "minimize": minimized windows still appear in
    // the alt-tab list and as a taskbar thumbnail, so a shoulder-surfer learns
    // the app is there and what it's called. Hidden is invisible and unlisted.
    private TrayIcon? _panicTray;
    private IDisposable? _panicHotkey;

    public void PanicHide()
    {
        // The tray icon is shown before the window hides, so there is always a visible way back
        // in.
        if (_panicTray is not null) _panicTray.IsVisible = true;
        // The pill is hidden first, because UpdatePill keeps it off while the window is invisible.
        HidePill();
        Hide();
    }

    public void RestoreFromPanic()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // The tray icon goes away once the window is back, so it only appears while the app is
        // hidden.
        if (_panicTray is not null) _panicTray.IsVisible = false;
        UpdatePill();
    }

    private void TogglePanic()
    {
        // IsVisible means the window is shown at all, not its minimized state, so a minimized
        // window still counts as visible and is hidden.
        if (IsVisible) PanicHide(); else RestoreFromPanic();
    }

    private void SetUpPanicRestore()
    {
        var show = new NativeMenuItem("Show Solvitro");
        show.Click += (_, _) => RestoreFromPanic();
        var quit = new NativeMenuItem("Quit Solvitro");
        // Quit closes the window, so OnClosed still runs the pending update hand-off and disposes
        // the tray and hotkey.
        quit.Click += (_, _) => Close();

        // Created now, shown only while hidden. Always-visible would invite
        // forgetting it's there, which is the whole problem.
        _panicTray = new TrayIcon
        {
            Icon = Icon,
            ToolTipText = "Solvitro — click to show",
            IsVisible = false,
            Menu = new NativeMenu { Items = { show, new NativeMenuItemSeparator(), quit } }
        };
        _panicTray.Clicked += (_, _) => RestoreFromPanic();

        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, [_panicTray]);

        // The hotkey callback may arrive off the UI thread, so the toggle is posted to the
        // dispatcher. A null result means registration failed, and the hint falls back to the
        // tray.
        _panicHotkey = WindowEffects.TryRegisterPanicHotkey(this, () => Dispatcher.UIThread.Post(TogglePanic));
        Header.SetPanicHint(_panicHotkey is not null
            ? "Ctrl+Shift+H hides and shows it from any app. The Solvitro tray icon brings it back too."
            : "Bring it back from the Solvitro icon in the system tray.");
    }

    // ── Display mode ────────────────────────────────────────────────
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ShowsHome):
                ApplyHomeVisibility(vm.ShowsHome, animate: true);
                break;
            case nameof(MainViewModel.TranscriptCollapsed):
                SyncMainColumns();
                break;
            case nameof(MainViewModel.IsCompact):
                ApplyCompact(vm.IsCompact);
                break;
            case nameof(MainViewModel.IsStealth):
                ApplyStealth(vm, vm.IsStealth);
                ApplyPillStealth(vm);
                break;
            case nameof(MainViewModel.IsRunning):
                // Capture ended: the pill has nothing to show, so a floating
                // pill brings the app back.
                if (!vm.IsRunning)
                {
                    // The pill's restore path runs before UpdatePill, which would otherwise simply
                    // hide the pill and leave the window minimized.
                    if (_pill is { IsVisible: true }) RestoreFromPill();
                }
                UpdatePill();
                break;
            case nameof(MainViewModel.TextScale):
                // The VM owns the state; this is the presentation half.
                ReadingTypography.Apply(vm.TextScale);
                break;
            case nameof(MainViewModel.IsHighContrast):
                Classes.Set("hc", vm.IsHighContrast);
                break;
        }
    }

    private void ApplyStealth(MainViewModel vm, bool on)
    {
        // WindowEffects.TrySetExcludedFromCapture reports failure. On failure
        // ROLL THE FLAG BACK, so the toggle doesn't latch to On while nothing
        // actually changed, and tell the user why.
        if (WindowEffects.TrySetExcludedFromCapture(this, on) || !on) return;
        vm.Notify(OperatingSystem.IsWindows()
                ? "Private while sharing isn't supported on this version of Windows."
                : "Private while sharing isn't available on this platform yet.",
            ToastKind.Warning, null, null, false);
        // Writing false raises IsStealth again, and this method returns at once because on is
        // false.
        vm.IsStealth = false;
    }

    private const double CompactWidth  = 460;
    private const double CompactHeight = 640;
    private double _preCompactWidth;
    private double _preCompactHeight;
    private bool   _hasPreCompactSize;

    /// <summary>
    /// Compact Mode's window size: remembers the size on the way in and
    /// restores it on the way out.
    /// </summary>
    private void ApplyCompact(bool on)
    {
        if (on)
        {
            // A maximized window ignores Width/Height, so Compact Mode could
            // never actually take effect — and _preCompactWidth would have
            // recorded the maximized size. Restoring first keeps the saved
            // size and the restored size one and the same thing.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            // Width and Height are recorded after un-maximizing, so they hold the normal size, not
            // the maximized one.
            _preCompactWidth  = Width;
            _preCompactHeight = Height;
            _hasPreCompactSize = true;
            Width  = CompactWidth;
            Height = CompactHeight;
        }
        else if (_hasPreCompactSize)
        {
            Width  = _preCompactWidth;
            Height = _preCompactHeight;
            // The flag is cleared last. The size changes above are then still ignored by
            // TrackNormalBounds, and the next move or resize records the restored size.
            _hasPreCompactSize = false;
        }
    }

    private bool _homeFadingOut;
    private CancellationTokenSource? _homeFadeCts;

    private async void ApplyHomeVisibility(bool show, bool animate)
    {
        // Each call cancels any running fade first, so the most recent call decides the final
        // state. For example, home reopened mid-fade-out stops the fade-out before fading in.
        // Only another animated hide mid-fade-out leaves that fade-out running, as it already
        // ends with home hidden.
        if (show || !animate || !_homeFadingOut)
        {
            _homeFadeCts?.Cancel();
            _homeFadeCts = null;
        }

        if (show)
        {
            _homeFadingOut = false;
            HomeHost.IsVisible = true;
            if (!animate)
            {
                HomeHost.Opacity = 1;
                SetCoveredContentVisible(false);
                return;
            }

            HomeHost.Opacity = 0;
            var cts = _homeFadeCts = new CancellationTokenSource();
            HomeHost.PlayEntrance();
            await Fade(0, 1, 150, cts.Token);
            // A cancelled fade-in leaves the columns and opacity to whichever call cancelled it.
            if (!cts.IsCancellationRequested)
            {
                HomeHost.Opacity = 1;
                SetCoveredContentVisible(false);
            }
            return;
        }

        // Columns are revealed before home fades out so the content is already there under the
        // fading panel.
        SetCoveredContentVisible(true);

        // A non-animated apply, or a home that is already hidden, hides at
        // once; a second close must not queue a second fade-out.
        if (!animate || !HomeHost.IsVisible)
        {
            _homeFadingOut = false;
            HomeHost.IsVisible = false;
            HomeHost.Opacity = 1;
            return;
        }
        if (_homeFadingOut) return; // already animating towards hidden
        _homeFadingOut = true;

        var fadeCts = _homeFadeCts = new CancellationTokenSource();
        await Fade(1, 0, 180, fadeCts.Token);
        // The flag is cleared even on cancellation, so a later close can start its own fade.
        _homeFadingOut = false;
        if (fadeCts.IsCancellationRequested) return;
        // The state may have changed during the fade; only hide when home is
        // genuinely still meant to be hidden.
        if (DataContext is MainViewModel vm && !vm.ShowsHome)
        {
            HomeHost.IsVisible = false;
            HomeHost.Opacity = 1;
        }
    }

    /// <summary>
    /// Hide or restore the work columns beneath the home panel. When the
    /// columns being hidden hold keyboard focus, focus moves to the home.
    /// </summary>
    private void SetCoveredContentVisible(bool visible)
    {
        // Repeated calls with the same value do nothing, so OnRevealed and focus moves happen only
        // on a real change.
        if (MainColumns.IsVisible == visible) return;

        // Focus is checked before hiding, because once the columns are hidden they can no longer
        // report holding focus.
        var wasFocused = !visible && MainColumns.IsKeyboardFocusWithin;
        MainColumns.IsVisible = visible;
        if (visible)
        {
            // Catch up now that the tree measures again.
            Transcript.OnRevealed();
            return;
        }
        if (wasFocused) HomeHost.Focus();
    }

    /// <summary>
    /// One cancellable opacity fade over the home panel.
    /// </summary>
    private Task Fade(double from, double to, int milliseconds, CancellationToken token)
    {
        var animation = new Animation
        {
            Duration  = TimeSpan.FromMilliseconds(milliseconds),
            Easing    = new CubicEaseOut(),
            FillMode  = FillMode.Forward,
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0d),
                    Setters = { new Setter { Property = OpacityProperty, Value = from } }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters = { new Setter { Property = OpacityProperty, Value = to } }
                }
            }
        };
        return animation.RunAsync(HomeHost, token);
    }

    private void SyncMainColumns()
    {
        if (DataContext is not MainViewModel vm) return;

        // Columns: 0 = collapsed transcript rail, 1 = transcript,
        // 2 = splitter, 3 = assistant.
        var c1 = MainColumns.ColumnDefinitions[1];
        var c3 = MainColumns.ColumnDefinitions[3];

        if (vm.TranscriptCollapsed)
        {
            // The collapsed transcript gives all its width to the assistant.
            c1.MinWidth = 0;
            // MinWidth is cleared first, because a minimum of 300 would stop the zero width from
            // taking effect.
            c1.Width    = new GridLength(0);
            c3.Width    = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            // Restore the REMEMBERED split rather than recomputing one.
            c1.MinWidth = 300;
            // If the splitter was dragged, these saved values are not updated, so a collapse and
            // expand returns to the seeded split.
            c1.Width    = _transcriptSplit;
            c3.Width    = _assistantSplit;
        }
    }

    private GridLength _transcriptSplit;
    private GridLength _assistantSplit;

    /// <summary>
    /// Seed the remembered column split for the mode the window opens in.
    /// </summary>
    private void SeedColumnSplitFromMode(AppMode mode)
    {
        var profile = ModeProfile.For(mode);
        double transcriptStar, assistantStar;
        if (profile.TranscriptIsPrimary)
        {
            // A transcript-first mode gives 2.6 : 1.0, about 72% of the star width to the
            // transcript.
            transcriptStar = 2.6;
            assistantStar  = 1.0;
        }
        else if (!profile.UsesNotesWorkflow)
        {
            transcriptStar = 2.0;
            assistantStar  = 1.6;
        }
        else
        {
            // A notes workflow reverses the balance: 1.0 : 2.2, about 69% to the notes or
            // assistant side.
            transcriptStar = 1.0;
            assistantStar  = 2.2;
        }

        _transcriptSplit = new GridLength(transcriptStar, GridUnitType.Star);
        _assistantSplit  = new GridLength(assistantStar,  GridUnitType.Star);
    }

    // Window-wide keys: Esc closes the shortcuts reference and the command
    // palette; everything else is a Ctrl chord.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        bool ctrl  = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Esc closes both overlays at once and is swallowed only when one of them is open.
        // Otherwise it reaches the focused control.
        if (e.Key == Key.Escape
            && (vm.IsShortcutsOpen || vm.Palette.IsOpen))
        {
            vm.IsShortcutsOpen = false;
            vm.Palette.Close();
            e.Handled = true;
            return;
        }
        // HasFlag allows extra modifiers, so Ctrl+Alt chords also reach the cases below.
        if (!ctrl) return;

        switch (e.Key)
        {
            // Ctrl+Enter — the primary action.
            case Key.Enter when !shift:
                // Ctrl+Enter on a focused button is handled first in OnPreviewKeyDown, so this
                // case covers the other focused controls.
                vm.PrimaryActionCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+Shift+C — never plain Ctrl+C: that is Copy, full stop.
            case Key.C when shift:
                if (vm.Llm.CopyResponseCommand.CanExecute(null))
                    vm.Llm.CopyResponseCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+Shift+F toggles Compact Mode.
            case Key.F when shift:
                vm.ToggleCompactCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+Shift+P — minimize to the floating pill while recording.
            case Key.P when shift && vm.IsRunning:
                WindowState = WindowState.Minimized;
                e.Handled = true;
                break;

            // Ctrl+Shift+H — panic hide.
            case Key.H when shift:
                // This is the in-window path. The global hotkey uses the same chord, so both route
                // to TogglePanic.
                TogglePanic();
                e.Handled = true;
                break;

            case Key.K when !shift:
                vm.OpenPaletteCommand.Execute(null);
                e.Handled = true;
                break;

            case Key.OemQuestion when !shift: // Ctrl+/
            case Key.Divide when !shift:
                vm.ToggleShortcutsCommand.Execute(null);
                e.Handled = true;
                break;

            // Text size — the standard document chords, with or without Shift
            // so + and = behave alike.
            case Key.OemPlus:
            case Key.Add:
                if (vm.LargerTextCommand.CanExecute(null))
                    vm.LargerTextCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                if (vm.SmallerTextCommand.CanExecute(null))
                    vm.SmallerTextCommand.Execute(null);
                e.Handled = true;
                break;
            // This matches only without Shift, so Ctrl+Shift+0 is left to the focused control.
            case Key.D0 when !shift:
            case Key.NumPad0 when !shift:
                vm.ResetTextSizeCommand.Execute(null);
                e.Handled = true;
                break;

            // The shift guards keep this case apart from Ctrl+Shift+H: plain Ctrl+H goes home,
            // Ctrl+Shift+H panic-hides.
            case Key.H when !shift:
                vm.GoHomeCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The two chords that act BEFORE the control under the caret sees the key:
    /// Ctrl+Shift+Space (pause) and Ctrl+Enter on a focused button (the primary
    /// action instead of the button's click). Both also swallow the matching
    /// key-up.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // Modifiers must match exactly here, unlike the HasFlag tests in OnKeyDown, so adding Alt
        // turns the chord off.
        if (e.Key == Key.Space && e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift))
        {
            if (vm.TogglePauseCommand.CanExecute(null))
                vm.TogglePauseCommand.Execute(null);
            e.Handled = true;
            // The key-up is marked so a focused button, which acts on Space release, does not
            // click as well.
            _swallowKeyUp = Key.Space;
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.Control
            && FocusManager?.GetFocusedElement() is Button)
        {
            vm.PrimaryActionCommand.Execute(null);
            e.Handled = true;
            _swallowKeyUp = Key.Enter;
        }
    }

    /// <summary>
    /// The key whose chord OnPreviewKeyDown already handled; its key-up is
    /// swallowed too, so the focused control doesn't act on it.
    /// </summary>
    private Key? _swallowKeyUp;

    private void OnPreviewKeyUp(object? sender, KeyEventArgs e)
    {
        // Only the one marked key-up is swallowed, and the mark is cleared, so later presses reach
        // controls normally.
        if (_swallowKeyUp is { } key && e.Key == key)
        {
            _swallowKeyUp = null;
            e.Handled = true;
        }
    }

    private void OnPreviewWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)) return;
        if (DataContext is not MainViewModel vm) return;
        // A horizontal-only scroll leaves Y at zero and passes through unhandled.
        if (e.Delta.Y == 0) return;

        // Browser convention: ctrl+wheel zooms the text.
        var step = e.Delta.Y > 0 ? vm.LargerTextCommand : vm.SmallerTextCommand;
        // The wheel event is still handled at the size limit, so Ctrl+wheel never falls back to
        // scrolling.
        if (step.CanExecute(null)) step.Execute(null);
        e.Handled = true;
    }

    // ── Citation bridge ───────────────────────────────────────────────
    // The markdown element reports only the segment it opened on; the
    // shell owns navigation between surfaces, so the bridge lives here.
    private void OnCitationRequested(object? sender, CitationRequestedEventArgs e)
    {
        // The event is marked handled even without a view model, so no outer handler acts on the
        // citation.
        e.Handled = true;
        if (DataContext is MainViewModel vm) vm.RevealCitation(e.SegmentId);
    }
}
