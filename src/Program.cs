/*
 * Runs a single-instance Windows Forms shell that hosts the paper-trading site in a WebView2
 * control. Main holds a named mutex for the process lifetime and starts MainWindow. When the
 * window is shown, Initialize creates the browser and wires its event handlers. Those handlers
 * keep top-level navigation, frames and downloads on the single host accepted by Trusted.
 * User-initiated links to other https hosts go to the system browser, and load or process failures
 * swap in an overlay panel whose Retry button either rebuilds the browser or returns to Home.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [STAThread]
    static void Main()
    {
        bool created;
        // The mutex is requested as initially owned, and the using block keeps it alive until
        // Application.Run returns. A second launch therefore sees created as false while the first
        // window is open.
        using (new System.Threading.Mutex(true, @"Local\DraroTor.Desktop", out created))
        {
            if (!created)
            {
                MessageBox.Show("KK市场实验室已打开，请查看任务栏。\nKK Lab is already open. Check the taskbar.");
                return;
            }
            // DPI awareness has to be set before any window is created, so it comes ahead of the
            // form constructor.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow());
        }
    }
}

internal sealed class MainWindow : Form
{
    const string Home = "https://papertrading.example/?source=windows#overview";
    const string RuntimeUrl = "https://developer.microsoft.com/en-us/microsoft-edge/webview2/#download-section";
    WebView2 web;
    readonly Panel failure;
    readonly Label message;
    readonly Button retry;
    readonly ToolStripLabel status;
    bool initializing;
    /// <summary>
    /// Holds the ids of top-level navigations that NavigationStarting cancelled, so their later
    /// NavigationCompleted event (which reports failure) does not show the error overlay.
    /// </summary>
    readonly System.Collections.Generic.HashSet<ulong> cancelledNavigations = new System.Collections.Generic.HashSet<ulong>();

    internal MainWindow()
    {
        failure = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(7, 16, 15) };
        message = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 12f) };
        retry = new Button { Text = "重试 / Retry", AutoSize = true };
        status = new ToolStripLabel("papertrading.example");
        Text = "KK市场实验室";
        Width = 1320; Height = 880;
        MinimumSize = new Size(680, 480);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 16, 15);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ToolStrip nav = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.FromArgb(13, 29, 24), ForeColor = Color.FromArgb(220, 238, 228), Padding = new Padding(8, 5, 8, 5) };
        ToolStripButton back = new ToolStripButton("返回 / Back");
        back.Click += delegate { if (web != null && web.CanGoBack) web.GoBack(); };
        ToolStripButton refresh = new ToolStripButton("刷新 / Reload");
        refresh.Click += delegate {
            if (web != null && web.CoreWebView2 != null && MessageBox.Show("重新加载页面？未提交的输入可能丢失。\nReload? Unsaved input may be lost.", "KK Lab", MessageBoxButtons.OKCancel) == DialogResult.OK) web.Reload();
        };
        ToolStripButton browser = new ToolStripButton("浏览器 / Browser");
        browser.Click += delegate { OpenExternal(web != null && web.Source != null && Trusted(web.Source.AbsoluteUri) ? web.Source.AbsoluteUri : Home); };
        ToolStripButton about = new ToolStripButton("关于 / About");
        about.Click += delegate { MessageBox.Show("KK Lab 1.0.0\npapertrading.example\n\n模拟交易客户端。后台由现有服务器执行。\nPaper trading client. Existing VPS tasks run independently.\n\n网页自动使用已发布版本；安装壳升级请到网站下载。\nDownload future desktop package updates from the website.", "KK Lab"); };
        nav.Items.AddRange(new ToolStripItem[] { back, refresh, browser, about, new ToolStripSeparator(), status });
        Panel content = new Panel { Dock = DockStyle.Fill }; Controls.Add(content); Controls.Add(nav);
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(20) };
        // Rebuilds the browser only when no core exists yet (for example after a missing runtime).
        // Otherwise it just reloads Home in the existing core, as after a process failure.
        retry.Click += async delegate {
            if (web == null || web.CoreWebView2 == null) await Initialize(content);
            else web.CoreWebView2.Navigate(Home);
        };
        Button other = new Button { Text = "用浏览器打开 / Open browser", AutoSize = true };
        other.Click += delegate { OpenExternal(Home); };
        buttons.Controls.Add(retry); buttons.Controls.Add(other);
        failure.Controls.Add(message); failure.Controls.Add(buttons); content.Controls.Add(failure);
        // Initialization waits for Shown so the window is already visible when failures have to be
        // displayed.
        Shown += async delegate { await Initialize(content); };
        FormClosed += delegate { if (web != null) web.Dispose(); };
    }

    /// <summary>
    /// Accepts only absolute https URLs on the exact home host, compared case-insensitively, on the
    /// default port 443 and with no user info. A URL with an explicit port such as 8443, or with
    /// the http scheme, returns false.
    /// </summary>
    internal static bool Trusted(string address)
    {
        Uri u; return Uri.TryCreate(address, UriKind.Absolute, out u) && u.Scheme == "https" && u.Host.Equals("papertrading.example", StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo);
    }
    /// <summary>
    /// Looser than Trusted: any absolute https URL with a host and no user info may be handed to
    /// the system browser.
    /// </summary>
    internal static bool ExternalAllowed(string address)
    {
        Uri u; return Uri.TryCreate(address, UriKind.Absolute, out u) && u.Scheme == "https" && !string.IsNullOrEmpty(u.Host) && string.IsNullOrEmpty(u.UserInfo);
    }
    static void OpenExternal(string address)
    {
        if (!ExternalAllowed(address)) return;
        // UseShellExecute lets the shell pick the default browser for the URL. Any failure to
        // launch is reported in a message box instead of being thrown.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch { MessageBox.Show("无法打开浏览器。请手动访问 papertrading.example。\nCould not open your browser."); }
    }
    void Fail(string text)
    {
        message.Text = text;
        failure.Visible = true;
        // The failure panel shares the content panel with the WebView2, so it must be brought to
        // the front to cover it.
        failure.BringToFront();
        status.Text = "连接未确认 / Connection unconfirmed";
    }
    async Task Initialize(Panel content)
    {
        // Guards against the Shown handler and a Retry click running at the same time. Both run on
        // the UI thread, so a plain bool is enough.
        if (initializing) return;
        initializing = true;
        failure.Visible = false;
        status.Text = "正在加载 / Loading";
        try
        {
            if (web == null || web.CoreWebView2 == null)
            {
                // The user data folder sits under local application data, so cookies and storage
                // persist between runs.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroTor", "WebView2", "Runtime-1.0.4");
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--disable-features=AutofillServerCommunication,AutofillEnableAccountWalletStorage,OptimizationGuideModelDownloading,OptimizationHints");
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder, options);
                // If an earlier attempt created the control but failed to get a core, the same
                // control is reused rather than added twice.
                if (web == null)
                {
                    web = new WebView2 { Dock = DockStyle.Fill, AllowExternalDrop = false };
                    // The browser goes to the back so the failure overlay stays on top whenever it
                    // becomes visible.
                    content.Controls.Add(web); web.SendToBack(); failure.BringToFront();
                }
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 native = web.CoreWebView2;
                native.Settings.AreDevToolsEnabled = false;
                native.Settings.AreDefaultContextMenusEnabled = true;
                native.Settings.IsPinchZoomEnabled = false;
                native.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // The handlers are attached only inside this block, which runs while CoreWebView2
                // is null, so later retries do not attach them twice.
                native.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                native.ServerCertificateErrorDetected += delegate(object s, CoreWebView2ServerCertificateErrorDetectedEventArgs e) { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
                native.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    if (!Trusted(e.Uri))
                    {
                        // A cancelled navigation still raises NavigationCompleted. Recording its
                        // id here lets that handler skip it.
                        cancelledNavigations.Add(e.NavigationId);
                        e.Cancel = true;
                        // Only user-initiated navigations open externally, so script redirects to
                        // other hosts are dropped silently.
                        if (e.IsUserInitiated) OpenExternal(e.Uri);
                        return;
                    }
                    failure.Visible = false; status.Text = "连接中 / Connecting";
                };
                // Frame navigations are cancelled without bookkeeping because NavigationCompleted
                // here only reports top-level navigations.
                native.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!Trusted(e.Uri)) e.Cancel = true; };
                native.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) {
                    // Remove returns true once per recorded id, which both suppresses the overlay
                    // and keeps the set from growing.
                    if (cancelledNavigations.Remove(e.NavigationId)) return;
                    if (!e.IsSuccess) { Fail("暂时无法加载实验室，请检查网络后重试。\n后台运行状态暂时无法确认。\n\nCannot load the lab. Check your connection and retry.\nServer execution status is unconfirmed."); return; }
                    failure.Visible = false; status.Text = "papertrading.example";
                };
                // Marking the request handled stops WebView2 from opening its own popup window,
                // whether or not the URL is opened externally.
                native.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (e.IsUserInitiated) OpenExternal(e.Uri); };
                native.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) {
                    string source = e.DownloadOperation.Uri;
                    // Downloads pass either on a Trusted URL or as blob URLs created by a page on
                    // the home origin. The prefix check is ordinal and therefore case-sensitive.
                    if (!Trusted(source) && !source.StartsWith("blob:https://papertrading.example/", StringComparison.Ordinal)) e.Cancel = true;
                };
                native.ProcessFailed += delegate { Fail("页面进程已退出，请重新打开应用。\nThe page process stopped. Please reopen the app."); };
                web.CoreWebView2.Navigate(Home);
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Fail("需要 Microsoft WebView2 Runtime。\n\n" + RuntimeUrl + "\n\n应用不会将账户信息发送到该页面。\nWebView2 Runtime is required. Install it, then reopen KK Lab.");
        }
        catch (Exception exception)
        {
            // When a debugger is attached, the exception type name is added to the message to help
            // diagnosis. Users only see the generic text.
            Fail("暂时无法打开实验室" + (Debugger.IsAttached ? "：" + exception.GetType().Name : ""));
        }
        finally { initializing = false; }
    }
}
