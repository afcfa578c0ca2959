/*
 * Holds the fixed hosts, product identifiers and per-user folder locations, plus helpers that turn
 * raw links into navigable URLs and decide which hosts stay in the embedded browser. MainWindow
 * calls NormalizeUrl before each in-app navigation and external launch. It uses IsInternalHost to
 * split in-window from system-browser navigation, and FindWebView2RuntimeFolder when building the
 * browser environment. The browser data folder and the log folder share one per-user folder under
 * local app data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace BrivoDor.Win7
{
    internal static class AppConfig
    {
        public const string ProductName = "小统智学";

        public const string MeetingBaseUrl = "https://v.meeting-host.example";
        public const string PublicBaseUrl = "https://vbizserver.meeting-host.example";
        public const string PortalUrl = "https://v.meeting-host.example/meeting";
        public const string DownloadPageUrl = "https://release.meeting-host.example/demo/";
        public const string UpdateManifestUrl = "https://release.meeting-host.example/demo/latest.json";

        public const string PlatformKey = "windows7";
        public const string WebView2RuntimeDirName = "WebView2Runtime";

        public static string BaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// 版本优先取程序集的 AssemblyFileVersion,取不到时回退到程序集版本。
        /// </summary>
        public static string Version
        {
            // Recomputed on each read; if the file version is blank or reading it throws, the
            // assembly version is used, and "0.0.0" only when that is null.
            get
            {
                try
                {
                    var location = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(location))
                    {
                        var info = FileVersionInfo.GetVersionInfo(location);
                        var fileVersion = info.FileVersion;
                        if (!string.IsNullOrWhiteSpace(fileVersion))
                        {
                            return fileVersion.Trim();
                        }
                    }
                }
                catch { }
                var fallback = Assembly.GetExecutingAssembly().GetName().Version;
                return fallback != null ? fallback.ToString() : "0.0.0";
            }
        }

        public static string UserDataFolder
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "小统智学Win7", "WebView2");
            }
        }

        public static string LogFolder
        {
            get
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "小统智学Win7", "logs");
            }
        }

        /// <summary>
        /// 返回一个可用来初始化 WebView2 的"固定版本 Runtime"目录。
        /// 找不到则返回 null,WebView2 会回退到系统 Evergreen 安装。
        /// </summary>
        public static string FindWebView2RuntimeFolder()
        {
            // Candidates are tried in this order and the first folder holding msedgewebview2.exe
            // wins, so the bundled runtime folder itself beats its version-named subfolder and the
            // alternate WebView2 folders.
            var candidates = new[]
            {
                Path.Combine(BaseDirectory, WebView2RuntimeDirName),
                Path.Combine(BaseDirectory, WebView2RuntimeDirName, "109.0.1518.140"),
                Path.Combine(BaseDirectory, "WebView2", "109.0.1518.140"),
                Path.Combine(BaseDirectory, "WebView2"),
            };

            foreach (var folder in candidates)
            {
                // Errors on one candidate are swallowed so an unreadable folder does not stop the
                // search.
                try
                {
                    if (!Directory.Exists(folder)) continue;
                    // 固定版本 runtime 的特征:同目录下有 msedgewebview2.exe
                    if (File.Exists(Path.Combine(folder, "msedgewebview2.exe")))
                    {
                        return folder;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// 把 nordelix:// 短链/长链规整为真实 https URL。
        /// </summary>
        public static string NormalizeUrl(string raw)
        {
            // Returns null for blank input and for any scheme other than http, https and nordelix;
            // callers treat null as blocked or fall back to the portal.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var value = raw.Trim().Trim('"');

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            if (!value.StartsWith("nordelix://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var path = value.Substring("nordelix://".Length).TrimStart('/');
            if (path.Length == 0) return PortalUrl;

            if (path.StartsWith("m/", StringComparison.OrdinalIgnoreCase))
            {
                return "https://v.meeting-host.example/" + path;
            }
            if (path.StartsWith("s/", StringComparison.OrdinalIgnoreCase))
            {
                return "https://vbizserver.meeting-host.example/" + path;
            }
            if (path.StartsWith("meeting", StringComparison.OrdinalIgnoreCase))
            {
                return "https://v.meeting-host.example/" + path;
            }
            if (path.StartsWith("replay", StringComparison.OrdinalIgnoreCase))
            {
                return "https://v.meeting-host.example/" + path;
            }
            if (char.IsDigit(path[0]))
            {
                return "https://v.meeting-host.example/m/" + path;
            }
            return "https://v.meeting-host.example/" + path;
        }

        public static bool IsInternalHost(string url)
        {
            Uri uri;
            // Relative or unparsable strings count as external. Only an exact, case-insensitive
            // match of the two configured hosts is internal, so their subdomains are external, and
            // a port does not change the result.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            var host = uri.Host ?? "";
            return host.Equals("v.meeting-host.example", StringComparison.OrdinalIgnoreCase)
                || host.Equals("vbizserver.meeting-host.example", StringComparison.OrdinalIgnoreCase);
        }
    }
}
