/*
 * Checks three AppConfig helpers against fixed inputs: turning command-line links into web
 * addresses, matching internal hosts, and locating a WebView2 runtime folder. The last test
 * creates and deletes real folders under the application base directory.
 */
using System;
using System.IO;
using Xunit;

namespace BrivoDor.Win7.Tests
{
    public class AppConfigTests
    {
        [Fact]
        public void NormalizeUrl_RewritesSchemeLinksAndRejectsOthers()
        {
            // A scheme link with nothing after the scheme gives the portal address. An "m/" path
            // or a bare number goes to one host and an "s/" path to another. The scheme is matched
            // without regard to case.
            Assert.Equal(AppConfig.PortalUrl, AppConfig.NormalizeUrl("nordelix://"));
            Assert.Equal("https://v.meeting-host.example/m/abc", AppConfig.NormalizeUrl("nordelix://m/abc"));
            Assert.Equal("https://v.meeting-host.example/m/123456", AppConfig.NormalizeUrl("nordelix://123456"));
            Assert.Equal("https://vbizserver.meeting-host.example/s/xyz", AppConfig.NormalizeUrl("NORDELIX://s/xyz"));
            // Surrounding spaces and quotes are stripped, and an https address is then returned
            // unchanged.
            Assert.Equal("https://example.org/a", AppConfig.NormalizeUrl("  \"https://example.org/a\" "));
            Assert.Null(AppConfig.NormalizeUrl("   "));
            Assert.Null(AppConfig.NormalizeUrl("javascript:alert(1)"));
        }

        [Fact]
        public void IsInternalHost_MatchesOnlyTheConfiguredHosts()
        {
            Assert.True(AppConfig.IsInternalHost("https://v.meeting-host.example/meeting"));
            Assert.True(AppConfig.IsInternalHost("https://VBIZSERVER.meeting-host.example:8443/s/1"));
            // A subdomain of a configured host does not match, while port and letter case are
            // ignored. A relative path has no host, so it fails.
            Assert.False(AppConfig.IsInternalHost("https://x.v.meeting-host.example/"));
            Assert.False(AppConfig.IsInternalHost("/meeting"));
        }

        [Fact]
        public void FindWebView2RuntimeFolder_PrefersTheBundledFolder()
        {
            var bundled = Path.Combine(AppConfig.BaseDirectory, AppConfig.WebView2RuntimeDirName);
            var versioned = Path.Combine(bundled, "109.0.1518.140");
            try
            {
                // No bundled folder exists yet, so null is expected.
                Assert.Null(AppConfig.FindWebView2RuntimeFolder());

                Directory.CreateDirectory(versioned);
                File.WriteAllText(Path.Combine(versioned, "msedgewebview2.exe"), "");
                // With the executable only in a versioned subfolder, that subfolder is returned.
                Assert.Equal(versioned, AppConfig.FindWebView2RuntimeFolder());

                File.WriteAllText(Path.Combine(bundled, "msedgewebview2.exe"), "");
                // Once the executable also sits directly in the bundled folder, that folder is
                // preferred over the subfolder.
                Assert.Equal(bundled, AppConfig.FindWebView2RuntimeFolder());
            }
            finally
            {
                // The recursive delete removes both executables and the subfolder, so the next run
                // starts from an empty state again.
                Directory.Delete(bundled, true);
            }
        }
    }
}
