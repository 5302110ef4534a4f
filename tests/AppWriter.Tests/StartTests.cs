using System;
using System.Collections.Concurrent;

using AppWriter.Helpers;
using Xunit;

namespace AppWriter.Tests
{
    public class StartTests
    {
        [Fact]
        public void SecondStart_HandsItsCommandLineToTheRunningInstance()
        {
            // App: the first start listens; a later one sends its arguments (a PDF to open, or
            // none to bring the program to the front) and ends.
            var name = "AppWriterTest-" + Guid.NewGuid();
            using (var running = new SingleInstance(name))
            {
                var received = new BlockingCollection<string[]>();
                running.Listen(received.Add);
                Assert.True(running.IsFirstInstance);

                using (var second = new SingleInstance(name))
                {
                    Assert.False(second.IsFirstInstance);
                    Assert.True(second.Send(new[] { @"C:\Documents\Report.pdf" }));
                    Assert.True(received.TryTake(out var args, 5000));
                    Assert.Equal(new[] { @"C:\Documents\Report.pdf" }, args);
                }

                // It keeps listening for the next start.
                using (var third = new SingleInstance(name))
                {
                    Assert.True(third.Send(new string[0]));
                    Assert.True(received.TryTake(out var args, 5000));
                    Assert.Empty(args);
                }
            }
        }
    }
}
