using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EvdeZa.Resources.Languages;
using ValnoTix.Storage.Branding;

namespace EvdeZa
{
    /// <summary>
    /// The compact refresh window. It shows itself, asks the agent for a workspace refresh the way
    /// MainWindow does (marker file, custom command 128, progress pipe), reports the result and
    /// closes; for a launcher request it refreshes around the start of the application.
    /// </summary>
    public partial class RefreshWindowSmall : System.Windows.Window
    {
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly PrelaunchRequest request;

        /// <summary>
        /// brandingRead is true when App has already passed the branding pipe's reply to
        /// WindowBranding.ReadBrandingFromReply (a start without arguments); "-small" has not, so
        /// the window reads that pipe itself.
        /// </summary>
        public RefreshWindowSmall(bool brandingRead)
        {
            InitializeComponent();
            if (!brandingRead)
                WindowBranding.ReadBrandingFromReply(App.ReadPipeResponse("branddatescr", 100));
            WindowBranding.ApplyWhenFound(this, new Action<BrandingSettings>(ApplySkin), 2000);
            Show();
            RefreshAndClose();
        }

        public RefreshWindowSmall(PrelaunchRequest request)
        {
            this.request = request;
            InitializeComponent();
            WindowBranding.ReadBrandingFromReply(App.ReadPipeResponse("branddatescr", 100));
            WindowBranding.ApplyWhenFound(this, new Action<BrandingSettings>(ApplySkin), 2000);
            Show();
            // Runs after App has taken the window as its MainWindow, since the launch may close it
            // at once.
            Dispatcher.BeginInvoke(new Action(Launch));
        }

        private async void RefreshAndClose()
        {
            await RefreshAsync();
            StartCloseTimer();
        }

        /// <summary>
        /// Runs the pre-launch refresh if asked, starts the target, and for a post-launch refresh
        /// hides the window until the application and everything it started have ended.
        /// </summary>
        private async void Launch()
        {
            try
            {
                if (request.HasPrelaunch)
                    await RefreshAsync();

                refreshText.Text = request.DisplayName;
                Process process = Process.Start(new ProcessStartInfo(request.TargetPath, request.EffectiveArguments)
                {
                    WorkingDirectory = request.WorkingDirectory ?? "",
                    UseShellExecute = true
                });

                if (request.HasPostlaunch && process != null)
                {
                    Hide();
                    await ProcessJob.MonitorProcessExitAsync(process, request.TargetPath, request.DisplayName, cancellationTokenSource.Token);
                    Show();
                    await RefreshAsync();
                    StartCloseTimer();
                    return;
                }

                Close();
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog("Refreshsmall: Failed to launch " + request.DisplayName + ": " + ex.Message, EventLogEntryType.Error);
                refreshText.Text = ResourceStringTable.LookupString(184) + ex.Message;
                ShowStatus(false);
                StartCloseTimer();
            }
        }

        /// <summary>
        /// Returns true when the agent reported the refresh done without warnings.
        /// </summary>
        private async Task<bool> RefreshAsync()
        {
            refreshText.Text = Strings.RefreshingText;
            statusIcon.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Visible;

            string cancelReason = await Task.Run(() => MainWindow.RequestRefresh());
            if (cancelReason != null)
            {
                refreshText.Text = ResourceStringTable.LookupString(184) + cancelReason;
                return ShowStatus(false);
            }

            bool? finishedWithWarnings = await Task.Run(() => ReadRefreshDone());
            if (finishedWithWarnings == null)
            {
                refreshText.Text = Strings.RefreshTimedOut;
                return ShowStatus(false);
            }

            refreshText.Text = finishedWithWarnings.Value ? Strings.RefreshFinishedWithWarnings : Strings.RefreshFinishedSuccessfully;
            return ShowStatus(!finishedWithWarnings.Value);
        }

        /// <summary>
        /// Null when the progress pipe does not open within 30 s or ends before "#RefreshDone#";
        /// otherwise whether a line warned.
        /// </summary>
        private bool? ReadRefreshDone()
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", "ValnoTix-RefreshDone-" + Environment.UserName.ToLower(), PipeDirection.In))
                {
                    pipeClient.Connect(30000);
                    using (var reader = new StreamReader(pipeClient, Encoding.UTF8))
                    {
                        bool hasRefreshWarnings = false;
                        string line;
                        while (!cancellationTokenSource.IsCancellationRequested && (line = reader.ReadLine()) != null)
                        {
                            if (line.Contains("preparing choquer resources"))
                                hasRefreshWarnings = true;
                            if (line.Contains("#RefreshDone#"))
                                return hasRefreshWarnings;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private bool ShowStatus(bool wasSuccessful)
        {
            progressBar.Visibility = Visibility.Hidden;
            statusIconCircle.Fill = WindowBranding.GetStatusBrush(wasSuccessful);
            statusIconCheck.Visibility = wasSuccessful ? Visibility.Visible : Visibility.Collapsed;
            statusIconExclamation.Visibility = wasSuccessful ? Visibility.Collapsed : Visibility.Visible;
            statusIcon.Visibility = Visibility.Visible;
            return wasSuccessful;
        }

        private void StartCloseTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                Close();
            };
            timer.Start();
        }

        private void ApplySkin(BrandingSettings settings)
        {
            LinearGradientBrush background = WindowBranding.CreateBackgroundBrush(settings);
            SolidColorBrush text = WindowBranding.CreateBrush(settings.TextColor);
            SolidColorBrush accent = WindowBranding.CreateBrush(settings.AccentColor);
            SolidColorBrush end = WindowBranding.CreateBrush(settings.GetBackgroundGradient()[3]);

            // As in MainWindow, nothing changes unless every brush could be built.
            if (background == null || text == null || accent == null || end == null)
                return;

            backgroundBorder.Background = background;
            refreshText.Foreground = text;
            progressBar.Foreground = accent;
            progressBar.Background = end;
            logoDropShadow.Color = accent.Color;

            BitmapImage image = WindowBranding.LoadLogoImage(settings);
            if (image != null)
                refreshImage.Source = image;

            if (!settings.ShowLogoCircle)
            {
                logoCircle.Background = Brushes.Transparent;
                refreshImage.Width = logoCircle.Width;
                refreshImage.Height = logoCircle.Height;
                logoDropShadow.Opacity = 0;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            cancellationTokenSource.Cancel();
        }
    }
}
