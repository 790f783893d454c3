/*
 * Drives a status window that shows a starting or waiting message for an application, reads its
 * state from a shared WindowHost and reports back through that host. The constructor applies the
 * host state once through ApplyStatus and starts a five-minute lifetime timer. Later ApplyStatus
 * calls refresh the text, and a pending command switches the window into a message mode that
 * closes it two seconds later. Closing the window clears isAcknowledged and sets completedEvent,
 * so a waiting caller is released. ApplyBranding recolours the window, and ShutdownAll stops both
 * timers, hides the window and shuts down the WPF application.
 */
using System;
using System.Windows;
using ValnoTix.Branding;
using ValnoTix.Storage.Branding;
using SWM = System.Windows.Media;

namespace DorriTra
{
    public partial class WrapperWindow : System.Windows.Window
    {
        /// <summary>
        /// Shared with the caller: isStopRequested, isAcknowledged and completedEvent on this object
        /// carry the window's state back to the code that waits on it.
        /// </summary>
        private readonly WindowHost windowHost;
        /// <summary>
        /// Set once in the constructor. When true, the window is drawn without transparency, and
        /// ApplyBranding also paints the window's own Background.
        /// </summary>
        private readonly bool isTransparencyDisabled;
        /// <summary>
        /// Started by the constructor. Its tick fades in the close button, and ShowMessage and
        /// ShutdownAll stop it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer lifetimeTimer;
        /// <summary>
        /// Created only when message mode begins. Its tick closes the window.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer messageCloseTimer;
        private static readonly TimeSpan lifetimeTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan closeDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Subtracted from Width and Height when transparency is off, at the same time as the
        /// shadow host is collapsed.
        /// </summary>
        private static readonly double ShadowPadding = IntegerLookup.jx(5);
        private static readonly double MessageFontSize = IntegerLookup.jx(6);
        private static readonly double MessageMaxHeight = IntegerLookup.jx(7);
        /// <summary>
        /// Set when ApplyStatus receives an icon. It keeps ApplyBranding from replacing that icon
        /// with the branding logo.
        /// </summary>
        private bool hasApplicationIcon;
        /// <summary>
        /// Once set, it is never cleared. ApplyStatus then leaves the message on screen, and the
        /// close button closes the window instead of hiding it.
        /// </summary>
        private bool isMessageShown;

        internal WrapperWindow(WindowHost windowHost, bool disableTransparency)
        {
            this.windowHost = windowHost;
            // Must run first, so the named elements exist before SetupInitialValues and
            // ApplyStatus touch them.
            InitializeComponent();
            isTransparencyDisabled = disableTransparency;

            // Transparency is changed here, before the window is shown, because WPF does not allow
            // changing AllowsTransparency after the window has been shown.
            if ((isTransparencyDisabled))
            {
                SetupInitialValues();
            }

            // Hooked before anything can close the window, so every close signals the host.
            Closed += OnWindowClosed;

            StartLifetimeTimer();

            ApplyStatus();
        }

        /// <summary>
        /// Returns false without showing anything once the host has been asked to stop. Otherwise
        /// it shows and activates the window and marks it acknowledged.
        /// </summary>
        internal bool TryShow()
        {
            if ((windowHost.isStopRequested))
            {
                return false;
            }

            Show();
            Activate();
            windowHost.isAcknowledged = true;
            return true;
        }

        private void SetupInitialValues()
        {
            AllowsTransparency = false;

            // Any failure here is swallowed. The window keeps whatever layout changes were applied
            // before the failure.
            try
            {
                shadowHost.Visibility = Visibility.Collapsed;
                backgroundBorder.CornerRadius = new CornerRadius(0);
                backgroundBorder.Margin = new Thickness(0);
                // The window takes the border's background, because the rounded, margined border
                // no longer frames it.
                this.Background = backgroundBorder.Background;
                Width -= ShadowPadding;
                Height -= ShadowPadding;
            }
            catch { }
        }

        internal void ApplyStatus()
        {
            // Every decision below is made from this one snapshot.
            WindowHost.WindowState state = windowHost.Snapshot();

            // A non-null icon goes to both the logo image and the window Icon. A failure while
            // setting Icon is ignored and does not stop the title and text updates.
            if (((state.Icon == null) == false))
            {
                logoImage.Source = state.Icon;

                hasApplicationIcon = true;

                try
                {
                    Icon = state.Icon;
                }
                catch { }
            }

            // A blank title leaves the current Title unchanged.
            if ((String.IsNullOrWhiteSpace(state.Title) == false))
            {
                Title = state.Title;
            }

            // A pending command takes priority. The text becomes the command string, and the
            // loading text and caption are not updated.
            if (((state.PendingCommand == null) == false))
            {
                ShowMessage(state.PendingCommand);
                return;
            }

            // After message mode has begun, refreshes that carry no pending command leave the
            // message on screen.
            if ((isMessageShown))
            {
                return;
            }

            // IsLoading picks the starting text over the waiting text. Both fall back to generic
            // wording for a blank title.
            mainText.Text = (state.IsLoading ? StartingApplicationText(state.Title) : WaitingForApplicationText(state.Title));
            // A blank caption falls back to the localized preparing text. IsHidden collapses only
            // the caption and leaves the progress bar alone.
            progressText.Text = (String.IsNullOrWhiteSpace(state.Caption) ? DorriTra.Resources.Languages.Strings.PreparingWorkspace : state.Caption);
            progressText.Visibility = (state.IsHidden ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible);
        }

