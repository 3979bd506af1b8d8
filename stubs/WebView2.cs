// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose browser engine is not
// available under Mono. Only the members the main window calls exist; the control shows the HTML
// it is given as plain text.
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly TextBox _text = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

        public WebView2() => Controls.Add(_text);

        // Mono gives a docked multiline box on a hidden tab page a single line's height, so the
        // box is sized here instead.
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            _text.Bounds = ClientRectangle;
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent) => _text.Text = htmlContent.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }
}
