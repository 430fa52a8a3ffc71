// Stands in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which needs Windows and Edge.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri? source;

#nullable disable
    public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

    public Uri? Source
    {
        get => source;
        set
        {
            source = value;
            if (value is not null)
            {
                // Before EnsureCoreWebView2Async this navigates nothing, whereas WebView2 would
                // initialize itself and then navigate.
                CoreWebView2?.Navigate(value.AbsoluteUri);
            }
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }
}
