/*
 * Shows one HTML page, read from a file beside the executable, in an embedded WebView2 browser
 * that answers every request itself. Once the form is shown, Initialize builds a private-mode
 * browser, locks its settings and sends each resource request to ServePage. Navigation elsewhere
 * is cancelled, new-window requests go to OpenAuthorSite, and a web message from the page makes
 * SaveReport print it to an A4 PDF. The status label stays until navigation succeeds, then the
 * browser replaces it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

internal sealed class CalculatorWindow : Form {
    private const string Page = "https://calculator.telvano.invalid/";
    private const string AuthorSite = "https://velnovio.com/";
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 view = new Microsoft.Web.WebView2.WinForms.WebView2 {
        Dock = DockStyle.Fill,
        Visible = false
    };
    private readonly Label status = new Label {
        Text = "Kanal Kaçak Testi açılıyor…",
        Dock = DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter
    };
    /// <summary>
    /// Page bytes, read once in Initialize; ServePage wraps them in a new read-only stream for each
    /// response.
    /// </summary>
    private byte[] document;
    /// <summary>
    /// True while a PDF save runs, so repeated messages from the page are dropped until the save
    /// and cleanup finish.
    /// </summary>
    private bool savingPdf;

    internal CalculatorWindow() {
        Text = "TELVANO Kanal Kaçak Testi · 1.0.2";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(1200, 820);
        MinimumSize = new System.Drawing.Size(520, 430);
        Controls.Add(view);
        Controls.Add(status);
        // Setup runs on Shown, so the status label is already on screen while the browser starts
        // asynchronously.
        Shown += Initialize;
    }

    private async void Initialize(object sender, EventArgs e) {
        Shown -= Initialize;
        try {
            document = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hesaplama.telvano"));
            string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Zalvavel Dradalin Cyrato", "TELVANO Kanal Kacak", "WebView2");
            CoreWebView2Environment browserEnvironment = await CoreWebView2Environment.CreateAsync(null, profileRoot);
            // The form may close during the await; returning avoids touching disposed controls.
            if (IsDisposed) return;
            CoreWebView2ControllerOptions options = browserEnvironment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;
            await view.EnsureCoreWebView2Async(browserEnvironment, options);
            if (IsDisposed) return;
            CoreWebView2 browser = view.CoreWebView2;
            browser.Settings.AreDevToolsEnabled = false;
            browser.Settings.AreHostObjectsAllowed = false;
            browser.Settings.IsWebMessageEnabled = true;
            browser.Settings.IsPasswordAutosaveEnabled = false;
            browser.Settings.IsGeneralAutofillEnabled = false;
            // The "*" filter with context All routes every request, subresources included, to
            // ServePage, which always sets a response.
            browser.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            browser.WebResourceRequested += ServePage;
            browser.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs args) {
                // Plain string comparison: any extra path, query or different casing cancels the
                // navigation.
                args.Cancel = args.Uri != Page;
            };
            browser.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs args) {
                args.State = CoreWebView2PermissionState.Deny;
            };
            browser.NewWindowRequested += OpenAuthorSite;
            browser.WebMessageReceived += SaveReport;
            browser.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs args) {
                if (!args.IsSuccess) {
                    status.Text = "Hesaplama ekranı yüklenemedi. Uygulamayı yeniden başlatın.";
                    return;
                }
                status.Visible = false;
                view.Visible = true;
                view.Focus();
            };
            browser.Navigate(Page);
        } catch (WebView2RuntimeNotFoundException) {
            if (!IsDisposed) status.Text = "Microsoft Edge WebView2 Runtime bulunamadı.\r\nWebView2 Runtime kurulduktan sonra uygulamayı yeniden açın.";
        } catch (Exception error) {
            if (!IsDisposed) status.Text = "Uygulama başlatılamadı.\r\n" + error.Message;
        }
    }

    private void ServePage(object sender, CoreWebView2WebResourceRequestedEventArgs args) {
        CoreWebView2 browser = (CoreWebView2)sender;
        // Anything else, such as a POST to the page or a request for another file, gets an empty
        // 404.
        if (args.Request.Uri != Page || args.Request.Method != "GET") {
            args.Response = browser.Environment.CreateWebResourceResponse(null, 404, "Not Found", "Cache-Control: no-store");
            return;
        }
        // The policy permits only inline script and style and data-URL images.
        args.Response = browser.Environment.CreateWebResourceResponse(new MemoryStream(document, false), 200, "OK",
            "Content-Type: text/html; charset=utf-8\r\n"
            + "Cache-Control: no-store\r\n"
            + "X-Content-Type-Options: nosniff\r\n"
            + "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'; frame-ancestors 'none'");
    }

    private void OpenAuthorSite(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
        // Handled is set first, so no new window is ever created; only a user-initiated request
        // for the exact author address opens the default browser.
        args.Handled = true;
        if (!args.IsUserInitiated || args.Uri != AuthorSite) return;
        try {
            Process.Start(new ProcessStartInfo(AuthorSite) { UseShellExecute = true });
        } catch (System.ComponentModel.Win32Exception) {
            MessageBox.Show(this, "Web sitesi varsayılan tarayıcıda açılamadı.", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static CoreWebView2PrintSettings A4Settings(CoreWebView2 browser) {
        CoreWebView2PrintSettings settings = browser.Environment.CreatePrintSettings();
        // A4 in inches: 210 mm / 25.4 = 8.2677 wide, 297 mm / 25.4 = 11.6929 high.
        settings.PageWidth = 8.267716535433072;
        settings.PageHeight = 11.692913385826772;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        return settings;
    }

    private async void SaveReport(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        // Only the JSON string "save-a4-report" from the page address itself starts a save.
        if (args.Source != Page || args.WebMessageAsJson != "\"save-a4-report\"" || savingPdf) return;
        savingPdf = true;
        CoreWebView2 browser = (CoreWebView2)sender;
        // Holding the error lets cleanup run first; only the first error is shown.
        Exception failure = null;
        try {
            using (SaveFileDialog dialog = new SaveFileDialog {
                Title = "A4 kanal kaçak test raporunu kaydet",
                FileName = "Kanal-Kacak-Test-Raporu.pdf",
                Filter = "PDF dosyası (*.pdf)|*.pdf",
                DefaultExt = "pdf",
                AddExtension = true,
                OverwritePrompt = true,
                RestoreDirectory = true
            }) {
                // Cancelling the dialog skips printing without an error; a false result from
                // PrintToPdfAsync becomes an IOException.
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    if (!await browser.PrintToPdfAsync(dialog.FileName, A4Settings(browser)))
                        throw new IOException("PDF dosyası oluşturulamadı.");
                }
            }
        } catch (Exception error) {
            failure = error;
        }
        try {
            try {
                // Runs whether printing succeeded, failed or was cancelled; a cleanup error is
                // reported only when nothing failed before.
                if (!IsDisposed) await browser.ExecuteScriptAsync("document.body.classList.remove('telvano-leak-report-print')");
            } catch (InvalidOperationException cleanupError) {
                if (failure == null) failure = cleanupError;
            }
        } finally {
            // Clears the flag even if cleanup throws another exception type.
            savingPdf = false;
        }
        if (failure != null && !IsDisposed) MessageBox.Show(this, failure.Message, Text,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
