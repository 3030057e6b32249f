/*
 * Builds the header bar's whole visual tree in code: InitializeComponent adds class-driven styles,
 * creates a bordered three-column grid, and fills the left and right columns in visual order with
 * the buttons the Build methods return. Each displayed state, command and label is a binding to a
 * property path on the DataContext, resolved at runtime, with converters turning flags into
 * glyphs, text and brushes. The Build methods register named parts in one NameScope that
 * InitializeComponent creates, passes down, and attaches and completes only after every builder
 * has run. The same methods fill the private part fields, and small static helpers build
 * horizontal stacks, icon and caption text blocks, and dynamic-resource bindings.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Solvitro.Avalonia.Converters;
using Solvitro.Avalonia.Theming;

namespace Solvitro.Avalonia.Views;

public partial class HeaderBar : UserControl
{
    // The named parts HeaderBar.axaml.cs uses; assigned as the tree is built below.
    private Border HeaderRoot = null!;
    /// <summary>
    /// Both toggles are stored by chained assignment inside BuildAudioButton and
    /// BuildPrivacyButton, so they stay null until InitializeComponent has run; the null! only
    /// silences the nullability warning.
    /// </summary>
    private ToggleButton AudioFlyoutButton = null!, PrivacyFlyoutButton = null!;
    /// <summary>
    /// StartButton is set in BuildStartButton and PanicButton in BuildPrivacyButton; the pause and
    /// mode buttons get no field and are reachable only through the name scope.
    /// </summary>
    private Button StartButton = null!, PanicButton = null!;
    /// <summary>
    /// Set in BuildPrivacyButton together with PanicButton, which it sits directly below in the
    /// privacy flyout.
    /// </summary>
    private TextBlock PanicHint = null!;

    /// <summary>
    /// Styles are added before any control exists, and the HeaderRoot border is styled through its
    /// Name. The "compact" class comes from the IsCompact binding on HeaderRoot and hides mode and
    /// pause labels, while "narrow" hides every hdrLabel text. Builders run left to right because
    /// each Children.Add fixes the button's position in the horizontal panel. The empty star column
    /// between the Auto columns pushes the right panel to the far edge. The navigation group shows
    /// only when both IsRunning and IsCompact are false, e.g. running=true hides it whatever
    /// IsCompact is. The scope is attached and completed last, so all Register calls land first.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Styles.Add(new Style(x => x.OfType<Border>().Name("HeaderRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("App.Surface")) }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("narrow").Descendant().OfType<TextBlock>().Class("hdrLabel"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("compact").Descendant().OfType<TextBlock>().Class("modeLabel"),
            x.OfType<Border>().Class("compact").Descendant().OfType<TextBlock>().Class("pauseLabel")))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("seg").Class("paused").Template().OfType<Border>().Name("bd"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("App.AccentSoft")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("App.Accent")),
            }
        });

        var headerRoot = HeaderRoot = new Border
        {
            Name = "HeaderRoot",
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 8, 14, 8),
        };
        scope.Register("HeaderRoot", headerRoot);
        Content = headerRoot;
        BindResource(headerRoot, Border.BorderBrushProperty, "App.Border");
        headerRoot.BindClass("compact", new Binding("IsCompact"), null);
        WindowDecorationProperties.SetElementRole(headerRoot, WindowDecorationsElementRole.TitleBar);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        WindowDecorationProperties.SetElementRole(layout, WindowDecorationsElementRole.User);
        headerRoot.Child = layout;

        var left = Horizontal(8);
        Grid.SetColumn(left, 0);
        layout.Children.Add(left);

        var navigation = Horizontal(8);
        navigation.Bind(Visual.IsVisibleProperty, new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings = { new Binding("!IsRunning"), new Binding("!IsCompact") },
        });
        left.Children.Add(navigation);

        var homeButton = new Button
        {
            Classes = { "ghost" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
            Content = Icon(Glyphs.Home, "Type.Body"),
        };
        homeButton.Bind(Button.CommandProperty, new Binding("GoHomeCommand"));
        ToolTip.SetTip(homeButton, "Home (Ctrl+H) — the overview: start something new or reopen a recent session.");
        navigation.Children.Add(homeButton);

        var divider = new Border { Width = 1, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        BindResource(divider, Border.BackgroundProperty, "App.Border");
        navigation.Children.Add(divider);

        left.Children.Add(BuildAudioButton(scope));
        left.Children.Add(BuildStartButton(scope));
        left.Children.Add(BuildPauseButton(scope));
        left.Children.Add(BuildDownloadButton());
        left.Children.Add(BuildModeButton(scope));

        var right = Horizontal(8);
        Grid.SetColumn(right, 2);
        layout.Children.Add(right);

        var compactToggle = new ToggleButton
        {
            Classes = { "quiet" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        compactToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCompact"));
        compactToggle.Bind(Visual.IsVisibleProperty, new Binding("!ModelsMissing"));
        ToolTip.SetTip(compactToggle, "Compact mode (Ctrl+Shift+F) — collapse the panels and shrink to a glanceable widget. Click again to expand.");
        var compactIcon = Icon(null, "Type.BodySmall");
        compactIcon.Bind(TextBlock.TextProperty, new Binding("IsCompact") { Converter = CompactGlyphConverter.Instance });
        var compactLabel = new TextBlock { Classes = { "hdrLabel" }, VerticalAlignment = VerticalAlignment.Center };
        compactLabel.Bind(TextBlock.TextProperty, new Binding("IsCompact") { Converter = CompactLabelConverter.Instance });
        compactToggle.Content = Horizontal(6, compactIcon, compactLabel);
        right.Children.Add(compactToggle);

        right.Children.Add(BuildPrivacyButton(scope));

        var settingsButton = new Button
        {
            Classes = { "ghost" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
        settingsButton.Bind(Visual.IsVisibleProperty, new Binding("!IsCompact"));
        ToolTip.SetTip(settingsButton, "Settings — theme, assistant, prompts, interview prep, and transcription.");
        settingsButton.Content = Horizontal(6,
            Icon(Glyphs.Settings, "Type.BodySmall"),
            new TextBlock { Classes = { "hdrLabel" }, Text = "Settings", VerticalAlignment = VerticalAlignment.Center });
        right.Children.Add(settingsButton);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Builds the audio toggle and its flyout: source choice, microphone picker, level meter, gain
    /// controls and voice enrollment stacked top to bottom in one panel. The button face itself
    /// shows the current source and a small live meter. Returns the toggle, which
    /// InitializeComponent adds to the left panel.
    /// </summary>
    private Control BuildAudioButton(NameScope scope)
    {
        // Chained assignment fills the AudioFlyoutButton field and the local at once, so later
        // code in this method and outside it refers to the same toggle.
        var audioButton = AudioFlyoutButton = new ToggleButton
        {
            Name = "AudioFlyoutButton",
            Classes = { "seg" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The name matches the Name property so a scope lookup finds this toggle once
        // InitializeComponent attaches the scope.
        scope.Register("AudioFlyoutButton", audioButton);
        // TwoWay keeps IsAudioMenuOpen in step with clicks on the toggle, and lets the view model
        // check or uncheck the button.
        audioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAudioMenuOpen") { Mode = BindingMode.TwoWay });
        // Unlike the Start and Mode buttons, visibility here depends only on ShowsAudioButton and
        // not on ModelsMissing.
        audioButton.Bind(Visual.IsVisibleProperty, new Binding("ShowsAudioButton"));
        ToolTip.SetTip(audioButton, "Audio setup — source, microphone, live level, gain, and voice training.");

        var panel = new StackPanel { Width = 380 };

        // The note and the IsIdle-gated controls below use separate flags, IsRunning and IsIdle,
        // which the view never derives from each other.
        var capturingNote = Caption("Capturing — stop the session to change the source or microphone.", new Thickness(0, 0, 0, 10));
        capturingNote.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        panel.Children.Add(capturingNote);

        panel.Children.Add(Caption("Audio source", new Thickness(0, 0, 0, 5)));

        // Both radio buttons share GroupName "AudioSource", so checking one unchecks the other.
        // Both are disabled unless IsIdle is true, which blocks switching the source
        // mid-capture.
        var microphoneSource = new RadioButton { Classes = { "seg" }, GroupName = "AudioSource" };
        // No Mode is given because IsChecked on toggle buttons binds TwoWay by default, so a click
        // writes UseMicSource back.
        microphoneSource.Bind(ToggleButton.IsCheckedProperty, new Binding("UseMicSource"));
        microphoneSource.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        ToolTip.SetTip(microphoneSource, "Transcribe your microphone.");
        microphoneSource.Content = Horizontal(7, Icon(Glyphs.Mic, "Type.BodySmall"), Label("Microphone"));

        // Mirrors the microphone radio, bound to UseDeviceSource; the shared group keeps at most
        // one of the two checked.
        var deviceSource = new RadioButton { Classes = { "seg" }, GroupName = "AudioSource" };
        deviceSource.Bind(ToggleButton.IsCheckedProperty, new Binding("UseDeviceSource"));
        deviceSource.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        ToolTip.SetTip(deviceSource, "Transcribe the audio playing on this PC (e.g. the remote side of a call). Does NOT capture your own microphone.");
        deviceSource.Content = Horizontal(7, Icon(Glyphs.Speaker, "Type.BodySmall"), Label("Device audio"));

        panel.Children.Add(Horizontal(4, microphoneSource, deviceSource));

        // Shown by its own flag ShowDeviceNote rather than by the device radio's state.
        var deviceAudioNote = Caption("Capturing this PC's output — default playback device", new Thickness(0, 5, 0, 0));
        deviceAudioNote.Bind(Visual.IsVisibleProperty, new Binding("ShowDeviceNote"));
        panel.Children.Add(deviceAudioNote);

        // Hidden as a whole by ShowMicPicker, which removes the caption, list and refresh button
        // together.
        var microphoneSettings = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        microphoneSettings.Bind(Visual.IsVisibleProperty, new Binding("ShowMicPicker"));
        microphoneSettings.Children.Add(Caption("Microphone", new Thickness(0, 0, 0, 5)));

        var deviceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Items are drawn with the template from CreateDeviceItemTemplate; Stretch lets the list
        // fill the star column and leaves the Auto column to the refresh button.
        var deviceList = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = CreateDeviceItemTemplate(),
        };
        Grid.SetColumn(deviceList, 0);
        // The combo box lists Devices. The refresh button re-reads them and is disabled while
        // IsIdle is false.
        deviceList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Devices"));
        // SelectedItem binds TwoWay by default, so picking a device writes SelectedDevice back to
        // the view model.
        deviceList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedDevice"));
        deviceList.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        // The tooltip follows the selected device's Name; while SelectedDevice is null the path
        // does not resolve and no tip text is set.
        deviceList.Bind(ToolTip.TipProperty, new Binding("SelectedDevice.Name"));
        deviceRow.Children.Add(deviceList);

        var refreshButton = new Button
        {
            Classes = { "ghost" },
            Margin = new Thickness(4, 0, 0, 0),
            Content = Icon(Glyphs.Refresh, "Type.BodySmall"),
        };
        Grid.SetColumn(refreshButton, 1);
        ToolTip.SetTip(refreshButton, "Refresh devices");
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshDevicesCommand"));
        refreshButton.Bind(InputElement.IsEnabledProperty, new Binding("IsIdle"));
        deviceRow.Children.Add(refreshButton);

        microphoneSettings.Children.Add(deviceRow);
        panel.Children.Add(microphoneSettings);

        // The caption sits in the star column and the CLIPPING flag in the Auto column, pushed to
        // the right edge above the meter.
        var levelHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 12, 0, 4),
        };
        var levelCaption = new TextBlock { Classes = { "caption" }, Text = "Level" };
        Grid.SetColumn(levelCaption, 0);
        levelHeader.Children.Add(levelCaption);
        // The same IsClipping flag shows this text and adds the "clipping" class to the meter
        // below, so both react together.
        var clipping = new TextBlock { Text = "CLIPPING", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(clipping, 1);
        BindResource(clipping, TextBlock.FontSizeProperty, "Type.Caption");
        BindResource(clipping, TextBlock.ForegroundProperty, "App.MeterClip");
        clipping.Bind(Visual.IsVisibleProperty, new Binding("IsClipping"));
        levelHeader.Children.Add(clipping);
        panel.Children.Add(levelHeader);

        // The range 0 to 1 means Level is read as a fraction, e.g. 0.5 fills half the bar.
        var levelMeter = new ProgressBar { Classes = { "level" }, Height = 10, Minimum = 0, Maximum = 1 };
        levelMeter.BindClass("clipping", new Binding("IsClipping"), null);
        // OneWay is set explicitly because RangeBase.Value binds TwoWay by default, and the meter
        // must never write into Level.
        levelMeter.Bind(RangeBase.ValueProperty, new Binding("Level") { Mode = BindingMode.OneWay });
        panel.Children.Add(levelMeter);

        // Text is null here because the binding below supplies it.
        var monitorHint = Caption(null, new Thickness(0, 5, 0, 0));
        monitorHint.Bind(Visual.IsVisibleProperty, new Binding("IsMonitoring"));
        // The hint text depends on UseDeviceAudio. Whether it shows at all is controlled
        // by IsMonitoring.
        monitorHint.Bind(TextBlock.TextProperty, new Binding("UseDeviceAudio") { Converter = MonitorHintConverter.Instance });
        panel.Children.Add(monitorHint);

        panel.Children.Add(Caption("Input gain", new Thickness(0, 12, 0, 4)));

        var gainRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        // The gain runs from 0.2× to 8×, and SmallChange 0.1 is the step for keyboard adjustment.
        var gainSlider = new Slider
        {
            Minimum = 0.2,
            Maximum = 8,
            SmallChange = 0.1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(gainSlider, 0);
        // This binding is TwoWay by default, so dragging the slider writes InputGain, and the
        // value label below follows it.
        gainSlider.Bind(RangeBase.ValueProperty, new Binding("InputGain"));
        // The slider is disabled while NormalizeGain is on, so the manual value cannot fight the
        // automatic leveling.
        gainSlider.Bind(InputElement.IsEnabledProperty, new Binding("!NormalizeGain"));
        gainRow.Children.Add(gainSlider);

        // MinWidth 36 keeps the slider's width steady as the text changes between values such as
        // "0.2×" and "8.0×".
        var gainValue = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 36,
        };
        Grid.SetColumn(gainValue, 1);
        // The format always shows one decimal and a times sign, e.g. 2 becomes "2.0×".
        gainValue.Bind(TextBlock.TextProperty, new Binding("InputGain") { StringFormat = "{0:0.0}×" });
        BindResource(gainValue, TextBlock.ForegroundProperty, "App.TextMuted");
        gainRow.Children.Add(gainValue);

        var autoGain = new CheckBox
        {
            Content = "Auto (AGC)",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        Grid.SetColumn(autoGain, 2);
        // Checking this writes NormalizeGain, which disables the slider through its negated
        // binding.
        autoGain.Bind(ToggleButton.IsCheckedProperty, new Binding("NormalizeGain"));
        ToolTip.SetTip(autoGain, "Adaptive auto-leveling that takes over from the manual slider. Off is recommended — it can make a steady voice pump louder/quieter.");
        gainRow.Children.Add(autoGain);
        panel.Children.Add(gainRow);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 12, 0, 10) });

        panel.Children.Add(Caption("Your voice", new Thickness(0, 0, 0, 5)));

        var voiceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Enabled only while CanEnroll is true. The content swaps between the enroll label and
        // "Stop" on IsEnrolling, and the icon reuses the capture glyph converter with IsEnrolling
        // as input.
        var enrollButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetColumn(enrollButton, 0);
        enrollButton.Bind(Button.CommandProperty, new Binding("EnrollMeCommand"));
        enrollButton.Bind(InputElement.IsEnabledProperty, new Binding("CanEnroll"));
        ToolTip.SetTip(enrollButton, "Record ~10s of your voice so the app can reliably tell your lines from everyone else on the call. Do this before the meeting.");
        var enrollIcon = Icon(null, "Type.BodySmall");
        enrollIcon.Bind(TextBlock.TextProperty, new Binding("IsEnrolling") { Converter = CaptureGlyphConverter.Instance });
        var enrollLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // The label text is chosen from HasVoiceProfile, so the wording can differ once a profile
        // exists.
        enrollLabel.Bind(TextBlock.TextProperty, new Binding("HasVoiceProfile") { Converter = EnrollLabelConverter.Instance });
        enrollLabel.Bind(Visual.IsVisibleProperty, new Binding("!IsEnrolling"));
        var stopLabel = Label("Stop");
        stopLabel.Bind(Visual.IsVisibleProperty, new Binding("IsEnrolling"));
        enrollButton.Content = Horizontal(7, enrollIcon, enrollLabel, stopLabel);
        voiceRow.Children.Add(enrollButton);

        // Forget appears only while HasVoiceProfile is true, so there is nothing to clear when it
        // is hidden.
        var forgetButton = new Button
        {
            Classes = { "ghost" },
            Content = "Forget",
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(forgetButton, 1);
        forgetButton.Bind(Button.CommandProperty, new Binding("ClearVoiceProfileCommand"));
        forgetButton.Bind(Visual.IsVisibleProperty, new Binding("HasVoiceProfile"));
        voiceRow.Children.Add(forgetButton);
        panel.Children.Add(voiceRow);

        var voiceStatus = Caption(null, new Thickness(0, 5, 0, 0));
        voiceStatus.Bind(TextBlock.TextProperty, new Binding("EnrollmentStatus"));
        // The status line is hidden when EnrollmentStatus is null or empty, so it leaves no blank gap.
        voiceStatus.Bind(Visual.IsVisibleProperty, new Binding("EnrollmentStatus") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(voiceStatus);

        // Opening hangs the panel below the button, aligned to its left edge.
        audioButton.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = panel,
        };

        // The button face is built last. The icon and label both derive from UseDeviceAudio, and
        // the mini meter repeats the flyout meter's OneWay Level binding on a 0 to 1 scale.
        var sourceIcon = Icon(null, "Type.BodySmall");
        sourceIcon.Margin = new Thickness(0, 0, 7, 0);
        sourceIcon.Bind(TextBlock.TextProperty, new Binding("UseDeviceAudio") { Converter = AudioSourceGlyphConverter.Instance });
        var sourceLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        BindResource(sourceLabel, TextBlock.FontSizeProperty, "Type.Label");
        sourceLabel.Bind(TextBlock.TextProperty, new Binding("UseDeviceAudio") { Converter = AudioSourceLabelConverter.Instance });
        var miniMeter = new ProgressBar
        {
            Classes = { "level" },
            Width = 64,
            Height = 7,
            Margin = new Thickness(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Minimum = 0,
            Maximum = 1,
        };
        miniMeter.Bind(RangeBase.ValueProperty, new Binding("Level") { Mode = BindingMode.OneWay });
        var chevron = Icon(Glyphs.ChevronDown, "Type.Micro");
        chevron.Margin = new Thickness(8, 1, 0, 0);
        BindResource(chevron, TextBlock.ForegroundProperty, "App.TextMuted");
        // Spacing is 0 because each part sets its own left or right margin.
        audioButton.Content = Horizontal(0, sourceIcon, sourceLabel, miniMeter, chevron);

        return audioButton;
    }

    /// <summary>
    /// The Start button is hidden until the models exist. Its glyph follows IsRunning, and its
    /// text comes from CaptureButtonText. MinWidth 96 keeps it from resizing when the label changes.
    /// </summary>
    private Control BuildStartButton(NameScope scope)
    {
        var startButton = StartButton = new Button
        {
            Name = "StartButton",
            Classes = { "primary" },
            MinWidth = 96,
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("StartButton", startButton);
        startButton.Bind(Visual.IsVisibleProperty, new Binding("!ModelsMissing"));
        // One command serves both states; only the bound glyph and text change between idle and
        // running.
        startButton.Bind(Button.CommandProperty, new Binding("ToggleCaptureCommand"));

        var startIcon = Icon(null, "Type.BodySmall");
        startIcon.Bind(TextBlock.TextProperty, new Binding("IsRunning") { Converter = CaptureGlyphConverter.Instance });
        var startLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        startLabel.Bind(TextBlock.TextProperty, new Binding("CaptureButtonText"));
        startButton.Content = Horizontal(8, startIcon, startLabel);

        return startButton;
    }

    /// <summary>
    /// Builds the pause control, shown only while IsRunning. IsPaused adds the "paused" class,
    /// which the style in InitializeComponent uses to recolour the template border named "bd" with
    /// accent brushes. Its label carries pauseLabel, which the compact style hides.
    /// </summary>
    private Control BuildPauseButton(NameScope scope)
    {
        var pauseButton = new Button
        {
            Name = "PauseButton",
            Classes = { "seg" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PauseButton", pauseButton);
        pauseButton.BindClass("paused", new Binding("IsPaused"), null);
        pauseButton.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        pauseButton.Bind(Button.CommandProperty, new Binding("TogglePauseCommand"));
        // A fixed automation name keeps the control described even when compact mode hides the
        // label and only the glyph is left.
        AutomationProperties.SetName(pauseButton, "Pause or resume recording");
        ToolTip.SetTip(pauseButton, "Pause (Ctrl+Shift+Space) — off the record: nothing is transcribed or kept until you resume. The microphone stays open so Resume is instant.");

        // Text comes from PauseGlyphConverter on IsPaused, so the glyph flips with the paused
        // state.
        var pauseIcon = Icon(null, "Type.BodySmall");
        pauseIcon.Bind(TextBlock.TextProperty, new Binding("IsPaused") { Converter = PauseGlyphConverter.Instance });
        var pauseLabel = new TextBlock
        {
            Classes = { "pauseLabel" },
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        BindResource(pauseLabel, TextBlock.FontSizeProperty, "Type.Label");
        // Label text comes from PauseButtonText rather than a converter on IsPaused.
        pauseLabel.Bind(TextBlock.TextProperty, new Binding("PauseButtonText"));
        pauseButton.Content = Horizontal(7, pauseIcon, pauseLabel);

        return pauseButton;
    }

    /// <summary>
    /// Builds the model download button. It is not named or registered, and it is visible exactly
    /// when Start and Mode are hidden, since those bind to !ModelsMissing.
    /// </summary>
    private Control BuildDownloadButton()
    {
        var downloadButton = new Button
        {
            Classes = { "ghost" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        downloadButton.Bind(Button.CommandProperty, new Binding("DownloadModelsCommand"));
        // Visibility comes from ModelsMissing. The label is made from ProgressText by a
        // converter.
        downloadButton.Bind(Visual.IsVisibleProperty, new Binding("ModelsMissing"));
        ToolTip.SetTip(downloadButton, "Downloads the speech-recognition, speaker and punctuation models (~380 MB, one time) next to the app.");

        var downloadLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // ProgressText runs through DownloadLabelConverter, so the label can report progress while
        // the command runs.
        downloadLabel.Bind(TextBlock.TextProperty, new Binding("ProgressText") { Converter = DownloadLabelConverter.Instance });
        downloadButton.Content = Horizontal(6, Icon(Glyphs.Download, "Type.BodySmall"), downloadLabel);

        return downloadButton;
    }

    /// <summary>
    /// Builds the mode picker: a plain Button whose flyout lists Modes via CreateModeItemsPanel and
    /// CreateModeItemTemplate, and whose face shows a glyph, the profile name and a chevron. It is
    /// hidden while models are missing.
    /// </summary>
    private Control BuildModeButton(NameScope scope)
    {
        var modeButton = new Button
        {
            Name = "ModeFlyoutButton",
            Classes = { "seg" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("ModeFlyoutButton", modeButton);
        modeButton.Bind(Visual.IsVisibleProperty, new Binding("!ModelsMissing"));
        ToolTip.SetTip(modeButton, "Mode — what this session is for; picks the workflow panel and its defaults. Switching is live: capture keeps running.");

        // Spacing 10 separates the mode list from the explanatory caption beneath it.
        var panel = new StackPanel { Width = 360, Spacing = 10 };
        var modeList = new ItemsControl
        {
            ItemsPanel = CreateModeItemsPanel(),
            ItemTemplate = CreateModeItemTemplate(),
        };
        modeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Modes"));
        panel.Children.Add(modeList);
        panel.Children.Add(new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(0, 2, 0, 0),
            Text = "Switching is live — capture keeps running. While idle, a mode may also set its preferred audio source and punctuation.",
        });

        modeButton.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = panel,
        };

        var modeIcon = Icon(null, "Type.BodySmall");
        modeIcon.Margin = new Thickness(0, 0, 7, 0);
        // The glyph is bound to CurrentMode and the text to Profile.DisplayName.
        modeIcon.Bind(TextBlock.TextProperty, new Binding("CurrentMode") { Converter = ModeGlyphConverter.Instance });
        // The modeLabel class lets the compact style hide this text and leave only the glyph and
        // chevron.
        var modeLabel = new TextBlock
        {
            Classes = { "modeLabel" },
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        modeLabel.Bind(TextBlock.TextProperty, new Binding("Profile.DisplayName"));
        BindResource(modeLabel, TextBlock.FontSizeProperty, "Type.Label");
        var chevron = Icon(Glyphs.ChevronDown, "Type.Micro");
        chevron.Margin = new Thickness(8, 1, 0, 0);
        BindResource(chevron, TextBlock.ForegroundProperty, "App.TextMuted");
        modeButton.Content = Horizontal(0, modeIcon, modeLabel, chevron);

        return modeButton;
    }

    /// <summary>
    /// Builds the window options toggle in the right column. Its flyout holds the pin and
    /// private-sharing checkboxes, then the panic button and its hint, and opens aligned to the
    /// button's right edge. The face label follows IsStealth.
    /// </summary>
    private Control BuildPrivacyButton(NameScope scope)
    {
        var privacyButton = PrivacyFlyoutButton = new ToggleButton
        {
            Name = "PrivacyFlyoutButton",
            Classes = { "quiet" },
            Height = 32,
            VerticalAlignment = VerticalAlignment.Center,
        };
        scope.Register("PrivacyFlyoutButton", privacyButton);
        ToolTip.SetTip(privacyButton, "Window — keep on top, private while sharing, panic hide.");
        // The foreground depends on both IsPinned and IsStealth, so the button's colour reflects
        // whether either option is on. It is OneWay because a converted brush cannot be written
        // back.
        privacyButton.Bind(TemplatedControl.ForegroundProperty, new MultiBinding
        {
            Converter = PrivacyActiveBrushConverter.Instance,
            Mode = BindingMode.OneWay,
            Bindings = { new Binding("IsPinned"), new Binding("IsStealth") },
        });

        var panel = new StackPanel { MinWidth = 250, Spacing = 8 };

        // The checkbox binds TwoWay to IsPinned by default, and that flag also feeds the button's
        // foreground brush.
        var topmost = new CheckBox();
        topmost.Bind(ToggleButton.IsCheckedProperty, new Binding("IsPinned"));
        ToolTip.SetTip(topmost, "Keep this window above your meeting so you can glance at it.");
        topmost.Content = Horizontal(7, Icon(Glyphs.Pin, "Type.BodySmall"), Label("Keep window on top"));
        panel.Children.Add(topmost);

        // Bound to IsStealth, which also drives the foreground brush and the face label.
        var privateSharing = new CheckBox();
        privateSharing.Bind(ToggleButton.IsCheckedProperty, new Binding("IsStealth"));
        ToolTip.SetTip(privateSharing, "Leave this window out of screen shares, recordings and screenshots (Zoom, Teams, OBS). You still see it; others don't.");
        privateSharing.Content = Horizontal(7, Icon(Glyphs.HideFromShare, "Type.BodySmall"), Label("Private while sharing"));
        panel.Children.Add(privateSharing);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 4, 0, 4) });

        // No command is bound here; the control is reachable through the PanicButton field and its
        // registered name.
        var panicButton = PanicButton = new Button
        {
            Name = "PanicButton",
            Content = "Panic hide now",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        scope.Register("PanicButton", panicButton);
        ToolTip.SetTip(panicButton, "Instantly hide the window (capture keeps running).");
        panel.Children.Add(panicButton);

        // MaxWidth 250 matches the panel's MinWidth, so the hint sits within the panel's minimum
        // width instead of widening it.
        var panicHint = PanicHint = new TextBlock
        {
            Name = "PanicHint",
            Classes = { "caption" },
            MaxWidth = 250,
            Text = "Bring it back from the Solvitro icon in the system tray.",
        };
        scope.Register("PanicHint", panicHint);
        panel.Children.Add(panicHint);

        privacyButton.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = panel,
        };

        // The hdrLabel class lets the "narrow" style hide this text while the icon stays.
        var privacyLabel = new TextBlock { Classes = { "hdrLabel" }, VerticalAlignment = VerticalAlignment.Center };
        privacyLabel.Bind(TextBlock.TextProperty, new Binding("IsStealth") { Converter = PrivacyLabelConverter.Instance });
        privacyButton.Content = Horizontal(6, Icon(Glyphs.HideFromShare, "Type.BodySmall"), privacyLabel);

        return privacyButton;
    }

    /// <summary>
    /// Adds children in argument order, which is their left-to-right order. With no children it
    /// returns an empty panel for later filling, as InitializeComponent does for the left,
    /// navigation and right groups.
    /// </summary>
    private static StackPanel Horizontal(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// A null glyph leaves Text unset so a later binding can supply it. The font size is
    /// resource-bound through sizeKey, so it follows changes to that resource.
    /// </summary>
    private static TextBlock Icon(string? glyph, string sizeKey)
    {
        var icon = new TextBlock { Classes = { "icon" } };
        if (glyph != null)
            icon.Text = glyph;
        BindResource(icon, TextBlock.FontSizeProperty, sizeKey);
        return icon;
    }

    /// <summary>
    /// Fixed-text label centred vertically so it lines up with icons in the same horizontal stack.
    /// </summary>
    private static TextBlock Label(string text) =>
        new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A null text leaves Text unset for captions whose text is bound afterwards, such as the
    /// monitor hint and enrollment status.
    /// </summary>
    private static TextBlock Caption(string? text, Thickness margin)
    {
        var caption = new TextBlock { Classes = { "caption" }, Margin = margin };
        if (text != null)
            caption.Text = text;
        return caption;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and pushes a new
    /// value whenever that resource changes, so brushes and sizes update without rebuilding the
    /// header.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
