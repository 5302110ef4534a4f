/*
 * Stops a live thread by shutting down its WPF dispatcher, if it has one, and then waiting until
 * the thread ends.
 */
using System.Windows.Threading;

namespace System.Threading
{
    public static class ThreadExtensions
    {
        public static void Shutdown(this Thread thread)
        {
            if (!thread.IsAlive)
            {
                return;
            }

            Dispatcher dispatcher = Dispatcher.FromThread(thread);
            // Without a dispatcher, Join just waits for the thread to finish on its own.
            if (dispatcher != null)
            {
                dispatcher.InvokeShutdown();
            }

            thread.Join();
        }
    }
}
