using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class MainWindowTests
{
    [Theory]
    [InlineData("https://papertrading.example/", true)]
    [InlineData("https://PaperTrading.Example/trade?symbol=AAPL#orders", true)]
    [InlineData("http://papertrading.example/", false)]
    [InlineData("https://other.example/", false)]
    [InlineData("https://papertrading.example.evil.com/", false)]
    [InlineData("https://papertrading.example:8443/", false)]
    [InlineData("https://user@papertrading.example/", false)]
    [InlineData("/trade", false)]
    [InlineData("https://", false)]
    public void TrustedAcceptsOnlyTheLabOverDefaultHttps(string address, bool expected)
    {
        Assert.Equal(expected, MainWindow.Trusted(address));
    }

    [Theory]
    [InlineData("https://developer.microsoft.com/en-us/microsoft-edge/webview2/", true)]
    [InlineData("http://example.com/", false)]
    [InlineData("file:///C:/Windows/notepad.exe", false)]
    [InlineData("ms-settings:privacy", false)]
    [InlineData("https://user:pass@example.com/", false)]
    [InlineData("not a url", false)]
    public void ExternalAllowedAcceptsOnlyPlainHttps(string address, bool expected)
    {
        Assert.Equal(expected, MainWindow.ExternalAllowed(address));
    }

    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls) { yield return c; foreach (Control d in All(c)) yield return d; }
    }

    static void PumpUntil(Func<bool> done)
    {
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < end) Application.DoEvents();
    }

    [Fact]
    public void StartWithoutRuntimeShowsFailurePanelAndRetryShowsItAgain()
    {
        using (MainWindow window = new MainWindow())
        {
            window.Show();
            Label message = All(window).OfType<Label>().Single();
            Panel failure = (Panel)message.Parent;
            Panel content = (Panel)failure.Parent;
            ToolStripItem status = All(window).OfType<ToolStrip>().Single().Items.OfType<ToolStripLabel>().Single();
            PumpUntil(() => failure.Visible);
            Assert.Contains("WebView2 Runtime is required", message.Text);
            Assert.Contains("https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section", message.Text);
            Assert.Equal("连接未确认 / Connection unconfirmed", status.Text);

            message.Text = "";
            All(window).OfType<Button>().Single(b => b.Text == "重试 / Retry").PerformClick();
            PumpUntil(() => message.Text != "");
            Assert.Contains("WebView2 Runtime is required", message.Text);
            Assert.True(failure.Visible);
            Assert.Equal(new Control[] { failure }, content.Controls.Cast<Control>());
        }
    }
}
