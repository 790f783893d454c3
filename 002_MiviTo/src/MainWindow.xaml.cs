using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Kiota.Abstractions.Authentication;

namespace MiviTo
{

    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window

    {
        private static bool showLog = true;
        private static string graphAppId = "00000000-0000-0000-0000-000000000000";
        private static string selectedTenantID = null;
        private int operatingMode = 1;
        private static string debugLogFile;
        private static string groupCacheFile;
        private static string legacyGroupCacheFile;
        private static string[] graphScopes = new[] { "User.Read" };
        private static bool useWam = true;
        private static bool hideOperations;
        private static IPublicClientApplication _client;
        private static GraphServiceClient _graphClient;
        public bool zoom = false;
        private int mainWindowHeight = 360;
        private int mainWindowHeightLog = 600;
        public KoenZomers.OneDrive.Api.OneDriveApi OneDriveApi;
        public static string RefreshToken = null;

        public MainWindow()
        {
            InitializeComponent();

            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;

            groupCacheFile = Path.Combine(NorreVik.CacheFile.GetCacheDirectory(), StringResolver.LookupString(4601));
            legacyGroupCacheFile = Path.Combine(NorreVik.CacheFile.GetCacheDirectory(), StringResolver.LookupString(4424));

            accessToken_Textbox.Visibility = Visibility.Hidden;
            currentUrl_Textbox.Visibility = Visibility.Hidden;
            percentage_Text.Visibility = Visibility.Hidden;
            Height = mainWindowHeight;

            string username = Environment.UserName;

            Title = "Windows Login - " + username.ToString();

            string downloadFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        @"ValnoTix\c31ec8ae-7c69-48ed-9d07-f45ac9a9c642\logon");

            // Prüfen, ob der Ordner existiert
            if (!Directory.Exists(downloadFolder))
            {
                // Ordner erstellen
                Directory.CreateDirectory(downloadFolder);
            }

            // The stale-file check has to run before Logger.Initialize so that a file older than a
            // day is deleted before logging opens it again.
            checkFileCache();

            Logger.Initialize(debugLogFile);
            readConfig();

            Logger.Write(
                StringResolver.LookupString(4562) + operatingMode.ToString() +
                StringResolver.LookupString(4520) + Environment.UserName +
                StringResolver.LookupString(4507) + Environment.MachineName +
                StringResolver.LookupString(4485) + useWam.ToString() +
                StringResolver.LookupString(4717) + showLog.ToString(),
                EventLogEntryType.Information, NumericLookup.nj(15));

            // The MSAL client is built only for mode 1; mode 2 signs in through the embedded
            // browser and builds its OneDrive API object in signOut.
            if (operatingMode == 1)
            {
                CreateApplication(graphAppId, selectedTenantID, useWam);
            }

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Hidden unless hideoperations is set. The work is queued through the thread pool and then
        /// sent back to the dispatcher, so it starts only after the Loaded event has finished.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!hideOperations)
            {
                Hide();
            }
            else
            {
                this.ShowInTaskbar = true;
                WindowState = WindowState.Normal;
            }
            ThreadPool.QueueUserWorkItem(doOperation, null);
        }

