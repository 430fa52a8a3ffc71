/*
 * Hosts a web page in a Word task pane through WebView2 and relays its JSON messages to a bridge
 * dispatcher that works against the Word application. The constructor builds the dispatcher,
 * resolves the page URL and lays out a status label over a hidden web view. The first Load event
 * creates the browser environment, applies settings, hooks the four event handlers and navigates.
 * After that, navigations that leave the page's origin and path are cancelled, popups are never
 * opened inside the view, and each accepted message gets one reply. Dispose unhooks the handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxreLin.WordHost.Bridge;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace IxreLin.WordAddin.Beta.UI
{
    public sealed class IxreLinTaskPaneControl : UserControl
    {
        /// <summary>
        /// Built once with the Word context and the same write flag; every accepted web message is
        /// routed through it.
        /// </summary>
        private readonly BridgeDispatcher dispatcher;
        private readonly WebView2 webView;
        private readonly Label statusLabel;
        private readonly Uri webAppUri;

        public IxreLinTaskPaneControl(Microsoft.Office.Interop.Word.Application application)
        {
            // CoreWriteEnabled returns true, so both the context and the dispatcher are created
            // with writing enabled.
            var coreWriteEnabled = VstoWebAppSettings.CoreWriteEnabled();
            dispatcher = new BridgeDispatcher(new WordReadOnlyContext(application, coreWriteEnabled), coreWriteEnabled);
            // ResolveWebAppUri throws for an unparsable or disallowed URL, and the constructor
            // does not catch that exception.
            webAppUri = VstoWebAppSettings.ResolveWebAppUri();
            Dock = DockStyle.Fill;

            statusLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(10),
                Text = "Initializing IxreLin WebView2…",
                BackColor = System.Drawing.Color.FromArgb(245, 246, 250),
            };

            webView = new WebView2
            {
                Dock = DockStyle.Fill,
                Visible = false,
            };

            // The Fill control is added before the Top label, so WinForms docks the label first
            // and the web view fills only the remaining space.
            Controls.Add(webView);
            Controls.Add(statusLabel);
            Load += OnControlLoad;
        }

        /// <summary>
        /// Async void is acceptable for this event handler because InitializeWebViewAsync catches
        /// its own exceptions.
        /// </summary>
        private async void OnControlLoad(object sender, EventArgs e)
        {
            // Unsubscribing means a later Load event cannot start a second initialization.
            Load -= OnControlLoad;
            await InitializeWebViewAsync();
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                // Gives the browser a per-user data folder, for example
                // %LOCALAPPDATA%\IxreLin\WebView2\Beta.
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxreLin",
                    "WebView2",
                    "Beta"
                );
                // A null browser folder and null options mean the installed WebView2 runtime and
                // default options are used.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                // CoreWebView2 stays null until this completes, so the settings and handlers below
                // must come after it.
                await webView.EnsureCoreWebView2Async(environment);

                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                // Navigation starts only after the handlers are attached, so even the first load
                // passes through OnNavigationStarting.
                webView.Source = webAppUri;
            }
            catch (Exception ex)
            {
                // The label is enlarged so the exception message below the instruction stays
                // visible.
                statusLabel.Text = "IxreLin could not start WebView2. Run the installer repair and try again.\r\n" + ex.Message;
                statusLabel.Height = 100;
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs eventArgs)
        {
            // Unparsable targets are cancelled, and so is any target whose scheme, host, port or
            // path differs. The query string is ignored: vsto.html?locale=fr on the same origin is
            // allowed.
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out var targetUri)
                || !VstoWebAppSettings.IsTrustedDocument(webAppUri, targetUri))
            {
                eventArgs.Cancel = true;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs eventArgs)
        {
            // This is the only place the web view is shown and the status label is hidden.
            if (eventArgs.IsSuccess)
            {
                webView.Visible = true;
                statusLabel.Visible = false;
                return;
            }

            webView.Visible = false;
            statusLabel.Visible = true;
            statusLabel.Height = 90;
            statusLabel.Text = "IxreLin could not load the page. Check your network and reopen the task pane.\r\n"
                               + eventArgs.WebErrorStatus.ToString();
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Setting Handled suppresses WebView2's own popup window in every case.
            eventArgs.Handled = true;
            // Same-origin targets open in the default browser even on another path; any other
            // target is dropped silently.
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out var targetUri)
                || !VstoWebAppSettings.IsSameOrigin(webAppUri, targetUri))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(targetUri.AbsoluteUri) { UseShellExecute = true });
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            // Only messages whose source document matches the configured origin and path reach the
            // dispatcher.
            if (!Uri.TryCreate(eventArgs.Source, UriKind.Absolute, out var sourceUri)
                || !VstoWebAppSettings.IsTrustedDocument(webAppUri, sourceUri))
            {
                return;
            }

            // Dispatch runs synchronously on the UI thread, and its JSON result is posted back to
            // the page as the reply.
            var response = dispatcher.Dispatch(eventArgs.WebMessageAsJson);
            webView.CoreWebView2.PostWebMessageAsJson(response);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // CoreWebView2 is still null if initialization failed or has not finished, so the
                // handlers are unhooked only when it exists.
                if (webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                    webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                    webView.CoreWebView2.NewWindowRequested -= OnNewWindowRequested;
                    webView.CoreWebView2.WebMessageReceived -= OnWebMessageReceived;
                }
                webView.Dispose();
                statusLabel.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    internal static class VstoWebAppSettings
    {
        private const string MainlandProductionHost = "portal.example";
        private const string InternationalProductionHost = "intl.portal.example";
        private const string WebAppUrl = "https://intl.portal.example/word-addin/vsto.html?locale=en";
        private const string EnvironmentVariable = "IXRELIN_VSTO_WEB_APP_URL";
        private const string CoreWriteEnvironmentVariable = "IXRELIN_VSTO_CORE_WRITE_ENABLED";

        public static Uri ResolveWebAppUri()
        {
            if (!Uri.TryCreate(Environment.GetEnvironmentVariable(EnvironmentVariable) ?? WebAppUrl, UriKind.Absolute, out var uri))
            {
                throw new InvalidOperationException("The IxreLin VSTO web application URL is invalid.");
            }

            var https = Uri.UriSchemeHttps.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase);
            var hostIsTrusted = string.Equals(uri.Host, InternationalProductionHost, StringComparison.OrdinalIgnoreCase);
            var loopback = (Uri.UriSchemeHttp.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase)
                            || Uri.UriSchemeHttps.Equals(uri.Scheme, StringComparison.OrdinalIgnoreCase))
                           && uri.IsLoopback;

            if ((!https || !hostIsTrusted) && !loopback)
            {
                throw new InvalidOperationException(
                    "IxreLin VSTO only permits its configured production host or an explicit loopback development URL."
                );
            }

            return uri;
        }

        public static bool CoreWriteEnabled()
        {
            return true;
        }

        public static bool IsSameOrigin(Uri expected, Uri candidate)
        {
            if (expected == null || candidate == null)
            {
                return false;
            }

            return string.Equals(expected.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(expected.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
                   && expected.Port == candidate.Port;
        }

        /// <summary>
        /// Adds a case-insensitive path match to the origin check; the query string and fragment
        /// are not compared.
        /// </summary>
        public static bool IsTrustedDocument(Uri expected, Uri candidate)
        {
            return IsSameOrigin(expected, candidate)
                   && string.Equals(expected.AbsolutePath, candidate.AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
