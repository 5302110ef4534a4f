using System;
using System.Threading;
using System.Windows.Threading;

using AppWriter.Helpers;
using Xunit;

namespace AppWriter.Tests
{
    public class ThreadFactoryTests
    {
        [Fact]
        public void StartNewWithDispatcherBackground_ReturnsOnlyWhenInitHasRunAndTheDispatcherRuns()
        {
            // MainWindow and ToolbarWindow use Dispatcher.FromThread and what init made right
            // after the call.
            var created = false;
            var thread = ThreadFactory.StartNewWithDispatcherBackground("Test", () =>
            {
                Thread.Sleep(300);
                created = true;
            }, ApartmentState.STA);

            Assert.True(created);
            string name = null;
            using (var done = new ManualResetEvent(false))
            {
                Dispatcher.FromThread(thread).BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    name = Thread.CurrentThread.Name;
                    done.Set();
                }));
                Assert.True(done.WaitOne(5000));
            }
            Assert.Equal("Test", name);
        }
    }
}
