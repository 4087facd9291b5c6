using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class CalculatorWindowTests {
    // The window as Program.Main shows it, once its message loop has run Initialize.
    private static CalculatorWindow Start() {
        var window = new CalculatorWindow();
        window.Show();
        for (int i = 0; i < 20; i++) Application.DoEvents();
        return window;
    }

    private static Label Status(Form window) { return window.Controls.OfType<Label>().Single(); }
    private static WebView2 View(Form window) { return window.Controls.OfType<WebView2>().Single(); }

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
        try {
            using (CalculatorWindow window = Start()) Assert.Matches("^Uygulama başlatılamadı.\r\n.*hesaplama.telvano", Status(window).Text);
        } finally {
            File.Move(file + ".moved", file);
        }
    }
}