        private void checkFileCache()
        {
            debugLogFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\AppBraleRia\c31ec8ae-7c69-48ed-9d07-f45ac9a9c642\AuthenticationCache.xml";
            if (File.Exists(debugLogFile))
            {
                try
                {
                    var fileInfo = new System.IO.FileInfo(debugLogFile);

                    // The age is judged by creation time, not last write, so a file that is
                    // written to constantly is still removed once a day old. Delete errors are
                    // ignored.
                    if (fileInfo.CreationTime < DateTime.Now.AddDays(-1))
                    {
                        fileInfo.Delete();
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Any failure (no server within the timeout, read error) gives null, which the caller
        /// treats as "use defaults".
        /// </summary>
        private static string readPipe(string pipeName, int timeout)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(StringResolver.LookupString(4904), pipeName, PipeDirection.In))
                {
                    pipe.Connect(timeout);
                    using (StreamReader reader = new StreamReader(pipe))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Settings come from a named pipe with a 500 ms connect timeout. A timeout, an empty reply
        /// or malformed XML leaves every static default in place. One bad value stops the reading
        /// of all later settings, but values read before it are kept.
        /// </summary>
        private void readConfig()
        {
            string logonPipe = readPipe(StringResolver.LookupString(5110), 500);

            if (!string.IsNullOrEmpty(logonPipe))
            {
                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(logonPipe);

                    XmlNode rootnode = xmlDocument.SelectSingleNode("//parameters");
                    // rootnode is null if there is no parameters element; the resulting exception
                    // is caught by the outer handler.
                    if (rootnode.SelectSingleNode("settings") != null)
                    {
                        try
                        {
                            XmlNode configNode = rootnode.SelectSingleNode("settings");

                            if (configNode.SelectSingleNode("showlog") != null)
                            {
                                showLog = Convert.ToBoolean(configNode.SelectSingleNode("showlog").InnerText);
                            }

                            if (configNode.SelectSingleNode("operatingmode") != null)
                            {
                                operatingMode = Convert.ToInt32(configNode.SelectSingleNode("operatingmode").InnerText);
                            }
                            if (configNode.SelectSingleNode(StringResolver.LookupString(4996)) != null)
                            {
                                useWam = Convert.ToBoolean(configNode.SelectSingleNode(StringResolver.LookupString(4996)).InnerText);
                            }

                            if (configNode.SelectSingleNode("selectedtenant") != null)
                            {
                                selectedTenantID = configNode.SelectSingleNode("selectedtenant").InnerText;
                            }
                            else if (!showLog)
                            {
                                Logger.Write(StringResolver.LookupString(5222), EventLogEntryType.Warning, NumericLookup.nj(17));
                            }

                            if (configNode.SelectSingleNode("graphapplicationid") != null)
                            {
                                graphAppId = configNode.SelectSingleNode("graphapplicationid").InnerText;
                            }
                            else if (!showLog)
                            {
                                Logger.Write("Config: Pipe: Property: graphapplicationid not found", EventLogEntryType.Warning, NumericLookup.nj(18));
                            }

                            if (configNode.SelectSingleNode("hideoperations") != null)
                            {
                                hideOperations = Convert.ToBoolean(configNode.SelectSingleNode("hideoperations").InnerText);
                            }
                        }
                        catch
                        {
                            Logger.Write("Config: Pipe: Exception during property processing", EventLogEntryType.Warning, NumericLookup.nj(19));
                        }
                    }
                }
                catch
                {
                    Logger.Write("Config: Pipe: Exception during XML processing", EventLogEntryType.Warning, NumericLookup.nj(20));
                }
            }
            else
            {
                Logger.Write("Config: Pipe timeout. Using default values", EventLogEntryType.Warning, NumericLookup.nj(21));
            }
        }

        private void doOperation(object d)
        {
            // UI-Thread für UI-Updates nutzen
            Dispatcher.BeginInvoke(new Action(runOperation));
        }

        private void runOperation()
        {
            // Mode 2 starts the fallback timer first, then always signs out before signing in
            // again unless a refresh token is already held.
            if (operatingMode == 2)
            {
                startReadyTimer();
                if (RefreshToken != null)
                {
                    listView.Items.Add(StringResolver.LookupString(1978));
                }
                else
                {
                    listView.Items.Add(StringResolver.LookupString(15040));
                    signOut();
                }
            }

            if (operatingMode == 1)
            {
                listView.Items.Add(StringResolver.LookupString(15040));
                GetAccessToken(useWam);
            }
        }

        /// <summary>
        /// Builds the cache document from the ID list, skipping blank entries, trimming whitespace
        /// and dropping duplicates regardless of case, so " A " and "a" give one entry "A". The
        /// legacy cache file is deleted only after the new file was written successfully, so a
        /// failed write leaves the old cache in place.
        /// </summary>
        public static void WriteGroupIdCache(List<string> groupIDList)
        {
            try
            {
                var doc = new NorreVik.CacheFile();

                // Duplikate vermeiden (case-insensitive)
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var id in groupIDList)
                {
                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    var trimmed = id.Trim();
                    if (seen.Add(trimmed))
                    {
                        doc.Groups.Add(new NorreVik.CachedGroup
                        {
                            Id = trimmed
                        });
                    }
                }

                string err;
                // Failures are logged and never rethrown, so the sign-in flow goes on and closes
                // normally.
                if (NorreVik.CacheFile.TryWriteJsonCache(groupCacheFile, doc, out err))
                {
                    NorreVik.CacheFile.TryDeleteCacheFile(legacyGroupCacheFile);
                }
                else
                {
                    Logger.Write(
                        "Failed to write GroupIdCache to '" + groupCacheFile + "'. Error: " + err + StringResolver.LookupString(2204),
                        EventLogEntryType.Error,
                        NumericLookup.nj(22));
                }
            }
            catch (Exception ex)
            {
                Logger.Write(
                    "WriteGroupIdCache unexpected error: " + ex.Message,
                    EventLogEntryType.Error,
                    NumericLookup.nj(22));
            }
        }

        /// <summary>
        /// Flattens an exception for one log line: type and message, the MSAL error code, the
        /// correlation id for service errors and any extra data, plus the first inner exception
        /// only.
        /// </summary>
        private static string GetExceptionDetails(Exception ex)
        {
            var sb = new System.Text.StringBuilder();

            sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);

            if (ex is Microsoft.Identity.Client.MsalException msalEx)
            {
                sb.Append(" ErrorCode=").Append(msalEx.ErrorCode);
                if (ex is Microsoft.Identity.Client.MsalServiceException msalServiceEx)
                {
                    if (!string.IsNullOrEmpty(msalServiceEx.CorrelationId))
                        sb.Append(" CorrelationId=").Append(msalServiceEx.CorrelationId);
                }
                if (msalEx.AdditionalExceptionData != null && msalEx.AdditionalExceptionData.Count > 0)
                {
                    foreach (var kv in msalEx.AdditionalExceptionData)
                        sb.Append(" | Data: ").Append(kv.Key).Append(": ").Append(kv.Value);
                }
            }

            if (ex.InnerException != null)
            {
                sb.Append(" – Inner: ").Append(ex.InnerException.GetType().Name)
                  .Append(": ").Append(ex.InnerException.Message);
            }

            return sb.ToString();
        }

        public static void CreateApplication(string applicationID, string tenantID, bool useWam)
        {
            PublicClientApplicationBuilder pcaBuilder = PublicClientApplicationBuilder.Create(applicationID);

            // The default redirect URI is what the broker expects; the authority is pinned to the
            // tenant only when one was configured, otherwise the library default is kept.
            pcaBuilder = pcaBuilder.WithDefaultRedirectUri();       // für WAM

            if (!string.IsNullOrWhiteSpace(tenantID))
            {
                Logger.Write(StringResolver.LookupString(730), EventLogEntryType.Information, NumericLookup.nj(23));
                pcaBuilder = pcaBuilder.WithAuthority(AzureCloudInstance.AzurePublic, tenantID, validateAuthority: true);
            }
            Logger.Write("Application ID: " + applicationID, EventLogEntryType.Information, NumericLookup.nj(24));

            if (useWam)
            {
                // Lets the broker list the Windows sign-in account, which GetAccessToken uses for
                // silent SSO.
                var options = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
                {
                    ListOperatingSystemAccounts = true // silent SSO über OS-Logon
                };

                pcaBuilder = pcaBuilder.WithBroker(options);
            }

            _client = pcaBuilder.Build();

            Logger.Write(StringResolver.LookupString(863), EventLogEntryType.Information, NumericLookup.nj(25));
            // The token cache is bootstrapped right after Build so that GetAccountsAsync and the
            // silent calls can see accounts persisted earlier.
            TokenCacheHandler.Bootstrapper(_client.UserTokenCache);
        }

        /// <summary>
        /// Entry point for mode 1. The order is: pick an account, try silent acquisition (with two
        /// fallbacks), then fall back to an interactive prompt. A non-null access token is handed
        /// on by writing it into the hidden text box, whose TextChanged handler starts the group
        /// download; every other outcome closes the window.
        /// </summary>
        public async void GetAccessToken(bool useWam)
        {
            accessToken_Textbox.Text = null;
            AuthenticationResult result = null;

            IAccount account = null;

            // With the broker, the signed-in Windows account is used directly so silent SSO can
            // work without any cached MSAL account. Without the broker that account is ignored and
            // the first cached account is taken, which may be null on a first run.
            if (PublicClientApplication.OperatingSystemAccount != null)
            {
                if (useWam)
                {
                    Logger.Write("WAM: OperatingSystemAccount", EventLogEntryType.Information, NumericLookup.nj(37));
                    account = PublicClientApplication.OperatingSystemAccount;
                }
                else
                {
                    Logger.Write("Classic: OperatingSystemAccount", EventLogEntryType.Information, NumericLookup.nj(38));
                    account = (await _client.GetAccountsAsync()).FirstOrDefault();
                }
            }
            else
            {
                Logger.Write("Classic: no OperatingSystemAccount", EventLogEntryType.Information, NumericLookup.nj(39));
                account = (await _client.GetAccountsAsync()).FirstOrDefault();
            }

            bool uiConsentRequired = false;

            try
            {
                result = await _client
                    .AcquireTokenSilent(graphScopes, account)
                    .ExecuteAsync();

                listView.Items.Add("[Position] - Token Ok");
                Logger.Write("WAM: Token", EventLogEntryType.Information, NumericLookup.nj(40));

            }
            catch (MsalUiRequiredException e)
            {
                Logger.Write(
    "MSAL UI: " + e.Classification.ToString() +
    " | UserFriendlyMessage: " + e.Message + StringResolver.LookupString(4838), EventLogEntryType.Warning, NumericLookup.nj(41));
                uiConsentRequired = true;
            }
            catch (Exception ex)
            {
                // Non-UI failures here are treated as transient, since the user session may not be
                // fully ready at sign-in. The two-second pause precedes a single retry with the
                // same account.
                Logger.Write("No User logged on. Waiting" + GetExceptionDetails(ex) + StringResolver.LookupString(4838), EventLogEntryType.Warning, NumericLookup.nj(42));

                await Task.Delay(TimeSpan.FromSeconds(2));
                try
                {
                    result = await _client.AcquireTokenSilent(graphScopes, account).ExecuteAsync();

                    listView.Items.Add(StringResolver.LookupString(2160));
                    Logger.Write(StringResolver.LookupString(2140), EventLogEntryType.Information, NumericLookup.nj(43));

                }
                catch (MsalUiRequiredException e)
                {
                    Logger.Write("Second try failed: " + e.Message + StringResolver.LookupString(4838), EventLogEntryType.Warning, NumericLookup.nj(41));
                    uiConsentRequired = true;
                }
                catch (Exception ex2)
                {
                    Logger.Write(StringResolver.LookupString(2397) + GetExceptionDetails(ex2) + StringResolver.LookupString(4838), EventLogEntryType.Warning, NumericLookup.nj(44));

                    // Last silent attempt: it ignores the account chosen above and tries whatever
                    // account is first in the cache. An empty cache goes straight to the
                    // interactive prompt.
                    try
                    {
                        IAccount firstAccount = (await _client.GetAccountsAsync()).FirstOrDefault();
                        if (firstAccount != null)
                        {
                            result = await _client.AcquireTokenSilent(graphScopes, firstAccount).ExecuteAsync();

                            listView.Items.Add(StringResolver.LookupString(2780));
                            Logger.Write(StringResolver.LookupString(2690), EventLogEntryType.Information, NumericLookup.nj(45));
                        }
                        else
                        {
                            Logger.Write(StringResolver.LookupString(15150), EventLogEntryType.Warning, NumericLookup.nj(46));
                            uiConsentRequired = true;
                        }
                    }
                    catch (Exception ex3)
                    {
                        Logger.Write(StringResolver.LookupString(15325) + GetExceptionDetails(ex3) + StringResolver.LookupString(4838), EventLogEntryType.Warning, NumericLookup.nj(47));
                        uiConsentRequired = true;
                    }
                }
            }

            // The window is hidden until now, so it has to be shown and restored before the
            // interactive call. The call parents its prompt to this window's handle.
            if (uiConsentRequired)
            {
                Show();
                ShowInTaskbar = true;
                WindowState = WindowState.Normal;
                listView.Items.Add(StringResolver.LookupString(15459));
                listView.Items.Add(StringResolver.LookupString(15421));

                // UI erzwingen
                try
                {
                    // The account may be null here. Only MSAL failures and other exceptions are
                    // logged; result stays null and the method closes the window below.
                    result = await _client
                        .AcquireTokenInteractive(graphScopes)
                        .WithAccount(account)
                        .WithParentActivityOrWindow(new System.Windows.Interop.WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle)
                        .ExecuteAsync();

                    listView.Items.Add("[Position] - Logon Ok");
                    Logger.Write("WAM: [Position] - Logon", EventLogEntryType.Information, NumericLookup.nj(48));

                }
                catch (Microsoft.Identity.Client.MsalException e)
                {
                    listView.Items.Add("[Position] - Logon Failed");
                    Logger.Write("WAM: Logon Failed:" + GetExceptionDetails(e) + StringResolver.LookupString(4838), EventLogEntryType.Error, NumericLookup.nj(49));
                }

                catch (Exception ex)
                {
                    listView.Items.Add("[Position] - Logon Failed");
                    Logger.Write(StringResolver.LookupString(15672) + GetExceptionDetails(ex) + StringResolver.LookupString(4838), EventLogEntryType.Error, NumericLookup.nj(50));
                }
            }

            if (result != null)
            {
                if (result.AccessToken != null)
                {
                    accessToken_Textbox.Text = result.AccessToken;
                }
                else
                {
                    Logger.Write("No Access Token found", EventLogEntryType.Warning, NumericLookup.nj(51));
                    Close();
                }
            }
            else
            {
                Logger.Write("No result", EventLogEntryType.Warning, NumericLookup.nj(52));
                Close();
            }
        }

        private void startReadyTimer()
        {
            DispatcherTimer readyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(NumericLookup.nm(1)) };
            readyTimer.Tick += (sender, args) =>
            {
                readyTimer.Stop();
                // The timer only opens the embedded sign-in page while no access token has
                // arrived; once the text box is filled, the tick does nothing visible and the
                // helper keeps running hidden.
                if (accessToken_Textbox.Text == "")
                {
                    Logger.Write(StringResolver.LookupString(6158), EventLogEntryType.Information, NumericLookup.nj(33));
                    Show();
                    ShowInTaskbar = true;
                    WindowState = WindowState.Normal;
                    listView.Items.Add(StringResolver.LookupString(4287));
                    AuthenticationBrowser.Visibility = Visibility.Visible;
                    Height = mainWindowHeightLog;
                }
            };
            readyTimer.Start();
        }

