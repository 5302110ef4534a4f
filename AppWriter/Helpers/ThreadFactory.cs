using System;
using System.Threading;
using System.Windows.Threading;

namespace AppWriter.Helpers
{
    /// <summary>
    /// Starts the program's named background threads.
    /// </summary>
    public static class ThreadFactory
    {
        /// <summary>
        /// Starts a thread that runs init and then its own Dispatcher until that is shut down
        /// (Thread.Shutdown). Returns only when the Dispatcher exists and init has run, so the
        /// caller may use Dispatcher.FromThread and what init created right away.
        /// </summary>
        public static Thread StartNewWithDispatcherBackground(string name, Action init, ApartmentState apartmentState)
        {
            using (var ready = new ManualResetEvent(false))
            {
                var thread = StartNewBackground(name, () =>
                {
                    // Creates the thread's Dispatcher before init runs.
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    init?.Invoke();
                    ready.Set();
                    Dispatcher.Run();
                }, apartmentState);
                ready.WaitOne();
                return thread;
            }
        }

        public static Thread StartNewBackground(string name, Action body, ApartmentState apartmentState)
        {
            var thread = new Thread(new ThreadStart(body)) { Name = name, IsBackground = true };
            thread.SetApartmentState(apartmentState);
            thread.Start();
            return thread;
        }
    }
}
