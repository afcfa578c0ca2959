/*
 * Starts the client: unhandled exceptions go to the log, and the first link-like argument is
 * picked from the command line. SingleInstance makes a second launch forward its arguments to the
 * running copy and exit. The first copy listens for forwarded arguments, registers the link
 * scheme, then creates and shows MainWindow with the initial link. The instance lock is disposed
 * on exit. Forwarded links arrive on the pipe thread and reach the window only through the
 * dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace BrivoDor.Win7
{
    public partial class App : Application
    {
        private SingleInstance _instance;
        private MainWindow _window;
        /// <summary>
        /// Holds a forwarded link that arrived while _window was still null; OnStartup hands it to
        /// the window right after showing it.
        /// </summary>
        private string _pendingDeepLink;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                AppLog.Write("fatal: " + (args.ExceptionObject as Exception));
            };

            var initialArgs = e.Args;
            var firstUrl = FirstUrl(initialArgs);

            // Acquire runs before any window is created, so a secondary process can forward and
            // exit without showing UI.
            _instance = SingleInstance.Acquire();
            if (_instance.IsSecondary)
            {
                // 已有实例:把参数转发过去,自己直接退出。
                _instance.Forward(initialArgs);
                Shutdown(0);
                return;
            }

            // This handler runs on the pipe server's background thread, so all window access is
            // queued through Dispatcher.BeginInvoke.
            _instance.UrlReceived += args =>
            {
                var url = FirstUrl(args);
                if (string.IsNullOrEmpty(url)) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_window != null) _window.NavigateTo(url);
                    else _pendingDeepLink = url;
                }), DispatcherPriority.Normal);
            };

            ProtocolRegistrar.RegisterBestEffort();

            _window = new MainWindow(firstUrl);
            MainWindow = _window;
            _window.Show();

            if (!string.IsNullOrEmpty(_pendingDeepLink))
            {
                _window.NavigateTo(_pendingDeepLink);
                _pendingDeepLink = null;
            }
        }

        private static string FirstUrl(string[] args)
        {
            if (args == null) return null;
            foreach (var arg in args)
            {
                var text = (arg ?? "").Trim().Trim('"');
                if (text.Length == 0) continue;
                if (text.StartsWith("nordelix://", StringComparison.OrdinalIgnoreCase)
                    || text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return text;
                }
            }
            return null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { _instance?.Dispose(); } catch { }
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            AppLog.Write("dispatcher-unhandled: " + e.Exception);
            // Marking the exception handled keeps the app running after a UI-thread failure; the
            // box shows the message and the log path.
            e.Handled = true;
            MessageBox.Show(
                "程序遇到一个内部错误,已记录日志。\r\n\r\n" + e.Exception.Message + "\r\n\r\n日志:" + AppLog.LogFile,
                "小统智学",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
