/*
 * Two instances acquired in one process should become primary and secondary. Arguments forwarded
 * by the second must reach the first's UrlReceived handler unchanged and in order.
 */
using System.Threading;
using Xunit;

namespace BrivoDor.Win7.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondInstance_ForwardsItsArgumentsToTheFirst()
        {
            using (var first = SingleInstance.Acquire())
            using (var second = SingleInstance.Acquire())
            {
                Assert.False(first.IsSecondary);
                Assert.True(second.IsSecondary);

                string[] received = null;
                var arrived = new ManualResetEventSlim();
                first.UrlReceived += args => { received = args; arrived.Set(); };

                Assert.True(second.Forward(new[] { "--flag", "nordelix://m/42" }));
                // The handler can run on another thread, so the test waits up to five seconds for
                // it.
                Assert.True(arrived.Wait(5000));
                Assert.Equal(new[] { "--flag", "nordelix://m/42" }, received);
            }
        }
    }
}
