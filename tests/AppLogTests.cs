using System;
using System.IO;
using Xunit;

// The per-user folder is pointed at a temporary folder through a process-wide variable, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoDor.Win7.Tests
{
    public class AppLogTests : IDisposable
    {
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "brivodor-tests-" + Guid.NewGuid().ToString("N"));

        public AppLogTests()
        {
            // On Linux the local application data folder follows XDG_DATA_HOME, and only a folder
            // that exists is given back.
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        }

        public void Dispose()
        {
            if (Directory.Exists(_dataHome)) Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void Write_AppendsTimestampedLinesAndRotatesAtTwoMegabytes()
        {
            Assert.StartsWith(_dataHome, AppLog.LogFile);
            AppLog.Write("first");
            AppLog.Write("second");
            var lines = File.ReadAllLines(AppLog.LogFile);
            Assert.Equal(2, lines.Length);
            Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} second$", lines[1]);

            File.WriteAllBytes(AppLog.LogFile, new byte[2 * 1024 * 1024]);
            AppLog.Write("after rotation");
            Assert.Equal(2 * 1024 * 1024, new FileInfo(AppLog.LogFile + ".1").Length);
            Assert.EndsWith(" after rotation", Assert.Single(File.ReadAllLines(AppLog.LogFile)));
        }

        [Fact]
        public void RegisterBestEffort_LogsAFailureInsteadOfThrowing()
        {
            // Linux has no registry, so registration fails here; startup must go on regardless.
            ProtocolRegistrar.RegisterBestEffort();
            Assert.Contains("register nordelix scheme: ", File.ReadAllText(AppLog.LogFile));
        }
    }
}
