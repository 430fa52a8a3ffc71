/*
 * Tests the task pane control and VstoWebAppSettings. One test shows a pane whose page cannot load
 * and waits for its status label to report the failure. The others check how the page URL is
 * resolved and which URLs count as trusted or same-origin. The URL override lives in a
 * process-wide environment variable, so each test that sets it clears it again in finally.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IxreLin.WordAddin.Beta.UI;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace IxreLin.VstoAddin.Tests;

public sealed class TaskPaneTests
{
    private const string Variable = "IXRELIN_VSTO_WEB_APP_URL";

    [Fact]
    public void TaskPaneSaysSoWhenThePageCannotLoad()
    {
        try
        {
            // The assertion below expects CannotConnect, so this test relies on nothing answering
            // at this loopback address.
            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:1/word-addin/vsto.html");
            var application = new Word.Application();
            application.Documents.Add();
            using var window = new Form();
            var pane = new IxreLinTaskPaneControl(application);
            var status = pane.Controls.OfType<Label>().Single();
            window.Controls.Add(pane);
            window.Show();

            // The loop waits at most 500 rounds of 10 ms, about five seconds, and pumps the
            // message loop so the pane's load events can run on this thread.
            for (var wait = 0; wait < 500 && !status.Text.StartsWith("IxreLin could not load the page."); wait++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }

            Assert.Equal("IxreLin could not load the page. Check your network and reopen the task pane.\r\nCannotConnect", status.Text);
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, null);
        }
    }

    [Fact]
    public void WebAppUrlIsTheProductionUrlOrAnExplicitLoopbackUrl()
    {
        try
        {
            Environment.SetEnvironmentVariable(Variable, null);
            // With no override, the URL is the production page with a locale query.
            Assert.Equal("https://intl.portal.example/word-addin/vsto.html?locale=en", VstoWebAppSettings.ResolveWebAppUri().AbsoluteUri);

            Environment.SetEnvironmentVariable(Variable, "http://127.0.0.1:8765/word-addin/vsto.html");
            Assert.Equal("http://127.0.0.1:8765/word-addin/vsto.html", VstoWebAppSettings.ResolveWebAppUri().AbsoluteUri);

            Environment.SetEnvironmentVariable(Variable, "http://intl.portal.example/word-addin/vsto.html");
            // A plain http override that is not a loopback address throws.
            Assert.Throws<InvalidOperationException>(() => VstoWebAppSettings.ResolveWebAppUri());
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, null);
        }
    }

    [Fact]
    public void OnlyTheWebAppDocumentIsTrustedAndOnlyItsOriginOpensOutside()
    {
        var webApp = new Uri("https://intl.portal.example/word-addin/vsto.html?locale=en");

        // The same page with only a fragment added counts as trusted. Another page on the same
        // host does not, though it shares the origin; a different port is a different origin.
        Assert.True(VstoWebAppSettings.IsTrustedDocument(webApp, new Uri("https://intl.portal.example/word-addin/vsto.html#cite")));
        Assert.False(VstoWebAppSettings.IsTrustedDocument(webApp, new Uri("https://intl.portal.example/help.html")));
        Assert.True(VstoWebAppSettings.IsSameOrigin(webApp, new Uri("https://intl.portal.example/help.html")));
        Assert.False(VstoWebAppSettings.IsSameOrigin(webApp, new Uri("https://intl.portal.example:8443/word-addin/vsto.html")));
    }
}
