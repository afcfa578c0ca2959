/*
 * Hosts the embedded browser and its loading and error overlays. On Loaded it builds a WebView2
 * environment from the bundled runtime if found, the per-user data folder and extra browser
 * switches. It then applies settings and handlers, navigates to the pending, initial or portal
 * URL, and starts an update check. Navigation is filtered: configured hosts load in the window,
 * custom-scheme links are rewritten through NormalizeUrl, other hosts open in the system browser.
 * Links arriving before the core exists wait in _pendingUrl.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace BrivoDor.Win7
{
    public partial class MainWindow : Window
    {
        private readonly string _initialUrl;
        private CoreWebView2 _core;
        /// <summary>
        /// Blocks re-entry while the async initialization is awaiting, for example when Retry is
        /// clicked during startup.
        /// </summary>
        private bool _initializing;
        /// <summary>
        /// Set by NavigateTo while _core is null and read when initialization completes, so only
        /// the last early link is opened.
        /// </summary>
        private string _pendingUrl;

        public MainWindow(string initialUrl)
        {
            InitializeComponent();
            _initialUrl = initialUrl;
            VersionText.Text = "Win7 兼容版 " + AppConfig.Version;
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
            if (_initializing) return;
            _initializing = true;
            ShowLoading();
            HideError();

            try
            {
                // Win7 上需要显式打开 TLS 1.2,否则无法握手 https.
                // The flag is OR-ed in so protocols that were already enabled stay enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                var options = new CoreWebView2EnvironmentOptions();
                // 放开自动播放策略
                options.AdditionalBrowserArguments =
                    "--autoplay-policy=no-user-gesture-required " +
                    "--disable-features=msWebOOUI,msPdfOOUI " +
                    "--auto-select-desktop-capture-source=\"Entire screen\"";

                var runtimeFolder = AppConfig.FindWebView2RuntimeFolder();
                AppLog.Write("webview2 init: runtime=" + (runtimeFolder ?? "(evergreen)") + " userData=" + AppConfig.UserDataFolder);

                // Both awaits must finish before Web.CoreWebView2 is usable; a missing runtime
                // surfaces as WebView2RuntimeNotFoundException below.
                var environment = await CoreWebView2Environment.CreateAsync(runtimeFolder, AppConfig.UserDataFolder, options);
                await Web.EnsureCoreWebView2Async(environment);

                _core = Web.CoreWebView2;
                AppLog.Write("webview2 version: " + _core.Environment.BrowserVersionString + " runtime=" + (runtimeFolder ?? "(evergreen)"));
                ConfigureCore(_core);

                // A link forwarded during initialization beats the command-line link, which beats
                // the portal.
                var startUrl = _pendingUrl ?? _initialUrl ?? AppConfig.PortalUrl;
                NavigateTo(startUrl);

                // 检查更新(非阻塞),有新版才提示。
                CheckUpdateAsync();
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                AppLog.Write("webview2 runtime missing: " + ex);
                ShowError("安装不完整:缺少随包的 WebView2 运行时",
                    "本安装包自带 WebView2 Runtime 109(应位于安装目录的 WebView2Runtime\\ 下)。\r\n" +
                    "请重新运行「小统智学 Win7 兼容版」安装程序修复;\r\n" +
                    "若安装包被杀软隔离,请先从隔离区恢复再重装。\r\n\r\n" +
                    "错误:" + ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Write("webview2 init failed: " + ex);
                ShowError("浏览器内核启动失败", ex.Message);
            }
            finally
            {
                // Cleared even after a failure so Retry or Reload can start initialization again.
                _initializing = false;
            }
        }

        private void ConfigureCore(CoreWebView2 core)
        {
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = true;

            // 注入客户端标识,便于服务端识别
            try
            {
                var current = core.Settings.UserAgent ?? "";
                // The marker check keeps the suffix from being appended again when the user agent
                // already carries it.
                if (current.IndexOf("NordeLixMeetingWindows", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    var os = Environment.OSVersion.Version;
                    core.Settings.UserAgent = current.TrimEnd() + " NordeLixMeetingWindows/" + AppConfig.Version
                        + " (Windows " + os + "; Win7 x64)";
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("user-agent: " + ex.Message);
            }

            core.PermissionRequested += OnPermissionRequested;
            core.NewWindowRequested += OnNewWindowRequested;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.ProcessFailed += OnProcessFailed;
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // 会议需要麦克风/摄像头/剪贴板读取,放行;其它权限拒绝。
            switch (e.PermissionKind)
            {
                case CoreWebView2PermissionKind.Microphone:
                case CoreWebView2PermissionKind.Camera:
                case CoreWebView2PermissionKind.ClipboardRead:
                    e.State = CoreWebView2PermissionState.Allow;
                    break;
                default:
                    e.State = CoreWebView2PermissionState.Deny;
                    break;
            }
            // Handled is set for every kind, so the chosen state is applied without the default
            // permission prompt.
            e.Handled = true;
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // No popup window is created: internal links load in this window and all others go to
            // OpenExternal.
            e.Handled = true;
            var uri = e.Uri ?? "";
            if (AppConfig.IsInternalHost(uri))
            {
                NavigateTo(uri);
            }
            else
            {
                OpenExternal(uri);
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            var uri = e.Uri ?? "";
            // Custom-scheme links are cancelled and re-issued through NavigateTo, which rewrites
            // them to https; the new navigation passes through this handler again as an internal
            // URL.
            if (uri.StartsWith("nordelix://", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                NavigateTo(uri);
                return;
            }
            // Example: a link to an unrelated https site is cancelled here and opened in the
            // system browser, so the window stays on its current page.
            if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (!AppConfig.IsInternalHost(uri))
                {
                    e.Cancel = true;
                    OpenExternal(uri);
                    return;
                }
                // 仅在真正开始加载时显示加载层(数据 URL / about:blank 不算)。
                ShowLoading();
                HideError();
            }
            else if (uri == "about:blank")
            {
                // 初始空白页,不动加载层
            }
            else
            {
                // javascript: 等其它协议拦截
                e.Cancel = true;
            }
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The loading layer is hidden after both success and failure; a failure then shows the
            // error panel with the WebErrorStatus name, except a cancelled navigation (an outside
            // or custom-scheme link cancelled in OnNavigationStarting), which leaves the page loaded.
            HideLoading();
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                ShowError("页面加载失败",
                    "错误码:" + e.WebErrorStatus + "\r\n" +
                    "请检查网络/系统时间/根证书,或点「重试」。");
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            AppLog.Write("webview2 process failed: " + e.ProcessFailedKind);
            // Only a browser-process exit shows the error panel; other failure kinds are just
            // logged.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                ShowError("浏览器内核已退出", "请点「重试」重新加载;若反复出现,请退出后重新打开客户端。");
            }
        }

        public void NavigateTo(string raw)
        {
            // Input that NormalizeUrl rejects, including null, falls back to the portal instead of
            // failing.
            var url = AppConfig.NormalizeUrl(raw) ?? AppConfig.PortalUrl;
            // Before initialization there is no core to navigate, so the URL is parked for
            // InitializeWebView to pick up.
            if (_core == null)
            {
                _pendingUrl = url;
                AppLog.Write("navigate pending (core null): " + url);
                return;
            }
            try
            {
                HideError();
                ShowLoading();
                _core.Navigate(url);
            }
            catch (Exception ex)
            {
                AppLog.Write("navigate: " + ex.Message);
                ShowError("无法打开页面", ex.Message);
            }
        }

        private async System.Threading.Tasks.Task CheckUpdateAsync()
        {
            // ConfigureAwait(false) resumes off the UI thread, so the prompt is marshalled back
            // with Dispatcher.Invoke; a null result shows nothing.
            var info = await UpdateChecker.CheckAsync(AppConfig.Version).ConfigureAwait(false);
            if (info == null) return;
            Dispatcher.Invoke(() =>
            {
                var answer = MessageBox.Show(
                    "发现 Win7 兼容版新版本 " + info.Version + "(当前 " + AppConfig.Version + ")。\r\n\r\n" +
                    "是否打开下载页?",
                    "检查更新",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes)
                {
                    OpenExternal(info.Url);
                }
            });
        }

        private void Home_Click(object sender, RoutedEventArgs e)
        {
            NavigateTo(AppConfig.PortalUrl);
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            // Without a core, for example after a failed initialization, reloading means retrying
            // initialization.
            if (_core != null)
            {
                ShowLoading();
                HideError();
                _core.Reload();
            }
            else
            {
                InitializeWebView();
            }
        }

        private void OpenDownload_Click(object sender, RoutedEventArgs e)
        {
            OpenExternal(AppConfig.DownloadPageUrl);
        }

        private void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(AppLog.LogFile);
                MessageBox.Show("日志路径已复制:\r\n" + AppLog.LogFile, "小统智学", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败:" + ex.Message + "\r\n\r\n日志:" + AppLog.LogFile, "小统智学", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var runtime = "";
            try
            {
                if (_core != null) runtime = _core.Environment.BrowserVersionString;
            }
            catch { }

            MessageBox.Show(
                "小统智学 Windows 7 兼容版\r\n\r\n" +
                "客户端版本:" + AppConfig.Version + "\r\n" +
                "WebView2 内核:" + (string.IsNullOrEmpty(runtime) ? "未知" : runtime) + "\r\n" +
                "系统:" + Environment.OSVersion.VersionString + "\r\n" +
                "日志:" + AppLog.LogFile,
                "关于",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (_core != null)
            {
                ShowLoading();
                _core.Reload();
            }
            else
            {
                InitializeWebView();
            }
        }

        private void ShowLoading()
        {
            LoadingPanel.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string title, string detail)
        {
            ErrorTitle.Text = title;
            ErrorDetail.Text = detail + "\r\n\r\n日志:" + AppLog.LogFile;
            ErrorPanel.Visibility = Visibility.Visible;
            // Showing an error also hides the loading layer so it does not cover the error.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }

        private void HideError()
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        private static void OpenExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // External launches also pass through NormalizeUrl, so only http, https and
                // custom-scheme links reach the shell; anything else is logged and dropped.
                var target = AppConfig.NormalizeUrl(url);
                if (target == null)
                {
                    AppLog.Write("open external blocked: url=" + url);
                    return;
                }
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                AppLog.Write("open external: " + ex.Message + " url=" + url);
            }
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Releases the browser control as the window closes; errors here are ignored.
                Web.Dispose();
            }
            catch { }
        }
    }
}
