// Stand-in for the Edge WebView2 runtime (Windows only): runs no script, shows the served page as plain text.
// The Page* methods let a caller act as the page would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : TextBox {
        public WebView2() { Multiline = true; ReadOnly = true; ScrollBars = ScrollBars.Vertical; }
        public Core.CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment,
            Core.CoreWebView2ControllerOptions options) { CoreWebView2 = new Core.CoreWebView2(environment, this); }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PermissionState { Deny }
    public class WebView2RuntimeNotFoundException : Exception { }
    public class CoreWebView2ControllerOptions { public bool IsInPrivateModeEnabled; }
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled, AreHostObjectsAllowed, IsWebMessageEnabled, IsPasswordAutosaveEnabled,
            IsGeneralAutofillEnabled;
    }
    public class CoreWebView2PrintSettings {
        public double PageWidth, PageHeight, MarginTop, MarginBottom, MarginLeft, MarginRight;
        public bool ShouldPrintBackgrounds, ShouldPrintHeaderAndFooter;
    }
    public class CoreWebView2WebResourceRequest { public string Uri, Method; }
    public class CoreWebView2WebResourceResponse { public Stream Content; public int StatusCode; }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request;
        public CoreWebView2WebResourceResponse Response;
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State; }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool IsUserInitiated, Handled; }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source, WebMessageAsJson; }

    public class CoreWebView2Environment {
        /// <summary>
        /// The real CreateAsync throws WebView2RuntimeNotFoundException when no runtime is
        /// installed; this stub never throws and ignores both folders.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder) { return new CoreWebView2Environment(); }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase,
            string headers) { return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode }; }
    }

    public class CoreWebView2 {
        private readonly List<string> filters = new List<string>();
        private readonly WinForms.WebView2 view;
        internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 view) { Environment = environment; this.view = view; }
        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The real filter accepts wildcard patterns and honours the resource context; here a
        /// filter matches only the exact URI or a lone "*".
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }

        public void Navigate(string uri) {
            // The real Navigate returns at once and raises its events later; here both events fire
            // before Navigate returns.
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            CoreWebView2WebResourceResponse response = starting.Cancel ? null : PageRequest(uri, "GET");
            bool success = response != null && response.StatusCode == 200;
            if (success) {
                Source = uri;
                view.Text = new StreamReader(response.Content, Encoding.UTF8).ReadToEnd();
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        // Null where no filter takes the request: there is no network.
        public CoreWebView2WebResourceResponse PageRequest(string uri, string method) {
            if (!filters.Exists(f => f == "*" || f == uri)) return null;
            var request = new CoreWebView2WebResourceRequest { Uri = uri, Method = method };
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = request };
            WebResourceRequested?.Invoke(this, args);
            return args.Response;
        }

        public void PagePostMessage(string message) {
            var args = new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = "\"" + message + "\"" };
            WebMessageReceived?.Invoke(this, args);
        }

        public CoreWebView2NewWindowRequestedEventArgs PageOpenWindow(string uri, bool userInitiated) {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri, IsUserInitiated = userInitiated };
            NewWindowRequested?.Invoke(this, args);
            return args;
        }

        // A one-page PDF whose page size comes from the settings, in points (inches × 72).
        public Task<bool> PrintToPdfAsync(string path, CoreWebView2PrintSettings settings) {
            // The real method renders the page; this writes a blank page and ignores margins,
            // backgrounds and header and footer settings.
            string pdf = string.Format(CultureInfo.InvariantCulture, "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n"
                + "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 {0:0.##} {1:0.##}]>>endobj\n",
                settings.PageWidth * 72, settings.PageHeight * 72);
            string xref = "xref\n0 4\n0000000000 65535 f \n";
            for (int i = 1; i <= 3; i++) xref += pdf.IndexOf(i + " 0 obj").ToString("D10") + " 00000 n \n";
            File.WriteAllText(path, pdf + xref + "trailer<</Size 4/Root 1 0 R>>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            return Task.FromResult(true);
        }

        /// <summary>
        /// The real method runs the script and returns its result as JSON; this always returns
        /// "null".
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult("null"); }
    }
}
