using System.Windows;
using System.Windows.Interop;
using AppWriter.Core;
using AppWriter.Interop;

namespace AppWriter.Windows.Dialogs
{
    /// <summary>
    /// The notice above the predictions window's info icon when the predictions had only the typed
    /// keys as their context. Once it is confirmed it no longer opens by itself.
    /// </summary>
    public partial class LimitedContextWindow : Window
    {
        private readonly AppWriterService _service;

        /// <summary>
        /// The transparent space below the notice; the predictions window places the notice so
        /// that its visible part ends above the icon.
        /// </summary>
        public double WindowBottomMargin
        {
            get { return Border.Margin.Bottom; }
        }

        public LimitedContextWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Like the predictions window, a click here leaves the focus in the program typed in.
            var handle = new WindowInteropHelper(this).Handle;
            WinApi.SetWindowLong(handle, WinApi.GWL_EXSTYLE, WinApi.GetWindowLong(handle, WinApi.GWL_EXSTYLE) | WinApi.WS_EX_NOACTIVATE);
            AppWriterService.AddWindowToIgnoreList(handle);
            AppWriterService.AddWindowToNonActivatableList(handle);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationManager.Configuration.LimitedContextMessageViewed = true;
            Hide();
        }
    }
}
