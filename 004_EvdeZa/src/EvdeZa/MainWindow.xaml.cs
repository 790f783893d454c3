using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using EvdeZa.Resources.Languages;
using ValnoTix.Storage.Branding;

namespace EvdeZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public static string LocalAgentFolder = ResourceStringTable.LookupString(148);
        public static string userRefreshFile = "";
        public static string cancelReason = "";

        private CancellationTokenSource cancellationTokenSource;
        private Task pipeListenerTask;
        private NamedPipeClientStream pipeClient;
        private bool hasRefreshWarnings;
        private bool isRefreshFinished;

        private const int ProgressFlushDelayMilliseconds = 150;
        private readonly List<string> _progressBuffer = new List<string>();
        private int _flushScheduled = 0;
        private DispatcherTimer timer;
        private int countdown;
        private bool isCountdownStarted;
        private bool isConfigurationLoaded;
        private bool isRefreshEnabled;

        public MainWindow()
        {
            countdown = 5;
            isRefreshEnabled = true;
            InitializeComponent();

            // The UI thread's culture is set before the localized texts are applied.
            System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
            ApplyLocalizedTexts();
            base.Height = 191.0;
            // Settings are loaded before RunRefresh, because ShowProgressDetails decides whether a
            // refresh runs at all. When it is false, or no Appearance node is present, the window
            // only shows a message and closes itself.
            isConfigurationLoaded = LoadWorkspaceSettings();
            WindowBranding.ApplyWhenFound(this, new Action<BrandingSettings>(ApplyUnifiedOriginalSkin), 2000);

            if (isConfigurationLoaded)
            {
                if (isRefreshEnabled)
                {
                    RunRefresh();
                    return;
                }

                refreshText.Text = ResourceStringTable.LookupString(15916);
            }
            else
            {
                refreshText.Text = ResourceStringTable.LookupString(16259);
            }

            UpdateRefreshButtonTextAndIcon(false);
            progressBar.Visibility = Visibility.Hidden;
            openEventLogButton.Visibility = Visibility.Visible;
            StartCountdownTimer();
        }

        private void ApplyUnifiedOriginalSkin(BrandingSettings settings)
        {
            var colors = settings.GetBackgroundGradient();

            LinearGradientBrush background = WindowBranding.CreateBackgroundBrush(settings);
            SolidColorBrush text = WindowBranding.CreateBrush(settings.TextColor);
            SolidColorBrush secondary = WindowBranding.CreateBrush(settings.GetSecondaryTextColor());
            SolidColorBrush accent = WindowBranding.CreateBrush(settings.AccentColor);
            SolidColorBrush hover = WindowBranding.CreateBrush(settings.GetAccentHoverColor());
            SolidColorBrush pressed = WindowBranding.CreateBrush(settings.GetAccentPressedColor());
            SolidColorBrush start = WindowBranding.CreateBrush(colors[1]);
            SolidColorBrush mid = WindowBranding.CreateBrush(colors[2]);
            SolidColorBrush end = WindowBranding.CreateBrush(colors[3]);

            // If any branding colour cannot be built, nothing is changed, so the XAML default
            // colours stay in place as a complete set.
            if (background == null || text == null || secondary == null || accent == null || hover == null || pressed == null || start == null || mid == null || end == null)
            {
                return;
            }

            // The keys are replaced, not the brushes changed, so every DynamicResource consumer,
            // including the button templates, picks up the new colours.
            Resources["BackgroundGradient0"] = text;
            Resources["BackgroundGradient1"] = start;
            Resources["BackgroundGradient3"] = end;
            refreshText.Foreground = text;
            backgroundBorder.Background = background;
            Resources["BackgroundGradient2"] = accent;
            Resources["BackgroundGradient4"] = secondary;

            BitmapImage image = WindowBranding.LoadLogoImage(settings);
            if (image != null)
                refreshImage.Source = image;

            if (settings.ShowLogoCircle)
            {
                logoCircle.Background = Brushes.White;
                logoDropShadow.Opacity = 0.95;
            }
            else
            {
                logoCircle.Background = Brushes.Transparent;
                // Without the white circle, the logo takes the circle's full 56 px instead of 36
                // px.
                refreshImage.Width = logoCircle.Width;
                refreshImage.Height = logoCircle.Height;
                logoDropShadow.Opacity = 0;
            }

            copyrightText.Foreground = secondary;
            shadowBorder.Background = background;
            Resources["BackgroundGradientAccent0"] = hover;
            Resources["BackgroundGradientAccent1"] = pressed;
            Resources["BackgroundGradientAccent2"] = mid;
            logoDropShadow.Color = accent.Color;
        }

        /// <summary>
        /// Update the refresh button text and icon based on the result of the refresh
        /// </summary>
        /// <param name="wasSuccessful"></param>
        private void UpdateRefreshButtonTextAndIcon(bool wasSuccessful)
        {
            refreshText.FontWeight = FontWeights.SemiBold;
            statusIconCircle.Fill = WindowBranding.GetStatusBrush(wasSuccessful);
            statusIconCheck.Visibility = wasSuccessful ? Visibility.Visible : Visibility.Collapsed;
            statusIconExclamation.Visibility = wasSuccessful ? Visibility.Collapsed : Visibility.Visible;
            statusIcon.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Apply the localized texts to the window controls
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            try
            {
                refreshText.Text = Strings.RefreshingText;

                // Get the StackPanel
                if (showProgressButton.Content is StackPanel stackPanel)
                {
                    // Get the TextBlock within the StackPanel
                    if (stackPanel.Children.Count > 1 && stackPanel.Children[1] is TextBlock textBlock)
                    {
                        textBlock.Text = Strings.ShowProgress;
                    }
                }

                // Get the StackPanel
                if (openEventLogButton.Content is StackPanel stackPanel2)
                {
                    // Get the TextBlock within the StackPanel
                    if (stackPanel2.Children.Count > 1 && stackPanel2.Children[1] is TextBlock textBlock)
                    {
                        textBlock.Text = Strings.OpenEventLog;
                    }
                }

                closeButton.ToolTip = Strings.CloseWindow;
            }
            catch (Exception)
            {
                // Suppress exceptions, as updating the UI is not critical
            }
        }

        /// <summary>
        /// Open the event log when the button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenEventLog(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "eventvwr.msc",
                    Arguments = "/s /c:Application"
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Failed to open Event Viewer: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

		/// <summary>
		/// Read the workspace settings and check that a configuration is present
		/// </summary>
		/// <returns></returns>
		private bool LoadWorkspaceSettings()
		{
			bool localIsLoaded = false;
			try
			{
				string xml = App.ReadPipeResponse(ResourceStringTable.LookupString(1222), 3000);

                WindowBranding.ReadBrandingFromReply(xml);
				if (!string.IsNullOrEmpty(xml))
				{
					var doc = new XmlDocument();
					// With no resolver set, the XML from the pipe response cannot pull in external
					// entities or DTDs.
					doc.XmlResolver = null;
					doc.LoadXml(xml);

					// The configuration counts as present only when at least one
					// /UserContent/Appearance node exists. ShowProgressDetails is read from
					// /UserContent/Appearance as well.
					var appearanceNode = doc.SelectNodes("/UserContent/Appearance");
					if (appearanceNode != null && appearanceNode.Count > 0)
					{
						localIsLoaded = true;
					}

					var showProgressNode = doc.SelectSingleNode("/UserContent/Appearance/ShowProgressDetails");
					// A missing node or text that is not a boolean leaves isRefreshEnabled at its
					// default of true.
					if (bool.TryParse(showProgressNode?.InnerText, out bool showProgress))
					{
						isRefreshEnabled = showProgress;
					}
				}
			}
			catch
			{
			    // If any error occurs during parsing, ignore it and continue
				localIsLoaded = false;
			}

			return localIsLoaded;
		}

        private async void RunRefresh()
        {
            await Task.Run(() => HandleWorkspaceForegroundRefresh());
        }

        /// <summary>
        /// Leaves the per-user marker file and sends the service its custom command; returns the
        /// cancel reason, or null when both were done. RefreshWindowSmall asks the same way.
        /// </summary>
        internal static string RequestRefresh()
        {
            try
            {
                // Ensure the local agent folder exists
                if (!System.IO.Directory.Exists(LocalAgentFolder))
                    return ResourceStringTable.LookupString(1117);

                // The file name ends with the raw user name. The pipe name in
                // ListenForRefreshToFinish uses the lower-cased user name instead.
                userRefreshFile = LocalAgentFolder + @"\refresh-pending-for-user-" + Environment.UserName;

                // Create the file if it doesn't exist
                if (!System.IO.File.Exists(userRefreshFile))
                {
                    System.IO.File.Create(userRefreshFile).Close();
                }
            }
            catch (Exception ex)
            {
                return ResourceStringTable.LookupString(1459) + ex.Message;
            }

            // Start the ValnoTix Workspace Refresh service
            try
            {
                using (ServiceController serviceController = new ServiceController("EvdeZa"))
                {
                    // Custom service control codes must be between 128 and 255. Any failure,
                    // such as the service being missing or access being denied, is turned into
                    // a cancel reason rather than thrown.
                    serviceController.ExecuteCommand(128);
                }
            }
            catch
            {
                return "Workspace Refresh service could not be refreshed from the GUI.";
            }

            return null;
        }

        private void HandleWorkspaceForegroundRefresh()
        {
            string reason = RequestRefresh();
            bool performedAnyForegroundRefresh = reason == null;
            if (!performedAnyForegroundRefresh)
                cancelReason = reason;

            if (performedAnyForegroundRefresh)
            {
                // The pipe listener starts before the wait for the file, so progress lines that
                // arrive while the file is being polled are not lost.
                StartRefreshListener();

                if (WaitForRefreshToStart())
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        // The "successfully initiated" text is skipped once the done marker has
                        // been handled. Otherwise it would overwrite the final result when the
                        // pipe finishes first.
                        if (!isRefreshFinished)
                        {
                            refreshText.Text = Strings.RefreshSuccessfullyInitiated;
                            UpdateRefreshButtonTextAndIcon(true);
                        }
                    }));
                    return;
                }

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    refreshText.Text = Strings.RefreshTimedOut;
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    UpdateRefreshButtonTextAndIcon(false);
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    openEventLogButton.Visibility = Visibility.Visible;
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    progressBar.Visibility = Visibility.Hidden;
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The flag keeps a later pipe result from starting a second timer.
                    StartCountdownTimer();
                    isCountdownStarted = true;
                }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    refreshText.Text = ResourceStringTable.LookupString(184) + cancelReason;
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    UpdateRefreshButtonTextAndIcon(false);
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    progressBar.Visibility = Visibility.Hidden;
                }));

                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    StartCountdownTimer();
                }));
            }
        }

        /// <summary>
        /// Center the window on the primary screen
        /// </summary>
        private void CenterWindowOnScreen()
        {
            try
            {
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                double left = (screenWidth - Width) / 2;
                double top = (screenHeight - Height) / 2;
                Left = left;
                Top = top;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wait until the service has picked up the pending refresh file
        /// </summary>
        /// <returns>True if the file was removed before the timeout</returns>
        private static bool WaitForRefreshToStart()
        {
            bool isStarted = false;
            try
            {
                if (System.IO.File.Exists(userRefreshFile))
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();

                    while (true)
                    {
                        // The service takes the request by deleting the per-user file. The file is
                        // polled every 500 ms until it is gone or 60 seconds have passed, so a
                        // timeout is reported somewhere between 60 and 60.5 seconds.
                        isStarted = !System.IO.File.Exists(userRefreshFile);
                        if (!isStarted)
                        {
                            Thread.Sleep(500);
                        }

                        if (isStarted)
                        {
                            stopwatch.Stop();
                            break;
                        }

                        if (stopwatch.Elapsed.TotalSeconds > 60)
                        {
                            stopwatch.Stop();
                            isStarted = false;
                            break;
                        }
                    }
                }
                else
                {
                    // A missing file counts as already started. This covers a service that deletes
                    // the file before polling begins, and also the case where userRefreshFile was
                    // never set.
                    isStarted = true;
                }
            }
            catch
            {
                isStarted = false;
            }

            return isStarted;
        }

        private void ShowProgressButton_Click(object sender, RoutedEventArgs e)
        {
            // The height grows from the compact 191 so the progress textbox in the star row gets
            // space. The window is then re-centred, since WindowStartupLocation only applies when
            // the window is first shown.
            Height = 480.0;
            CenterWindowOnScreen();

            if (timer != null && timer.IsEnabled)
            {
                timer.Stop();
            }

            // Setting the flag here stops any later result from restarting the auto-close. Once
            // the user has asked for progress, the window stays open until the close button is
            // used.
            isCountdownStarted = true;
            CountdownText.Text = "";
            closeButton.Visibility = Visibility.Visible;
        }

        private void StartCountdownTimer()
        {
            if (isCountdownStarted)
                return;

            CountdownText.Text = string.Format(ResourceStringTable.LookupString(531), countdown);
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += CountdownTimer_Tick;
            timer.Start();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // The counter starts at 5, so the window closes on the fifth tick, about 5 seconds
            // after the countdown starts. Each tick shows the remaining seconds, from 4 down to 0.
            countdown -= 1;
            CountdownText.Text = string.Format(ResourceStringTable.LookupString(587), countdown);

            if (countdown > 0)
                return;

            timer.Stop();
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #region Background event log UI

        /// <summary>
        /// App will listen for refresh status from pipe ValnoTix-RefreshDone-usename
        /// </summary>
        private void StartRefreshListener()
        {
            cancellationTokenSource = new CancellationTokenSource();
            pipeListenerTask = Task.Run(() => ListenForRefreshToFinish());
        }

        /// <summary>
        /// Connects to the refresh pipe and reads the progress of the refresh.
        /// </summary>
        private async Task ListenForRefreshToFinish()
        {
            try
            {
                // Pipe name is "ValnoTix-RefreshDone-" followed by the username
                string username = Environment.UserName.ToLower();
                string pipeName = "ValnoTix-RefreshDone-" + username;

                pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.In);

                bool isConnected = false;
                try
                {
                    // The wait for the service's pipe server is separate from the 60-second file
                    // wait and runs at the same time, so a service slower than 30 seconds to open
                    // the pipe is reported as a timeout.
                    pipeClient.Connect(30000); // Wait 30s for client connection
                    isConnected = true;
                }
                catch (InvalidOperationException) { }
                catch (System.IO.IOException) { }
                catch { }

                if (!isConnected)
                {
                    await ShowRefreshTimedOut();
                }
                else
                {
                    await ReadRefreshProgress();
                }
            }
            catch
            {
            }
        }

        private async Task ShowRefreshTimedOut()
        {
            await UpdateUI(() =>
            {
                try
                {
                    refreshText.Text = Strings.RefreshTimedOut;
                    UpdateRefreshButtonTextAndIcon(false);
                    openEventLogButton.Visibility = Visibility.Visible;
                    progressBar.Visibility = Visibility.Hidden;

                    // isCountdownStarted is set after StartCountdownTimer, because that method
                    // does nothing once the flag is true. Later results therefore cannot start a
                    // second timer.
                    if (!isCountdownStarted)
                    {
                        StartCountdownTimer();
                        isCountdownStarted = true;
                    }
                }
                catch
                {
                }
            });
        }

        private async Task ReadRefreshProgress()
        {
            bool isRefreshDone = false;
            try
            {
                using (var reader = new StreamReader(pipeClient, Encoding.UTF8))
                {
                    string line;
                    while (!cancellationTokenSource.Token.IsCancellationRequested && (line = await reader.ReadLineAsync()) != null)
                    {
                        // Any line containing this phrase marks the whole run as finished with
                        // warnings. The flag is never reset, so one match turns the final status
                        // into the warning text and the exclamation icon.
                        if (line.Contains("preparing choquer resources"))
                        {
                            hasRefreshWarnings = true;
                        }

                        // Every line is buffered before the done marker is checked, so the
                        // "#RefreshDone#" line itself also reaches the progress box.
                        // ApplyRefreshResultToUi flushes the buffer first, so that line shows up
                        // at once and does not wait for the delayed flush.
                        AppendProgressLine(line);

                        if (line.Contains("#RefreshDone#"))
                        {
                            // The flag is copied into a local before the dispatcher lambda
                            // captures it, so the UI gets the value as it stood when the done
                            // marker was read.
                            bool finishedWithWarnings = hasRefreshWarnings;
                            await UpdateUI(() => { ApplyRefreshResultToUi(finishedWithWarnings); });
                            isRefreshDone = true;
                            break;
                        }
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (System.IO.IOException) { }
            catch { }

            // The stream can end without the done marker when the service closes the pipe or the
            // read fails. The window then still counts down and closes. When closing the window
            // triggered the cancellation, no countdown is started.
            if (!isRefreshDone && !cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Start the countdown only if the Token is not cancelled
                await UpdateUI(() =>
                {
                    try
                    {
                        if (!isCountdownStarted)
                        {
                            StartCountdownTimer();
                            isCountdownStarted = true;
                        }
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// Apply the result of the refresh process to the UI
        /// </summary>
        private void ApplyRefreshResultToUi(bool finishedWithWarnings)
        {
            try
            {
                FlushProgressBuffer();
                isRefreshFinished = true;
                progressBar.IsIndeterminate = false;
                progressBar.Value = 100;

                if (!finishedWithWarnings)
                {
                    refreshText.Text = Strings.RefreshFinishedSuccessfully;
                    UpdateRefreshButtonTextAndIcon(true);
                }
                else
                {
                    refreshText.Text = Strings.RefreshFinishedWithWarnings;
                    UpdateRefreshButtonTextAndIcon(false);
                }

                if (!isCountdownStarted)
                {
                    StartCountdownTimer();
                    isCountdownStarted = true;
                }
            }
            catch
            {
            }
        }

        private void AppendProgressLine(string line)
        {
            try
            {
                lock (_progressBuffer)
                {
                    _progressBuffer.Add(line);
                }

                // Only the first line after a flush schedules a new flush. Later lines that arrive
                // within the 150 ms window just join the buffer, so a burst of pipe output becomes
                // one dispatcher call and one AppendText instead of one call per line.
                if (Interlocked.Exchange(ref _flushScheduled, 1) == 0)
                {
                    Task.Delay(ProgressFlushDelayMilliseconds).ContinueWith(_ =>
                    {
                        try
                        {
                            // The flush runs on the UI thread because it touches progressTextbox.
                            // The delay continuation runs on a pool thread.
                            Dispatcher.BeginInvoke(new Action(FlushProgressBuffer));
                        }
                        catch
                        {
                        }
                    });
                }
            }
            catch
            {
                // Suppress exceptions, as updating the UI is not critical
            }
        }

        private void FlushProgressBuffer()
        {
            try
            {
                // The flag is cleared before the buffer is drained. A line added while this flush
                // runs then schedules its own flush, so it cannot be left in the buffer with
                // nothing pending to show it.
                Interlocked.Exchange(ref _flushScheduled, 0);

                string consoleLogLines;
                lock (_progressBuffer)
                {
                    // An empty buffer returns without touching the textbox. This happens when
                    // ApplyRefreshResultToUi has already drained the buffer before the scheduled
                    // flush runs.
                    if (_progressBuffer.Count == 0)
                        return;

                    consoleLogLines = string.Join(Environment.NewLine, _progressBuffer);
                    _progressBuffer.Clear();
                }

                // The newline goes between batches and never at the start, so the box never begins
                // with a blank line.
                if (progressTextbox.Text.Length > 0)
                    progressTextbox.AppendText(Environment.NewLine + consoleLogLines);
                else
                    progressTextbox.AppendText(consoleLogLines);

                progressTextbox.ScrollToEnd();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Update the UI from the main thread
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        private async Task UpdateUI(Action action)
        {
            try
            {
                await Dispatcher.InvokeAsync(action);
            }
            catch
            {
            }
        }

        #endregion

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            try
            {
                // Cancellation alone does not interrupt a pending ReadLineAsync. Disposing the
                // pipe is what ends the read, and the listener then gets at most 2 seconds to
                // finish before close goes on.
                cancellationTokenSource?.Cancel();
            }
            catch
            {
            }

            try
            {
                pipeClient?.Dispose();
            }
            catch
            {
            }

            try
            {
                pipeListenerTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }

            try
            {
                cancellationTokenSource?.Dispose();
            }
            catch
            {
            }
        }
    }
}
