/*
 * Reads wrapper settings from XML and holds the state shared between worker threads and a WPF
 * window. WrapperConfig starts from defaults and overwrites each value only when its node is
 * present and parses. The XML is either passed in or fetched through a host agent query.
 * WrapperOptions is a plain bag of per-package launch and display values. WindowHost stores
 * display state under one lock, then queues a refresh onto the attached window's dispatcher, and
 * the window reads the state back through Snapshot. Until Attach supplies a window and dispatcher,
 * updates are stored but not dispatched.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using ValnoTix.Storage.Branding;

namespace DorriTra
{
    /// <summary>
    /// Its setters are private, so after construction only FromXml changes an instance; callers get
    /// a fixed snapshot of the settings.
    /// </summary>
    internal sealed class WrapperConfig
    {
        internal const int ShortIntervalSeconds = 300;
        internal const int MinIntervalSeconds = 30;
        internal const int LongIntervalSeconds = 1800;
        private int _refreshInterval;
        private bool _isEnabled;
        private BrandingSettings _branding;

        public WrapperConfig()
        {
            // The default interval comes from the lookup table, not from the constants above.
            // FromXml replaces it only when an interval node parses as an integer.
            _refreshInterval = IntegerLookup.ju(42);
            _isEnabled = true;
        }

        internal int RefreshInterval
        {
            get { return _refreshInterval; }
            private set { _refreshInterval = value; }
        }

        internal bool IsEnabled
        {
            get { return _isEnabled; }
            private set { _isEnabled = value; }
        }

        internal BrandingSettings Branding
        {
            get { return _branding; }
            private set { _branding = value; }
        }

        /// <summary>
        /// Builds a new instance on each call, so no caller shares a common default object.
        /// </summary>
        internal static WrapperConfig Default
        {
            get { return new WrapperConfig(); }
        }

        /// <summary>
        /// The agent's reply goes straight to FromXml, so a null or empty reply yields defaults. An
        /// exception thrown by the query itself is not caught here, because FromXml's try covers
        /// only parsing.
        /// </summary>
        internal static WrapperConfig FromAgent(int timeout)
        {
            return FromXml(HostServices.QueryAgent(StringLookup.ju(21516), timeout));
        }

        /// <summary>
        /// Any exception inside the try keeps whatever was already assigned. For example, a fault
        /// after branding was read returns that branding with the default interval and enabled
        /// flag.
        /// </summary>
        internal static WrapperConfig FromXml(string xml)
        {
            WrapperConfig config = new WrapperConfig();
            if (String.IsNullOrEmpty(xml))
                return config;

            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                // FromBrandingNode contains its own parse errors and gives null, so the settings
                // below are still read.
                config.Branding = BrandingSettings.FromBrandingNode(doc.SelectSingleNode("//" + BrandingSettings.NodeName));

                // If no machine is chosen, or the chosen one has no settings child, the config
                // keeps only its branding.
                XmlNode machine = SelectMachineNode(doc.SelectSingleNode(StringLookup.ju(21524)));
                XmlNode settings = machine != null ? machine.SelectSingleNode(StringLookup.ju(21628)) : null;
                if (settings == null)
                    return config;

                XmlNode interval = settings.SelectSingleNode(StringLookup.ju(21651));
                int parsedInterval;
                // The parsed value is first raised to the lower bound and then lowered to the
                // upper bound, so anything outside that range lands on the nearer bound.
                // Surrounding whitespace is trimmed before parsing.
                if ((interval != null) && int.TryParse(interval.InnerText.Trim(), out parsedInterval))
                    config.RefreshInterval = Math.Min(IntegerLookup.ju(41), Math.Max(IntegerLookup.ju(19), parsedInterval));

                XmlNode enabled = settings.SelectSingleNode(StringLookup.ju(21709));
                bool parsedEnabled;
                // bool.TryParse accepts only true or false, in any letter case. A value such as 1
                // or yes fails and leaves IsEnabled at its default of true.
                if ((enabled != null) && bool.TryParse(enabled.InnerText.Trim(), out parsedEnabled))
                    config.IsEnabled = parsedEnabled;
            }
            catch
            {
            }

            return config;
        }

        /// <summary>
        /// Picks the machine whose name matches the selected name. Otherwise it falls back to a
        /// machine with a settings child. A name match wins even when that machine lacks settings,
        /// and then FromXml returns defaults without trying the fallback. Returns null for null
        /// groups or no machines.
        /// </summary>
        private static XmlNode SelectMachineNode(XmlNode groups)
        {
            XmlNodeList machines = groups != null
                ? groups.SelectNodes(StringLookup.ju(21291))
                : null;
            if ((machines == null) || (machines.Count == 0))
                return null;

            XmlNode selected = groups.SelectSingleNode(StringLookup.ju(21310));
            if (selected != null && !String.IsNullOrWhiteSpace(selected.InnerText))
            {
                String selectedName = selected.InnerText.Trim();
                foreach (XmlNode machine in machines)
                {
                    XmlNode name = machine.SelectSingleNode(StringLookup.ju(21277));
                    if (name != null && String.Equals(name.InnerText.Trim(), selectedName, (StringComparison)IntegerLookup.ju(3)))
                        return machine;
                }
            }

            XmlNode withSettings = null;
            // The loop never breaks, so the last matching machine wins. If the first and third of
            // three machines qualify, the third is returned.
            foreach (XmlNode machine in machines)
            {
                if (machine.SelectSingleNode(StringLookup.ju(21323)) != null)
                    withSettings = machine;
            }

            return withSettings;
        }
    }

    /// <summary>
    /// Mutable with public setters and no validation; consumers must handle null strings.
    /// </summary>
    internal class WrapperOptions
    {
        private string _processName;
        private string _kind;
        private string _appvPackageId;
        private string _appvVersionId;
        private string _backgroundPath;
        private string _windowTitle;
        private string _packageName;
        private string _packageVersion;
        private string _packageFullName;
        private bool _isEnabled;
        private string _commandPrefix;
        private string _command;
        private string _arguments;
        private bool _addPackageArguments;
        private string _displayName;
        private string _packageTitle;
        private string _commandPath;

        /// <summary>
        /// Only AddPackageArguments defaults to true; every string starts null and IsEnabled starts
        /// false.
        /// </summary>
        public WrapperOptions()
        {
            _addPackageArguments = true;
        }

        public string ProcessName
        {
            get { return _processName; }
            set { _processName = value; }
        }

        public string Kind
        {
            get { return _kind; }
            set { _kind = value; }
        }

        public string AppvPackageId
        {
            get { return _appvPackageId; }
            set { _appvPackageId = value; }
        }

        public string AppvVersionId
        {
            get { return _appvVersionId; }
            set { _appvVersionId = value; }
        }

        public string BackgroundPath
        {
            get { return _backgroundPath; }
            set { _backgroundPath = value; }
        }

        public string WindowTitle
        {
            get { return _windowTitle; }
            set { _windowTitle = value; }
        }

        public string PackageName
        {
            get { return _packageName; }
            set { _packageName = value; }
        }

        public string PackageVersion
        {
            get { return _packageVersion; }
            set { _packageVersion = value; }
        }

        public string PackageFullName
        {
            get { return _packageFullName; }
            set { _packageFullName = value; }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public string CommandPrefix
        {
            get { return _commandPrefix; }
            set { _commandPrefix = value; }
        }

        public string Command
        {
            get { return _command; }
            set { _command = value; }
        }

        public string Arguments
        {
            get { return _arguments; }
            set { _arguments = value; }
        }

        public bool AddPackageArguments
        {
            get { return _addPackageArguments; }
            set { _addPackageArguments = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public string PackageTitle
        {
            get { return _packageTitle; }
            set { _packageTitle = value; }
        }

        public string CommandPath
        {
            get { return _commandPath; }
            set { _commandPath = value; }
        }
    }

    /// <summary>
    /// Every field behind _syncRoot is read and written only inside the lock. Window work is always
    /// queued outside the lock through TryDispatch. The window itself is expected to pull the
    /// values through Snapshot.
    /// </summary>
    internal sealed class WindowHost
    {
        private readonly object _syncRoot;
        private WrapperWindow _window;
        private Dispatcher _dispatcher;
        private string _title;
        private string _caption;
        private BitmapSource _icon;
        private bool _isLoading;
        private bool _isHidden;
        private string _pendingCommand;
        private BrandingSettings _branding;
        /// <summary>
        /// These are manual-reset events, so once set they stay set, and nothing in this class
        /// resets them. A later RequestCommand therefore returns from its wait at once if
        /// responseEvent is already set.
        /// </summary>
        internal readonly ManualResetEventSlim initializedEvent;
        internal readonly ManualResetEventSlim responseEvent;
        internal readonly ManualResetEventSlim completedEvent;
        internal readonly ManualResetEventSlim stoppedEvent;
        /// <summary>
        /// Volatile, so a flag written on one thread is seen by another without taking _syncRoot.
        /// </summary>
        internal volatile bool isAcknowledged;
        internal volatile bool isStopRequested;
        /// <summary>
        /// Starts at Low, the enum default. Because SetTitle needs a strictly higher priority, a
        /// Low title is never accepted and nothing replaces a Critical one. For example, Normal is
        /// accepted, another Normal is ignored, and then High is accepted.
        /// </summary>
        private Priority _titlePriority;
        private const int DelayMilliseconds = 150;
        /// <summary>
        /// Holds 0 or 1 through Interlocked; 1 means a caption delay is already running.
        /// </summary>
        private int _captionPending;

        public WindowHost()
        {
            _syncRoot = new object();
            initializedEvent = new ManualResetEventSlim(false);
            responseEvent = new ManualResetEventSlim(false);
            completedEvent = new ManualResetEventSlim(false);
            stoppedEvent = new ManualResetEventSlim(false);
        }

        internal BrandingSettings Branding
        {
            get
            {
                lock (_syncRoot)
                {
                    return _branding;
                }
            }
        }

        /// <summary>
        /// Copies all display fields under a single lock, so the window never sees a title from one
        /// update paired with a caption from another. The icon is the same object reference, and
        /// Branding is not included.
        /// </summary>
        internal WindowState Snapshot()
        {
            lock (_syncRoot)
            {
                WindowState state = new WindowState();
                state.Title = _title;
                state.Caption = _caption;
                state.Icon = _icon;
                state.IsLoading = _isLoading;
                state.IsHidden = _isHidden;
                state.PendingCommand = _pendingCommand;
                return state;
            }
        }

        internal void SetHidden(bool hidden)
        {
            lock (_syncRoot)
            {
                _isHidden = hidden;
            }
            // The field is updated before the refresh is queued, so the queued refresh sees the
            // new value.
            TryDispatch(window => window.ApplyStatus());
        }

        internal void Attach(WrapperWindow window, Dispatcher dispatcher)
        {
            lock (_syncRoot)
            {
                _window = window;
                _dispatcher = dispatcher;
            }
        }

        /// <summary>
        /// Stores the value even when it is null, and always sets initializedEvent, so waiters are
        /// released without branding. Only non-null branding is pushed to the window.
        /// </summary>
        internal void ApplyBranding(BrandingSettings branding)
        {
            lock (_syncRoot)
            {
                _branding = branding;
            }
            initializedEvent.Set();
            if (branding != null)
                TryDispatch(window => window.ApplyBranding(branding));
        }

        internal void SetTitle(string title, Priority priority)
        {
            if (String.IsNullOrWhiteSpace(title))
                return;

            lock (_syncRoot)
            {
                if (priority <= _titlePriority)
                    return;
                _title = title.Trim();
                _titlePriority = priority;
            }
            TryDispatch(window => window.ApplyStatus());
        }

        internal void SetIcon(BitmapSource icon)
        {
            if (icon == null)
                return;

            lock (_syncRoot)
            {
                _icon = icon;
            }
            TryDispatch(window => window.ApplyStatus());
        }

        /// <summary>
        /// Coalesces rapid updates. Each call stores the caption, but only the call that flips
        /// _captionPending from 0 starts a timer. For example, three calls inside one delay produce
        /// a single refresh showing the third caption.
        /// </summary>
        internal void ScheduleCaption(string caption)
        {
            if (String.IsNullOrWhiteSpace(caption))
                return;

            lock (_syncRoot)
            {
                _caption = caption;
            }

            if (Interlocked.Exchange(ref _captionPending, 1) == 0)
            {
                try
                {
                    // ContinueWith runs the handler once the delay finishes. If scheduling throws,
                    // the catch clears the flag and refreshes at once, so later captions are not
                    // blocked.
                    Task.Delay(IntegerLookup.ju(43)).ContinueWith(OnCaptionDelayElapsed);
                }
                catch
                {
                    Interlocked.Exchange(ref _captionPending, 0);
                    TryDispatch(window => window.ApplyStatus());
                }
            }
        }

        internal void MarkStarting()
        {
            lock (_syncRoot)
            {
                _isLoading = true;
            }
            TryDispatch(window => window.ApplyStatus());
        }

        /// <summary>
        /// Returns true only when the request was acknowledged and a refresh was queued, which does
        /// not mean the command has run. On either failure, completedEvent is set, and the pending
        /// command stays stored.
        /// </summary>
        internal bool RequestCommand(string command)
        {
            lock (_syncRoot)
            {
                _pendingCommand = command;
            }

            try
            {
                // The wait's result is ignored, so a timeout, a signal or a swallowed exception
                // all fall through to the isAcknowledged check.
                responseEvent.Wait(IntegerLookup.ju(44));
            }
            catch
            {
            }

            if (!isAcknowledged)
            {
                completedEvent.Set();
                return false;
            }

            if (!TryDispatch(window => window.ApplyStatus()))
            {
                completedEvent.Set();
                return false;
            }

            return true;
        }

        internal void RequestStop()
        {
            // The flag is set before dispatching, so it stays visible even when no window is
            // attached and the dispatch returns false.
            isStopRequested = true;
            TryDispatch(window => window.ShutdownAll());
        }

        /// <summary>
        /// Copies the window and dispatcher under the lock and checks them outside it. Returns
        /// false when either is missing or the dispatcher is shutting down. True means only that
        /// the action was queued; exceptions thrown by the action on the UI thread are swallowed.
        /// </summary>
        private bool TryDispatch(Action<WrapperWindow> action)
        {
            try
            {
                WrapperWindow window;
                Dispatcher dispatcher;
                lock (_syncRoot)
                {
                    window = _window;
                    dispatcher = _dispatcher;
                }

                if (window == null || dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                    return false;

                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        action(window);
                    }
                    catch
                    {
                    }
                }));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void OnCaptionDelayElapsed(Task task)
        {
            // The flag is cleared before dispatching, so a caption that arrives during this
            // refresh starts a new delay instead of being dropped.
            Interlocked.Exchange(ref _captionPending, 0);
            TryDispatch(window => window.ApplyStatus());
        }

        /// <summary>
        /// A plain copy with public fields; changing it does not affect the host.
        /// </summary>
        internal sealed class WindowState
        {
            public string Title;
            public string Caption;
            public BitmapSource Icon;
            public bool IsLoading;
            public bool IsHidden;
            public string PendingCommand;
        }

        /// <summary>
        /// SetTitle compares these by numeric value. Low equals the starting priority, so it can
        /// never win.
        /// </summary>
        internal enum Priority
        {
            Low = 0,
            Normal = 1,
            High = 2,
            Critical = 3,
        }
    }
}
