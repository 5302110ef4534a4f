using System;
using System.Windows;
using AppWriter.Helpers;

namespace AppWriter
{
    /// <summary>
    /// The start: one instance per user. A second start hands its command line to the running
    /// one, which opens the PDF given or comes to the front.
    /// </summary>
    public partial class App : Application
    {
        private SingleInstance _singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _singleInstance = new SingleInstance("AppWriter-" + Environment.UserName);
            if (!_singleInstance.IsFirstInstance)
            {
                _singleInstance.Send(e.Args);
                Shutdown();
                return;
            }

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            _singleInstance.Listen(args => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (args.Length > 0)
                {
                    mainWindow.ActivateFilename(args[0]);
                }
                else
                {
                    mainWindow.Activate();
                }
            })));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
