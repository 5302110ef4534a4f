using System.Windows;
using System.Windows.Interop;
using System.Threading.Tasks;

namespace AppWriter.Windows
{
	/// <summary>
	/// Interaction logic for ReconnectWindow.xaml
	/// </summary>
	public partial class ReconnectWindow
	{
		/// <summary>
		/// Margin to this window's border
		/// </summary>
		public Thickness BorderMargin
		{
			get => Border.Margin;
			set => Border.Margin = value;
		}

        private AppWriterService _service;

		
	
        /// <summary>
        /// Instantiates a <see cref="ReconnectWindow"/> dialog
        /// </summary>
        public ReconnectWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
        }

		/// <summary>
		/// Executed when one clicks the request a new connection attempt
		/// </summary>
		private void BtnReconnect_Click(object sender, RoutedEventArgs e)
		{
			// Update window's components
			BtnReconnect.IsEnabled = false;
			// The button is disabled first so a second reconnect cannot start while one is
			// running.
			PlugImage.Visibility = Visibility.Collapsed;
			SpinnerImage.Visibility = Visibility.Visible;
			ConnectionLostTextBlock.Visibility = Visibility.Collapsed;
			CheckingStackPanel.Visibility = Visibility.Visible;
			FailStackPanel.Visibility = Visibility.Collapsed;

			// Run a background task to not block the user interface while AppWriter retries to
			// connect to the server
			Task.Factory.StartNew(() => {
				// New connection attempt
				_service.Reconnect();

				// Re-invoke UI thread to modify components
				this.Dispatcher.Invoke(() => {
					// Update window's components
					BtnReconnect.IsEnabled = true;
					// This runs on the UI thread after Reconnect returns, so HasInternetConnection
					// reflects the attempt just made.
					CheckingStackPanel.Visibility = Visibility.Collapsed;
					SpinnerImage.Visibility = Visibility.Collapsed;
					// ConnectionLostTextBlock stays collapsed from the click. A failed retry shows
					// only FailStackPanel, and a successful one hides the window.
					PlugImage.Visibility = Visibility.Visible;
					
					// Hide or show a message for the user which tells him that the current connection
					// retry failed
					if (_service.HasInternetConnection)
						Hide();
					else
						FailStackPanel.Visibility = Visibility.Visible;
				});
			});
		}

		/// <summary>
		/// Hides the <see cref="ReconnectWindow"/>
		/// </summary>
		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			// Hidden rather than closed; Window_IsVisibleChanged restores the initial layout when
			// it is shown again.
			Hide();
		}

		/// <summary>
		/// Registers this window to be ignored by the service once it is loaded
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Add this window's handle to the service's ignore list
			AppWriterService.AddWindowToIgnoreList(new WindowInteropHelper(this).Handle);
		}
		
		/// <summary>
		/// Executed after the <see cref="ReconnectWindow"/> got shown to reset the message layout
		/// </summary>
		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue is true only when the window becomes visible. Hiding leaves the components
			// as they are.
			if ((bool)e.NewValue)
			{
				// Reset the components to their initial state
				ConnectionLostTextBlock.Visibility = Visibility.Visible;
				CheckingStackPanel.Visibility = Visibility.Collapsed;
				FailStackPanel.Visibility = Visibility.Collapsed;
				SpinnerImage.Visibility = Visibility.Collapsed;
				PlugImage.Visibility = Visibility.Visible;
				BtnReconnect.IsEnabled = true;
			}
		}
	}
}
