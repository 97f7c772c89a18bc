/*
 * Runs the first-run guide as code-built step rows in StepsPanel, or, in step-only mode, just the
 * iGPU-only question. Answers stay in fields while the window is open. The Closed handler persists
 * them exactly once, so the Later button, the OK button, Esc and the title-bar close all save the
 * same way. The iGPU-only answer maps to a "hide"/"show"/"auto" UI mode and marks the question as
 * asked. The usage-telemetry switch appears only when the config flag is 1, and it is written only
 * if the user changed it. In UI audit mode, neither answer is saved.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using L_Welvolin.WpfP0.Services;
using UiStrings = CalleVel.Properties.Strings;
using UiConfig = CalleVel.AppConfig;
using UiIgpuOnlyAttempt = CalleVel.Gpu.IgpuOnlyAttempt;
using UiIgpuOnlyUiMode = CalleVel.Gpu.IgpuOnlyUiMode;
using UiUsageTelemetry = CalleVel.Usage.UsageTelemetry;

namespace L_Welvolin.WpfP0
{
    /// <summary>
    /// First-run feature guide. The answers given here are saved when the window closes,
    /// whichever button closed it.
    /// </summary>
    public partial class FirstRunGuideWindow : Window
    {
        private const string ChoiceYes = "yes";
        private const string ChoiceNo = "no";
        private const string ChoiceUnknown = "unknown";
        /// <summary>
        /// True when the window shows only the iGPU-only question, with a compact layout.
        /// </summary>
        private readonly bool _igpuOnlyStepOnly;
        /// <summary>
        /// When true, the question row is not built and PersistIgpuOnlyChoice writes nothing.
        /// </summary>
        private readonly bool _skipIgpuOnlyStep;
        /// <summary>
        /// Starts at "unknown", so closing without a click still saves "auto".
        /// </summary>
        private string _igpuOnlyChoice = ChoiceUnknown;
        private ToggleButton? _igpuOnlyYesButton;
        private ToggleButton? _igpuOnlyNoButton;
        private ToggleButton? _igpuOnlyUnknownButton;
        /// <summary>
        /// Stays null unless the telemetry step was built. PersistTelemetryChoice uses that to
        /// skip.
        /// </summary>
        private CheckBox? _telemetryCheck;
        /// <summary>
        /// Telemetry state when the row was built. It lets persistence skip an unchanged value.
        /// </summary>
        private bool _telemetryInitial;
        /// <summary>
        /// Guard so PersistAll runs its work once.
        /// </summary>
        private bool _persisted;

        /// <summary>
        /// Read from config on each access, with a default of 0, so the step is hidden unless the
        /// key is exactly 1.
        /// </summary>
        private static bool ShowTelemetryGuideStep =>
            UiConfig.Get("ui_show_privacy_feedback", 0) == 1;

        public FirstRunGuideWindow()
            : this(false)
        {
        }

        public FirstRunGuideWindow(bool igpuOnlyStepOnly)
        {
            InitializeComponent();

            _igpuOnlyStepOnly = igpuOnlyStepOnly;
            var needsIgpuOnlyProbe = WpfBackend.Hw?.UsesObtaza == true;
            // Step-only mode never skips. The full guide skips the question when Hw is null or
            // Hw.UsesObtaza is true. For example, false with UsesObtaza true gives skip = true.
            _skipIgpuOnlyStep = !igpuOnlyStepOnly && (needsIgpuOnlyProbe || WpfBackend.Hw == null);

            Title = igpuOnlyStepOnly ? UiStrings.IgpuOnlyGuideTitle : UiStrings.FirstRun;

            BuildGuide();

            // Hooked to SourceInitialized because the native window handle exists only from that
            // point.
            SourceInitialized += (_, _) => ApplyDarkTitleBar();
            // Saving on Closed rather than in the button handlers also covers Esc and the
            // title-bar close.
            Closed += (_, _) => PersistAll();
        }

        private void BuildGuide()
        {
            // Step-only layout: a fixed width of 460, height sized to content up to 460, and no
            // vertical scrollbar.
            if (_igpuOnlyStepOnly)
            {
                HeaderTitle.Visibility = Visibility.Collapsed;
                HeaderIntro.Text = UiStrings.IgpuOnlyGuideIntro;
                Width = 460;
                SizeToContent = SizeToContent.Height;
                MinHeight = 0;
                MaxHeight = 460;
                BodyScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                AddStep("?", UiStrings.FirstRunStep4Title, UiStrings.FirstRunStep4BodyShort, false, CreateIgpuOnlyChoiceRow(compact: true));
                OkButton.Content = UiStrings.Ok;
            }
            else
            {
                HeaderTitle.Text = UiStrings.FirstRunWelcome;
                HeaderIntro.Text = UiStrings.FirstRunIntro;

                AddStep("1", UiStrings.FirstRunStep1Title, UiStrings.FirstRunStep1Body);
                AddStep("2", UiStrings.FirstRunStep2Title, UiStrings.FirstRunStep2Body);
                AddStep("!", UiStrings.FirstRunStep3Title, UiStrings.FirstRunStep3Body, warning: true);
                if (!_skipIgpuOnlyStep)
                    AddStep("?", UiStrings.FirstRunStep4Title, UiStrings.FirstRunStep4Body, false, CreateIgpuOnlyChoiceRow(compact: false));
                if (ShowTelemetryGuideStep)
                    AddStep("5", UiStrings.FirstRunStep5Title, UiStrings.FirstRunStep5Body, false, CreateTelemetryChoiceRow());
                OkButton.Content = UiStrings.GoToSystemPage;
            }

            LaterButton.Content = UiStrings.Later;
            // IsCancel makes Esc act as Later, and IsDefault makes Enter act as OK. Both end in
            // Close and so in PersistAll.
            LaterButton.IsCancel = true;
            OkButton.IsDefault = true;
            AutomationProperties.SetName(LaterButton, UiStrings.Later);
            // The accessible name copies the button's content, which differs between the two
            // layouts.
            AutomationProperties.SetName(OkButton, OkButton.Content?.ToString() ?? string.Empty);

            // Runs after the layout branch has set its sizes, so the clamp sees the final values.
            ClampToWorkArea();
        }

        private void ClampToWorkArea()
        {
            // Leaves a 32-pixel margin inside the work area, with floors of 360 and 320. For
            // example, a 1920-wide work area gives 1888, and a 300-wide one gives 360.
            var availableWidth = Math.Max(360, SystemParameters.WorkArea.Width - 32);
            var availableHeight = Math.Max(320, SystemParameters.WorkArea.Height - 32);
            MaxWidth = availableWidth;
            // Step-only mode keeps its 460 cap unless the work area is smaller.
            MaxHeight = _igpuOnlyStepOnly ? Math.Min(460, availableHeight) : availableHeight;

            if (Width > availableWidth) Width = availableWidth;
            // Only the full guide adjusts Height and the minimum sizes. Step-only sizes itself to
            // content and already set MinHeight to 0.
            if (!_igpuOnlyStepOnly)
            {
                Height = Math.Min(Height, availableHeight);
                MinWidth = Math.Min(MinWidth, availableWidth);
                MinHeight = Math.Min(MinHeight, availableHeight);
            }
        }

        /// <summary>
        /// Each step is a two-column grid: a fixed 40-pixel column for the 28×28 marker badge and a
        /// star column for title, body and an optional extra control. The warning flag swaps the
        /// badge and title brushes.
        /// </summary>
        private void AddStep(string marker, string title, string body, bool warning = false, FrameworkElement? extra = null)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var marker1 = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0),
                Background = warning ? Brush("FirstRunWarnBgBrush") : Brush("AccentBrush"),
                Child = new TextBlock
                {
                    Text = marker,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = warning ? Brush("FirstRunWarnBrush") : Brushes.White
                }
            };
            Grid.SetColumn(marker1, 0);

            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = warning ? Brush("FirstRunWarnBrush") : Brush("TextBrush")
            });
            textStack.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Brush("MutedBrush")
            });
            // The extra control, a choice row or a switch, sits under the body text in the same
            // column.
            if (extra != null) textStack.Children.Add(extra);
            Grid.SetColumn(textStack, 1);

            row.Children.Add(marker1);
            row.Children.Add(textStack);
            StepsPanel.Children.Add(row);
        }

        /// <summary>
        /// Three equal star columns, one per answer. The button fields are set here, and each
        /// window builds this row at most once.
        /// </summary>
        private FrameworkElement CreateIgpuOnlyChoiceRow(bool compact)
        {
            var row = new Grid { Margin = new Thickness(0, compact ? 8 : 10, 0, 0) };
            for (var i = 0; i < 3; i++)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _igpuOnlyYesButton = CreateChoiceButton(UiStrings.FirstRunStep4Yes, ChoiceYes, 0);
            _igpuOnlyNoButton = CreateChoiceButton(UiStrings.FirstRunStep4No, ChoiceNo, 1);
            _igpuOnlyUnknownButton = CreateChoiceButton(UiStrings.FirstRunStep4Unknown, ChoiceUnknown, 2);

            // Called after all three buttons exist so that "unknown" starts checked, matching the
            // field's default.
            SetIgpuOnlyChoice(ChoiceUnknown);

            if (_igpuOnlyYesButton != null) row.Children.Add(_igpuOnlyYesButton);
            if (_igpuOnlyNoButton != null) row.Children.Add(_igpuOnlyNoButton);
            if (_igpuOnlyUnknownButton != null) row.Children.Add(_igpuOnlyUnknownButton);
            return row;
        }

        private ToggleButton? CreateChoiceButton(string text, string choice, int column)
        {
            var button = new ToggleButton
            {
                Content = text,
                Style = FindStyle("FirstRunSegButton"),
                Margin = new Thickness(0, 0, column == 2 ? 0 : 8, 0),
                Tag = choice
            };
            AutomationProperties.SetName(button, text);
            // A ToggleButton flips itself on click, so clicking the checked one would uncheck it.
            // This handler runs afterwards and checks it again, keeping exactly one choice
            // selected.
            button.Click += (_, _) => SetIgpuOnlyChoice(choice);
            Grid.SetColumn(button, column);
            return button;
        }

        /// <summary>
        /// Stores the choice and checks only the button whose tag matches, using an ordinal
        /// comparison.
        /// </summary>
        private void SetIgpuOnlyChoice(string choice)
        {
            _igpuOnlyChoice = choice;
            if (_igpuOnlyYesButton != null) _igpuOnlyYesButton.IsChecked = string.Equals(choice, ChoiceYes, StringComparison.Ordinal);
            if (_igpuOnlyNoButton != null) _igpuOnlyNoButton.IsChecked = string.Equals(choice, ChoiceNo, StringComparison.Ordinal);
            if (_igpuOnlyUnknownButton != null) _igpuOnlyUnknownButton.IsChecked = string.Equals(choice, ChoiceUnknown, StringComparison.Ordinal);
        }

        private FrameworkElement CreateTelemetryChoiceRow()
        {
            // Records the current setting so the switch starts in that state and persistence can
            // detect a change.
            _telemetryInitial = UiUsageTelemetry.Enabled;
            _telemetryCheck = new CheckBox
            {
                Content = UiStrings.UsageTelemetryToggle,
                Style = FindStyle("SwitchBox"),
                IsChecked = _telemetryInitial,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = UiStrings.UsageTelemetryTip
            };
            AutomationProperties.SetName(_telemetryCheck, UiStrings.UsageTelemetryToggle);
            AutomationProperties.SetHelpText(_telemetryCheck, UiStrings.UsageTelemetryTip);
            return _telemetryCheck;
        }

        private void Later_Click(object sender, RoutedEventArgs e) => Close();

        private void Ok_Click(object sender, RoutedEventArgs e) => Close();

        private void PersistAll()
        {
            if (_persisted) return;
            _persisted = true;

            PersistIgpuOnlyChoice();
            PersistTelemetryChoice();
        }

        private void PersistIgpuOnlyChoice()
        {
            // Writes nothing when the question was not shown or in UI audit mode.
            if (_skipIgpuOnlyStep) return;
            if (WpfBackend.UiAuditMode) return;

            // Mapping: "no" becomes "hide", "yes" becomes "show", and anything else, meaning
            // "unknown", becomes "auto".
            var mode = string.Equals(_igpuOnlyChoice, ChoiceNo, StringComparison.Ordinal)
                ? "hide"
                : string.Equals(_igpuOnlyChoice, ChoiceYes, StringComparison.Ordinal)
                    ? "show"
                    : "auto";

            UiIgpuOnlyUiMode.Set(mode);
            // Marks the question as asked, whatever the answer, before flushing config.
            UiConfig.Set("igpu_only_asked", 1);
            if (string.Equals(_igpuOnlyChoice, ChoiceYes, StringComparison.Ordinal))
                UiIgpuOnlyAttempt.RememberAnswer(true);
            else if (string.Equals(_igpuOnlyChoice, ChoiceNo, StringComparison.Ordinal))
                UiIgpuOnlyAttempt.RememberAnswer(false);
            else
                UiIgpuOnlyAttempt.RememberUnknownAnswer();
            UiConfig.Flush();
            Logger.WriteLine($"iGPU-only UI guide answer={_igpuOnlyChoice} igpu_only_ui={mode} igpu_only_asked=1");
        }

        private void PersistTelemetryChoice()
        {
            if (WpfBackend.UiAuditMode || _telemetryCheck == null) return;
            // IsChecked is a bool?, so null also counts as a change from the initial value. If the
            // state is unchanged, nothing is written.
            if (_telemetryCheck.IsChecked == _telemetryInitial) return;

            // A null IsChecked is saved as disabled.
            UiUsageTelemetry.SetEnabled(_telemetryCheck.IsChecked == true);
            UiConfig.Flush();
            Logger.WriteLine($"First-run guide usage telemetry choice: usage_telemetry={(_telemetryCheck.IsChecked == true ? 1 : 0)} (same key as the Settings switch)");
        }

        /// <summary>
        /// FindResource throws when the key is missing. The Transparent fallback only covers a
        /// resource that exists but is not a Brush.
        /// </summary>
        private Brush Brush(string key) => FindResource(key) as Brush ?? Brushes.Transparent;

        /// <summary>
        /// Returns null when the resource is not a Style, leaving the control's default style.
        /// </summary>
        private Style? FindStyle(string key) => FindResource(key) as Style;

        /// <summary>
        /// Sets DWM attribute 20 to 1 on the window handle. It returns early if there is no handle
        /// yet, and any failure is ignored so the window still opens.
        /// </summary>
        private void ApplyDarkTitleBar()
        {
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero) return;
                int enabled = 1;
                DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int));
            }
            catch
            {
            }
        }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
    }
}
