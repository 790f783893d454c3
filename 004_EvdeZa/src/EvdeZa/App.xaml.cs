/*
 * Picks what the process runs as from its first command-line argument: a service mode that ends
 * the app when done, a small refresh window built from a pre-launch request or a plain flag, or
 * the main window. With no argument, or with -big, it reads settings XML from a local named pipe
 * and opens the small refresh window unless that reply enables the checked setting, in which case
 * the main window opens. The pipe reply is handed to WindowBranding before it is checked.
 */
using System;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Media.Animation;

namespace EvdeZa
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // Sets the default animation frame rate for every Timeline to 60; OverrideMetadata
                // throws if this property's metadata for Timeline was already overridden, and the
                // catch lets startup go on with the existing rate.
                Timeline.DesiredFrameRateProperty.OverrideMetadata(
                    typeof(Timeline),
                    new FrameworkPropertyMetadata { DefaultValue = 60 });
            }
            catch
            {
                // Safe to ignore if setting fails
            }

            if (e.Args.Length > 0)
            {
                var arg = e.Args[0];
                // Ordinal prefix match: the text after the colon goes to ServiceMode.Run, and the
                // app shuts down as soon as it returns, without creating any window.
                if (arg.StartsWith("--service:", StringComparison.Ordinal))
                {
                    // Running as service
                    ServiceMode.Run(arg.Substring("--service:".Length));
                    this.Shutdown();
                    return;
                }
                if (arg.StartsWith("--launcherrefresh", StringComparison.Ordinal))
                {
                    var request = PrelaunchRequest.TryParse(arg);
                    // An unparsable request is logged as an error with event id 102, and the
                    // process exits with code 1.
                    if (request == null)
                    {
                        EventlogWriter.WriteEventLog("Refreshsmall: Invalid pre-launch request: " + arg, System.Diagnostics.EventLogEntryType.Error, 102);
                        this.Shutdown(1);
                        return;
                    }

                    if (e.Args.Length > 1)
                    {
                        var extraArguments = new System.Text.StringBuilder();
                        // Each argument after the first has its surrounding quotes trimmed, is
                        // wrapped in fresh quotes, and is joined with single spaces, so the
                        // arguments a b and "c" become "a b" "c".
                        for (var index = 1; index < e.Args.Length; index++)
                        {
                            if (extraArguments.Length > 0)
                                extraArguments.Append(' ');

                            extraArguments.Append('"').Append(e.Args[index].Trim('"')).Append('"');
                        }

                        request.ExtraArguments = extraArguments.ToString();
                    }

                    // The small window is only assigned to MainWindow here; this method makes no
                    // Show call for either small-window branch.
                    MainWindow = new RefreshWindowSmall(request);
                    return;
                }
                if (arg.Equals("-small", StringComparison.Ordinal))
                {
                    // Running from start
                    MainWindow = new RefreshWindowSmall(false);
                    return;
                }
                // Any first argument not matched above, other than -big, opens the main window
                // directly; -big falls through to the pipe check below.
                if (!arg.Equals("-big", StringComparison.Ordinal))
                {
                    // Running standalone
                    var window = new MainWindow();
                    window.Show();
                    MainWindow = window;
                    return;
                }
            }

            if (!IsServiceRunnning())
            {
                // Running from start
                MainWindow = new RefreshWindowSmall(true);
            }
            else
            {
                var window = new MainWindow();
                MainWindow = window;
                window.Show();
            }
        }

        private bool IsServiceRunnning()
        {
            try
            {
                // Waits at most 100 ms for the pipe; a null or empty reply gives false.
                var xml = ReadPipeResponse("branddatescr", 100);
                WindowBranding.ReadBrandingFromReply(xml);
                if (string.IsNullOrEmpty(xml))
                    return false;
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
                var config = doc.SelectNodes("Settings/Config");
                if (config == null)
                    return false;
                var retVal = false;
                // Every Config node is visited, so the last POBreeding/ToUse value found wins;
                // text that Convert.ToBoolean cannot read throws, and the catch turns that into
                // false.
                foreach (var configNode in config)
                {
                    var poBreedingNode = ((System.Xml.XmlNode)configNode).SelectSingleNode("POBreeding");
                    if (poBreedingNode != null)
                    {
                        var toUseNode = poBreedingNode.SelectSingleNode("ToUse");
                        if (toUseNode != null)
                        {
                            retVal = Convert.ToBoolean(toUseNode.InnerText);
                        }
                    }
                }
                return retVal;
            }
            catch
            {
            }
            return false;
        }

        internal static string ReadPipeResponse(string pipeName, int timeout)
        {
            try
            {
                // Opens a read-only client on a pipe on the local machine ('.'); ReadToEnd returns
                // once the server closes its end, and any failure, including a connect timeout,
                // yields null instead of an exception.
                using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.In))
                {
                    client.Connect(timeout);
                    using (var reader = new System.IO.StreamReader(client))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
