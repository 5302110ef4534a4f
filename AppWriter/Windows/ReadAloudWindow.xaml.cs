using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AppWriter.Helpers;
using AppWriter.Interop;


namespace AppWriter.Windows
{
    /// <summary>
    /// Interaction logic for ReadAloudWindow.xaml
    /// </summary>
	public partial class ReadAloudWindow
	{
		/// <summary>
		/// Margin to this window's border
		/// </summary>
		public Thickness BorderMargin
		{
			get => ReadAloudBorder.Margin;
			set => ReadAloudBorder.Margin = value;
		}
		

        private readonly AppWriterService _service;

		/// <summary>
		/// Stays zero until Window_Loaded runs, so calling Activate before loading passes zero to
		/// SetForegroundWindow.
		/// </summary>
		private nint _handle;


		/// <summary>
		/// Brings the window into the foreground
		/// </summary>
		public void Activate() 
		{
			// Trigger new layout so the window's size will be computed based on our XAML
			this.UpdateLayout();
			
			// Bring our window into foreground regardless
			base.Activate();
			// This method hides Window.Activate instead of overriding it. Calls made through a
			// Window reference skip UpdateLayout and this call.
			WinApi.SetForegroundWindow(_handle);
		}

		/// <summary>
		/// Creates a <see cref="ReadAloudWindow"/> instance
		/// </summary>
		/// <param name="service">The <see cref="AppWriterService"/></param>
        public ReadAloudWindow(AppWriterService service)
        {
	        InitializeComponent();
	        
	        _service = service;

	        // GetWindow returns this window, since the text box lives in its tree. WPF text boxes
	        // have no HWND of their own, so the key below is this window's handle, created early
	        // by EnsureHandle.
	        var textBoxWindow = Window.GetWindow(ReadAloudTextBox);
	        
	        // Access ReadAloudTextBox handle
	        var interopHelper = new WindowInteropHelper(textBoxWindow);
	        var textBoxWindowHandle = interopHelper.EnsureHandle();
	        
	        Logger.Log($"InternalTextBoxes hWnd {textBoxWindowHandle} ");
	        // Add it to our readers for reading the contents of the textbox
	        AppWriterService.InternalTextBoxes.Add(textBoxWindowHandle, new WpfInternalTextBoxReader(ReadAloudTextBox));
        }
        
        
        /// <summary>
        /// Callback for the window's buttons
        /// </summary>
        private void BtnCloseReadAloud_Click(object sender, RoutedEventArgs e)
        {
	        // Hidden, not closed, so the window and its text box registration stay usable.
	        Hide();
        }
        
		/// <summary>
		/// The window is on screen and all components are loaded (including sizings)
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// This window should never appear in Alt+Tab
			_handle = new WindowInteropHelper(this).Handle;
			// OR-ing keeps the existing extended styles and only adds the tool-window flag.
			int currentStyle = WinApi.GetWindowLong(_handle, (int)WinApi.GwlIndex.GWL_EXSTYLE);
			WinApi.SetWindowLong(_handle, (int)WinApi.GwlIndex.GWL_EXSTYLE, currentStyle | (int)WinApi.WindowStyles.WS_EX_TOOLWINDOW);
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
				Hide();
		}
	}
}
