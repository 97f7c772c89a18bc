/*
 * Shows a feedback window with the release version, the device model and the OS version, and
 * offers four actions: copy a text summary to the clipboard, export a diagnostic pack through the
 * owner window, open the issues page in the default browser, or close. Each action reports its
 * result, or the exception message, in StatusText. BuildInfo reuses the text the constructor put
 * in DeviceText, so the copied summary repeats what the window already shows.
 */
namespace L_Welvolin.WpfP0
{
    public partial class FeedbackWindow : System.Windows.Window
    {
        /// <summary>
        /// The window that opened this one. Export_Click hands the diagnostic export to it.
        /// </summary>
        private readonly L_Welvolin.WpfP0.OriginalStyleWindow _owner;

        public FeedbackWindow(L_Welvolin.WpfP0.OriginalStyleWindow owner)
        {
            InitializeComponent();
            _owner = owner;
            VersionText.Text = "L-Welvolin " + L_Welvolin.WpfP0.Services.WpfBackend.ReleaseVersion;
            // 当前机型信息，方便提 issue 时一并带上（无权限/未连接时静默降级）。
            try
            {
                // If Hw is null, model becomes an empty string and the line shows the "unknown"
                // label. An exception while reading the capabilities goes to the catch, which
                // shows a shorter line with only the OS version.
                var model = L_Welvolin.WpfP0.Services.WpfBackend.Hw?.Capabilities.Model ?? "";
                DeviceText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text
                    + (string.IsNullOrWhiteSpace(model) ? L_Welvolin.WpfP0.Resources.WpfStrings.CommonUnknown : model)
                    + "\n"
                    + L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackSystemLabel + System.Environment.OSVersion.VersionString;
            }
            catch { DeviceText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_2 + System.Environment.OSVersion.VersionString; }
        }

        private string BuildInfo()
        {
            // Starts from DeviceText.Text, so the summary contains whichever device line the
            // constructor chose.
            var s = "L-Welvolin " + L_Welvolin.WpfP0.Services.WpfBackend.ReleaseVersion + "\n" + DeviceText.Text;
            try
            {
                // Adds one line from a three-placeholder format: GCU connected or not, and yes/no
                // for the two machine flags. Any exception here is swallowed, so the version and
                // device lines are still returned.
                s += string.Format(L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackGcuLineFormat,
                    L_Welvolin.WpfP0.Services.WpfBackend.MachineGcuConnected ? L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackConnected : L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackDisconnected,
                    L_Welvolin.WpfP0.Services.WpfBackend.MachineIsObtaza ? L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackYes : L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackNo,
                    L_Welvolin.WpfP0.Services.WpfBackend.MachineIsWujieSmuApu ? L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackYes : L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackNo);
            }
            catch { }
            return s;
        }

        private void CopyInfo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is caught below and its message shown in StatusText.
                System.Windows.Clipboard.SetText(BuildInfo());
                StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_3;
            }
            catch (System.Exception ex) { StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_4 + ex.Message; }
        }

        /// <summary>
        /// Declared async void as an event handler, so the try/catch here is what catches failures
        /// from the awaited export.
        /// </summary>
        private async void Export_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Set before the await so the in-progress text stays visible while the owner
                // exports.
                StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_5;
                await _owner.ExportDiagnosticPackForFeedbackAsync();
                StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_6;
            }
            catch (System.Exception ex) { StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_7 + ex.Message; }
        }

        private void Issues_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute = true makes the shell open the address with its default
                // handler, instead of trying to run it as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://git.example/example-user/L-Welvolin/issues") { UseShellExecute = true });
                StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_8;
            }
            catch (System.Exception ex) { StatusText.Text = L_Welvolin.WpfP0.Resources.WpfStrings.FeedbackWindow_xaml_Text_9 + ex.Message; }
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    }
}
