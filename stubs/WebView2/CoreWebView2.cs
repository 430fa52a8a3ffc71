// Stands in for the WebView2 runtime (Microsoft.Web.WebView2.Core), which needs Windows and Edge:
// navigations fetch the page over HTTP, and the loaded page is played on standard input and output.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder, object? options)
    {
        // The browser folder and options are ignored here, whereas WebView2 uses them to locate
        // and configure its runtime.
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// These settings all start false here and change nothing, whereas WebView2 starts with dev
    /// tools, default context menus, the status bar and general autofill turned on.
    /// </summary>
    public bool AreDevToolsEnabled { get; set; }

    public bool AreDefaultContextMenusEnabled { get; set; }

    public bool IsStatusBarEnabled { get; set; }

    public bool IsPasswordAutosaveEnabled { get; set; }

    public bool IsGeneralAutofillEnabled { get; set; }
}

public sealed class CoreWebView2
{
    private readonly Control host;
    private string pageUri = string.Empty;
    private Thread? reader;

    internal CoreWebView2(Control host)
    {
        this.host = host;
    }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        Console.Out.WriteLine(webMessageAsJson);
        Console.Out.Flush();
    }

    internal async void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            return;
        }

        pageUri = uri;
        var completed = new CoreWebView2NavigationCompletedEventArgs();
        try
        {
            await Task.Run(() => WebRequest.Create(uri).GetResponse().Dispose());
            completed.IsSuccess = true;
        }
        catch (WebException ex)
        {
            completed.WebErrorStatus = ex.Status switch
            {
                WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                _ => CoreWebView2WebErrorStatus.Unknown,
            };
        }

        NavigationCompleted?.Invoke(this, completed);
        if (completed.IsSuccess && reader is null)
        {
            reader = new Thread(ReadPage) { IsBackground = true };
            reader.Start();
        }
    }

    private void ReadPage()
    {
        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            var input = line.Trim();
            host.BeginInvoke(new Action(() => Act(input)));
        }

        host.BeginInvoke(new Action(() => host.FindForm()?.Close()));
    }

    private void Act(string line)
    {
        if (line.StartsWith("{", StringComparison.Ordinal))
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = pageUri, WebMessageAsJson = line });
        }
        else if (line.StartsWith("navigate ", StringComparison.Ordinal))
        {
            Navigate(line.Substring("navigate ".Length).Trim());
        }
        else if (line.StartsWith("open ", StringComparison.Ordinal))
        {
            // Handled is never read afterwards, so nothing opens here; WebView2 opens a new window
            // unless a handler sets Handled or supplies a new window.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring("open ".Length).Trim() });
        }
    }
}

public enum CoreWebView2WebErrorStatus
{
    Unknown = 0,
    Timeout = 7,
    CannotConnect = 12,
    HostNameNotResolved = 13,
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = string.Empty;

    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = string.Empty;

    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = string.Empty;

    public string WebMessageAsJson { get; internal set; } = string.Empty;
}
