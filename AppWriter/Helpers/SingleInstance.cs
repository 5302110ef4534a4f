using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace AppWriter.Helpers
{
    /// <summary>
    /// One running program per user: the first start owns a named mutex and listens on a local
    /// pipe of the same name; a later start hands its command line over the pipe and ends.
    /// </summary>
    public class SingleInstance : IDisposable
    {
        private readonly string _name;
        private readonly Mutex _mutex;
        private NamedPipeServerStream _server;
        private bool _disposed;

        public bool IsFirstInstance { get; }

        public SingleInstance(string name)
        {
            _name = name;
            _mutex = new Mutex(true, name, out var createdNew);
            IsFirstInstance = createdNew;
        }

        /// <summary>
        /// Calls received, on a background thread, with the command line of each later start.
        /// </summary>
        public void Listen(Action<string[]> received)
        {
            ThreadFactory.StartNewBackground("SingleInstance", () =>
            {
                while (!_disposed)
                {
                    try
                    {
                        string text;
                        using (_server = new NamedPipeServerStream(_name, PipeDirection.In, 1))
                        {
                            _server.WaitForConnection();
                            using (var reader = new StreamReader(_server))
                            {
                                text = reader.ReadToEnd();
                            }
                        }
                        received(text.Length == 0 ? new string[0] : text.Split('\n'));
                    }
                    catch (Exception e)
                    {
                        if (!_disposed)
                        {
                            Logger.LogExeption(e, e.Message);
                        }
                    }
                }
            }, ApartmentState.MTA);
        }

        /// <summary>
        /// Hands the command line to the running instance; false when none answers in time.
        /// </summary>
        public bool Send(string[] args)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", _name, PipeDirection.Out))
                {
                    client.Connect(5000);
                    using (var writer = new StreamWriter(client))
                    {
                        writer.Write(string.Join("\n", args));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogExeption(e, e.Message);
                return false;
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _server?.Dispose();
            if (IsFirstInstance)
            {
                _mutex.ReleaseMutex();
            }
            _mutex.Dispose();
        }
    }
}