        private void createOneDriveApi()
        {
            OneDriveApi = new KoenZomers.OneDrive.Api.OneDriveGraphApi(graphAppId, null);
            if (!string.IsNullOrWhiteSpace(selectedTenantID))
            {
                ((KoenZomers.OneDrive.Api.OneDriveGraphApi)OneDriveApi).SetTenantId(selectedTenantID);
                Logger.Write(StringResolver.LookupString(770) + selectedTenantID.Trim() + StringResolver.LookupString(989) + graphAppId, EventLogEntryType.Information, NumericLookup.nj(26));
            }
            else
            {
                Logger.Write(StringResolver.LookupString(951) + graphAppId, EventLogEntryType.Information, NumericLookup.nj(27));
            }
        }

        /// <summary>
        /// Clearing the token first keeps the ready timer's empty check true until a new token
        /// arrives.
        /// </summary>
        private void signOut()
        {
            accessToken_Textbox.Text = null;
            createOneDriveApi();
            Uri signOutUri = OneDriveApi.GetSignOutUri();
            AuthenticationBrowser.Navigate(signOutUri);
        }

        private void accessToken_Textbox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting the box to null or empty (as GetAccessToken and signOut do first) also
            // raises this event, so the empty check keeps those resets from starting a group
            // download.
            if (!string.IsNullOrEmpty(((TextBox)sender).Text))
            {
                Logger.Write(StringResolver.LookupString(1097), EventLogEntryType.Information, NumericLookup.nj(28));
                listView.Items.Add(StringResolver.LookupString(1279));
                AuthenticationBrowser.Visibility = Visibility.Hidden;
                Height = mainWindowHeight;
                loadGroupsAsync(((TextBox)sender).Text);
            }
        }

        /// <summary>
        /// Every navigation is checked in turn: an authorization code in the URL is exchanged for
        /// tokens and ends processing; reaching the sign-out page restarts at the authentication
        /// page; and certain pages force the window visible and turn on zoom for the next document
        /// load. Any exception closes the window.
        /// </summary>
        private async void AuthenticationBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            currentUrl_Textbox.Text = e.Uri.ToString();
            try
            {
                if (!string.IsNullOrEmpty(OneDriveApi.GetAuthorizationTokenFromUrl(e.Uri.ToString())))
                {
                    await OneDriveApi.GetAccessToken();
                    if (OneDriveApi.AccessToken != null)
                    {
                        accessToken_Textbox.Text = OneDriveApi.AccessToken.AccessToken;
                        RefreshToken = OneDriveApi.AccessToken.RefreshToken;
                        return;
                    }
                }

                // Mode 2 begins by navigating to the sign-out page, so this redirect is what leads
                // on to the actual sign-in page.
                if (currentUrl_Textbox.Text.StartsWith(OneDriveApi.SignoutUri))
                {
                    Uri authenticationUri = OneDriveApi.GetAuthenticationUri();
                    AuthenticationBrowser.Navigate(authenticationUri);
                }

                if (e.Uri.ToString().ToLower().Contains(StringResolver.LookupString(6341)) ||
                    e.Uri.ToString().ToLower().Contains(StringResolver.LookupString(6328)))
                {
                    Logger.Write(StringResolver.LookupString(7102), EventLogEntryType.Information, NumericLookup.nj(34));
                    Show();
                    ShowInTaskbar = true;
                    WindowState = WindowState.Normal;
                    AuthenticationBrowser.Visibility = Visibility.Visible;
                    Height = mainWindowHeightLog;
                    listView.Items.Add(StringResolver.LookupString(4951));
                    // Read by AuthenticationBrowser_DocumentLoaded; it is never reset, so every
                    // later page is zoomed as well.
                    zoom = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(StringResolver.LookupString(4910) + ex.Message, EventLogEntryType.Error, NumericLookup.nj(35));
                Close();
            }
        }

        /// <summary>
        /// Zoom is applied through the browser's underlying COM object, reached by reflection over
        /// a non-public field. If the field or object is missing, or the call throws, the page
        /// simply stays unzoomed.
        /// </summary>
        private void AuthenticationBrowser_DocumentLoaded(object sender, NavigationEventArgs e)
        {
            if (zoom)
            {
                try
                {
                    FieldInfo browserField = AuthenticationBrowser.GetType().GetField(StringResolver.LookupString(1219), BindingFlags.Instance | BindingFlags.NonPublic);
                    object comBrowser = null;
                    object zoomLevel = NumericLookup.nj(30);
                    if (browserField != null)
                    {
                        comBrowser = browserField.GetValue(AuthenticationBrowser);
                    }
                    if (comBrowser != null)
                    {
                        SHDocVw.InternetExplorer explorer = (SHDocVw.InternetExplorer)comBrowser;
                        object outValue = IntPtr.Zero;
                        ((SHDocVw.IWebBrowser2)explorer).ExecWB(SHDocVw.OLECMDID.OLECMDID_OPTICAL_ZOOM, SHDocVw.OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref zoomLevel, ref outValue);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Always closes the window at the end, whether or not groups were found, so this is the
        /// normal exit of both modes once a token exists.
        /// </summary>
        private async void loadGroupsAsync(string accessToken)
        {
            // GraphServiceClient instanziieren
            try
            {
                _graphClient = new GraphServiceClient(
                    new BaseBearerTokenAuthenticationProvider(
                        new ConstantAccessTokenProvider(accessToken)
                    ));
            }
            catch (Exception ex)
            {
                Logger.Write("Customexception: " + ex.Message, EventLogEntryType.Error, NumericLookup.nj(53));
            }

            // If construction above failed, _graphClient may be null or left from an earlier call;
            // the resulting exception is caught and logged below.
            try
            {
                // Abruf der Gruppenmitgliedschaft
                var memberOfGroups = await _graphClient.Me.MemberOf.GetAsync(requestConfiguration =>
                {
                    // Asks for up to 999 entries per page and only the id property to keep
                    // responses small; the page iterator follows the next links for any further
                    // pages.
                    requestConfiguration.QueryParameters.Top = 999;
                    requestConfiguration.QueryParameters.Select = new[] { "id" };
                });
                if (memberOfGroups != null)
                {
                    List<string> groupIDList = new List<string>();

                    // Durchlaufen der Gruppenobjekte und Speichern der Gruppen-IDs
                    var pageIterator = PageIterator<Microsoft.Graph.Models.DirectoryObject, Microsoft.Graph.Models.DirectoryObjectCollectionResponse>
                        .CreatePageIterator(
                            _graphClient,
                            memberOfGroups,
                            (directoryObject) =>
                            {
                                // memberOf also returns non-group directory objects such as
                                // directory roles; only groups with an id are kept. Returning true
                                // keeps the iteration going to the last page.
                                if (directoryObject is Microsoft.Graph.Models.Group group)
                                {
                                    if (group.Id != null)
                                    {
                                        groupIDList.Add(group.Id);
                                    }
                                }
                                return true;
                            }
                        );

                    await pageIterator.IterateAsync();

                    Logger.Write("Group IDs found: " + groupIDList.Count.ToString() + StringResolver.LookupString(7025), EventLogEntryType.Information, NumericLookup.nj(54));

                    // An empty result leaves the existing cache file untouched rather than writing
                    // an empty one.
                    if (groupIDList.Count > 0)
                    {
                        // Speichern der Gruppen-IDs im Dateisystem
                        WriteGroupIdCache(groupIDList);

                        foreach (var entry in groupIDList)
                        {
                            listView.Items.Add("[Position] - GroupID: " + entry);
                        }
                    }
                    else
                    {
                        Logger.Write("User does not belong to any groups.", EventLogEntryType.Warning, NumericLookup.nj(55));
                    }
                }
                else
                {
                    Logger.Write("Request for user groups failed.", EventLogEntryType.Warning, NumericLookup.nj(56));
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Exception occurred while processing user groups: " + ex.Message, EventLogEntryType.Error, NumericLookup.nj(57));
            }

            Logger.Write("Eventlog loading is finished", EventLogEntryType.Information, NumericLookup.nj(58));
            this.Close();
        }
    }
}
