/*
 * Drives CalculatorWindow on top of the WebView2 stub, with the tests playing the page through its
 * Page* methods, and checks the window's title, size, offline serving, error text, PDF saving and
 * link handling. Start shows a window and pumps its messages so it can set itself up without
 * Application.Run. Dialogs and message boxes block the test thread, so Answer clicks through them
 * from a timer that ticks inside their modal loops. The tests share hesaplama.telvano in the base
 * directory; one test moves it away and always moves it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class CalculatorWindowTests {
    // The window as Program.Main shows it, once its message loop has run Initialize.
    private static CalculatorWindow Start() {
        var window = new CalculatorWindow();
        window.Show();
        // Show returns before queued work runs; twenty DoEvents passes let it finish, and the stub
        // navigates synchronously, so nothing else needs waiting for.
        for (int i = 0; i < 20; i++) Application.DoEvents();
        return window;
    }

    /// <summary>
    /// Single throws on zero or several matches, so these lookups also check that the window holds
    /// exactly one label and one view.
    /// </summary>
    private static Label Status(Form window) { return window.Controls.OfType<Label>().Single(); }
    private static WebView2 View(Form window) { return window.Controls.OfType<WebView2>().Single(); }

    // Answers each dialog or message box that opens, from inside its modal loop.
    private static Timer Answer(Action<Form> answer) {
        // A WinForms timer ticks on the UI thread even inside ShowDialog or MessageBox, and it
        // keeps ticking until the using block disposes it.
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate {
            // The last modal form is the one opened most recently; a tick with no modal form open
            // does nothing.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog != null) answer(dialog);
        };
        timer.Start();
        return timer;
    }

    private static void Click(Form dialog, string button) { dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick(); }

    [Fact]
    public void StartShowsTheBundledPage() {
        using (CalculatorWindow window = Start()) {
            Assert.Equal("TELVANO Kanal Kaçak Testi · 1.0.2", window.Text);
            Assert.Equal(new System.Drawing.Size(1200, 820), window.ClientSize);
            Assert.True(View(window).Visible && !Status(window).Visible);
            Assert.Contains("<title>TELVANO Kanal Kaçak Testi</title>", View(window).Text);
        }
    }

    [Fact]
    public void OnlyTheBundledPageIsServedOffline() {
        const string page = "https://calculator.telvano.invalid/";
        using (CalculatorWindow window = Start()) {
            CoreWebView2 browser = View(window).CoreWebView2;
            Assert.Equal(404, browser.PageRequest(page, "POST").StatusCode);
            Assert.Equal(404, browser.PageRequest(page + "logo.png", "GET").StatusCode);
            bool cancelled = false;
            // This handler is added after the window's, so it reads Cancel only after the window
            // has set it.
            browser.NavigationStarting += (sender, args) => cancelled = args.Cancel;
            browser.Navigate("https://example.com/");
            Assert.True(cancelled);
            Assert.StartsWith("Hesaplama ekranı yüklenemedi.", Status(window).Text);
        }
    }

    [Fact]
    public void MissingPageFileShowsTheError() {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hesaplama.telvano");
        File.Move(file, file + ".moved");
        // The finally puts the file back even when the assertion fails, so later tests still find
        // it.
        try {
            using (CalculatorWindow window = Start()) Assert.Matches("^Uygulama başlatılamadı.\r\n.*hesaplama.telvano", Status(window).Text);
        } finally {
            File.Move(file + ".moved", file);
        }
    }

    [Fact]
    public void SaveWritesAnA4PdfReport() {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var dialogs = new HashSet<Form>();
        using (CalculatorWindow window = Start()) {
            CoreWebView2 browser = View(window).CoreWebView2;
            using (Answer(dialog => {
                // A second request while the dialog is open is ignored.
                if (dialogs.Add(dialog) && dialogs.Count == 1) window.BeginInvoke((Action)(() => browser.PagePostMessage("save-a4-report")));
                else Click(dialog, "Cancel");
            })) browser.PagePostMessage("save-a4-report");
            Assert.Equal("A4 kanal kaçak test raporunu kaydet", dialogs.Single().Text);
            using (Answer(dialog => {
                ComboBox name = dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "Kanal-Kacak-Test-Raporu.pdf");
                // Prefixing the default name with the temp folder sends the file there.
                name.Text = Path.Combine(folder, name.Text);
                Click(dialog, "Save");
            })) browser.PagePostMessage("save-a4-report");
            // A4 is 210 × 297 mm, or about 8.2677 × 11.6929 inches; the stub multiplies by 72 and
            // formats with 0.##, which gives 595.28 × 841.89.
            Assert.Matches(@"^%PDF-(.|\n)*/MediaBox\[0 0 595.28 841.89\]", File.ReadAllText(Directory.GetFiles(folder).Single()));
            // Any other message must open no dialog; one that did would join the set and break
            // Assert.Single.
            using (Answer(dialog => { dialogs.Add(dialog); Click(dialog, "Cancel"); })) browser.PagePostMessage("other");
            Assert.Single(dialogs);
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void OnlyTheUsersRequestForTheAuthorSiteGoesToTheShell() {
        var boxes = new List<object>();
        using (CalculatorWindow window = Start())
        using (Answer(box => {
            // The text is read from Mono's private msgbox_text field, so this test needs Mono's
            // MessageBox form.
            boxes.Add(box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            Click(box, "OK");
        })) {
            CoreWebView2 browser = View(window).CoreWebView2;
            // A window opened without a user action, or for another site, is marked Handled and
            // shows no box.
            Assert.True(browser.PageOpenWindow("https://velnovio.com/", false).Handled);
            Assert.True(browser.PageOpenWindow("https://example.com/", true).Handled);
            Assert.Empty(boxes);
            // Mono here has no browser to hand the URL to.
            Assert.True(browser.PageOpenWindow("https://velnovio.com/", true).Handled);
            Assert.Equal(new object[] { "Web sitesi varsayılan tarayıcıda açılamadı." }, boxes);
        }
    }
}