        /// <summary>
        /// Formats the name into the localized template. If String.Format throws (for example,
        /// FormatException for a malformed placeholder), the generic text is returned, as it is for
        /// a blank name.
        /// </summary>
        private static string StartingApplicationText(string applicationName)
        {
            if (!(String.IsNullOrWhiteSpace(applicationName)))
            {
                try { return String.Format(DorriTra.Resources.Languages.Strings.StartingApplication, applicationName); }
                catch { return DorriTra.Resources.Languages.Strings.StartingApplicationGeneric; }
            }
            return DorriTra.Resources.Languages.Strings.StartingApplicationGeneric;
        }

        /// <summary>
        /// Same shape as StartingApplicationText, but it uses the waiting strings.
        /// </summary>
        private static string WaitingForApplicationText(string applicationName)
        {
            if ((String.IsNullOrWhiteSpace(applicationName) == false))
            {
                try
                {
                    return String.Format(DorriTra.Resources.Languages.Strings.WaitingForApplication, applicationName);
                }
                catch
                {
                    return DorriTra.Resources.Languages.Strings.WaitingForApplicationGeneric;
                }
            }

            return DorriTra.Resources.Languages.Strings.WaitingForApplicationGeneric;
        }

        /// <summary>
        /// The text is replaced on every call, but the switch to message mode below runs only on
        /// the first call. Repeated commands therefore update the message without starting another
        /// close timer.
        /// </summary>
        private void ShowMessage(string message)
        {
            mainText.Text = message;
            if ((isMessageShown))
            {
                return;
            }

            isMessageShown = true;

            progressText.Visibility = System.Windows.Visibility.Collapsed;
            progressBar.Visibility = System.Windows.Visibility.Collapsed;
            mainText.MaxHeight = MessageMaxHeight;

            statusIconCircle.Fill = BrandingHelpers.GetStatusBrush(false);

            mainText.FontSize = MessageFontSize;

            statusIcon.Visibility = System.Windows.Visibility.Visible;

            // Stopping the lifetime timer keeps it from later re-running the fade-in on a close
            // button that is already shown.
            try
            {
                System.Windows.Threading.DispatcherTimer localTimer = this.lifetimeTimer;
                if ((((localTimer == null) == false)))
                {
                    localTimer.Stop();
                }
            }
            catch { }

            // Shows the close button at once at 0.8 opacity, without the fade.
            ShowCloseButton(false);

            // After closeDelay (two seconds), OnMessageCloseTimerTick closes the window.
            messageCloseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = closeDelay
            };

            messageCloseTimer.Tick += OnMessageCloseTimerTick;

            messageCloseTimer.Start();

