using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Runs changes of the profile settings one after another on a background thread, so the
    /// windows stay responsive while the server is asked. The window that asked shows a wait
    /// cursor while its work runs.
    /// </summary>
    public static class ProfileWorkHandler
    {
        private static BlockingCollection<Tuple<Action, Window>> _work;
        private static int _pending;

        /// <summary>
        /// True while work is queued or running.
        /// </summary>
        public static bool profileWorkRunning
        {
            get { return _pending > 0; }
        }

        public static void Init()
        {
            _work = new BlockingCollection<Tuple<Action, Window>>();
            ThreadFactory.StartNewBackground("ProfileWork", Run, ApartmentState.MTA);
        }

        public static void PerformProfileWork(Action work, Window window)
        {
            Interlocked.Increment(ref _pending);
            _work.Add(Tuple.Create(work, window));
        }

        /// <summary>
        /// Takes no more work; what is queued still runs.
        /// </summary>
        public static void Close()
        {
            _work.CompleteAdding();
        }

        private static void Run()
        {
            foreach (var item in _work.GetConsumingEnumerable())
            {
                var window = item.Item2;
                window.Dispatcher.BeginInvoke(new Action(() => { window.Cursor = Cursors.Wait; }));
                try
                {
                    item.Item1();
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);
                }
                window.Dispatcher.BeginInvoke(new Action(() => { window.Cursor = null; }));
                Interlocked.Decrement(ref _pending);
            }
        }
    }
}