            try
            {
                // Brings an already visible window to the front so the message is noticed.
                if ((this.IsVisible))
                {
                    Activate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on every close, including those from the message timer and the close button.
        /// isAcknowledged is cleared before Set, so the waiter sees the final state when it wakes.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            windowHost.isAcknowledged = false;
            windowHost.completedEvent.Set();
        }

        internal void ApplyBranding(BrandingSettings settings)
        {
            // A null settings object changes nothing.
            if (((settings == null) == false))
            {
                SWM.LinearGradientBrush background = BrandingHelpers.CreateBackgroundBrush(settings);

                SWM.SolidColorBrush textForeground = BrandingHelpers.ToSolidBrush(settings.TextColor);
                SWM.SolidColorBrush secondaryTextForeground = BrandingHelpers.ToSolidBrush(settings.GetSecondaryTextColor());
                SWM.SolidColorBrush accentForeground = BrandingHelpers.ToSolidBrush(settings.AccentColor);
                SWM.SolidColorBrush accentHoverForeground = BrandingHelpers.ToSolidBrush(settings.GetAccentHoverColor());
                SWM.SolidColorBrush accentDownForeground = BrandingHelpers.ToSolidBrush(settings.GetAccentPressedColor());

                // All six brushes must parse, and ToSolidBrush returns null for an invalid colour
                // string. One bad colour skips the whole branding set, so this method never
                // applies a mix of old and new colours.
                if ((((((((background == null) == false) && ((textForeground == null) == false)) && ((secondaryTextForeground == null) == false)) && ((accentForeground == null) == false)) && ((accentHoverForeground == null) == false)) && ((accentDownForeground == null) == false)))
                {
                    System.Windows.Media.Imaging.BitmapImage logo = BrandingHelpers.LoadLogoImage(settings);

                    backgroundBorder.Background = background;

                    shadowBorder.Background = background;

                    // With transparency off, SetupInitialValues copied the border background onto
                    // the window, so the window gets the new brush as well.
                    if ((isTransparencyDisabled))
                    {
                        this.Background = background;
                    }

                    mainText.Foreground = textForeground;
                    copyrightText.Foreground = secondaryTextForeground;
                    progressText.Foreground = secondaryTextForeground;

                    // The accent brushes are stored as window resources, so elements that look up
                    // these keys pick up the branded colours.
                    Resources["Forground_Accent"] = accentForeground;

                    Resources["Forground_6FC3DF_AccentHover"] = accentHoverForeground;

                    Resources["Forground_429CD4_AccentDown"] = accentDownForeground;

                    logoShadow.Color = accentForeground.Color;

                    // The branding logo is used only when no application icon has been applied. An
                    // icon arriving later in ApplyStatus still replaces the logo.
                    if (((logo == null) == false) && (hasApplicationIcon == false))
                    {
                        logoImage.Source = logo;
                    }

                    // ShowLogoCircle shows a white circle with the glow at 0.8 opacity. Otherwise
                    // both become invisible.
                    if ((settings.ShowLogoCircle))
                    {
                        logoCircle.Background = SWM.Brushes.White;
                        logoShadow.Opacity = 0.8;
                    }
                    else
                    {
                        logoCircle.Background = SWM.Brushes.Transparent;
                        logoShadow.Opacity = 0;
                    }
                }
            }
        }

        private void StartLifetimeTimer()
        {
            lifetimeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = lifetimeTimeout
            };

            lifetimeTimer.Tick += OnLifetimeTimerTick;

            lifetimeTimer.Start();
        }

        /// <summary>
        /// Fires only once, because the timer is stopped first. The close button then fades in
        /// after five minutes without a message.
        /// </summary>
        private void OnLifetimeTimerTick(object sender, EventArgs e)
        {
            lifetimeTimer.Stop();
            ShowCloseButton(true);
        }

        private void OnMessageCloseTimerTick(object sender, EventArgs e)
        {
            // Stopped before closing, so a second tick cannot call Close again and set
            // completedEvent a second time.
            messageCloseTimer.Stop();
            CloseWrapperWindow();
        }

        private void ShowCloseButton(bool animated)
        {
            closeButton.Visibility = Visibility.Visible;

            closeButton.ToolTip = DorriTra.Resources.Languages.Strings.CloseWindow;

            // Passing null to BeginAnimation removes any running fade, so the plain 0.8 value
            // takes effect.
            if ((animated == false))
            {
                closeButton.BeginAnimation(UIElement.OpacityProperty, null);

                closeButton.Opacity = 0.8;

                return;
            }

            // Fades the button from fully transparent to 0.8 over 150 ms.
            System.Windows.Media.Animation.DoubleAnimation animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 0.8,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };

            closeButton.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// In message mode the button closes the window and releases the waiter. Otherwise it only
        /// hides the window and clears isAcknowledged, leaving completedEvent unset.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            if ((isMessageShown))
            {
                CloseWrapperWindow();
                return;
            }

            try
            {
                windowHost.isAcknowledged = false;
                Hide();
            }
            catch { }
        }

        private void CloseWrapperWindow()
        {
            try
            {
                Close();
            }
            catch
            {
                windowHost.isAcknowledged = false;
                windowHost.completedEvent.Set();
            }
        }

        /// <summary>
        /// Each step has its own try, so a failure does not skip the later steps. The application
        /// shutdown runs last, after the timers are stopped and the window is hidden.
        /// </summary>
        internal void ShutdownAll()
        {
            try
            {
                System.Windows.Threading.DispatcherTimer localTimer = this.lifetimeTimer;
                if ((((localTimer == null) == false)))
                {
                    localTimer.Stop();
                }
            }
            catch { }

            try
            {
                System.Windows.Threading.DispatcherTimer localTimer = this.messageCloseTimer;
                if ((((localTimer == null) == false)))
                {
                    localTimer.Stop();
                }
            }
            catch { }

            try
            {
                Hide();
            }
            catch { }

            try
            {
                System.Windows.Application localApp = System.Windows.Application.Current;
                if ((((localApp == null) == false)))
                {
                    localApp.Shutdown();
                }
            }
            catch { }
        }
    }
}
