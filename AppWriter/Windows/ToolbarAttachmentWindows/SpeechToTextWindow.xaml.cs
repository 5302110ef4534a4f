using AppWriter.Resources;
using AppWriter.Helpers;
using AppWriter.Interop;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Collections.Generic;
using Exception = System.Exception;
using AppWriter.STT;
using AppWriter.Extensions;
using AppWriter.Core;
using System.Linq;
using Texthelp.Components.GoogleAnalytics4;

namespace AppWriter.Windows.ToolbarAttachmentWindows
{
	public partial class SpeechToTextWindow : Window
	{
		#region Properties

		private readonly AppWriterService _service;
		private IntPtr _handle;
		private bool _isNoActivateEnabled;
		private bool _isRecognizing;
		private bool _canResume;
		private Brush _originalBrush;

		public Thickness BorderMargin { get { return WindowBorder.Margin; } set { WindowBorder.Margin = value; } }

		#endregion


		#region Constructors

		public SpeechToTextWindow(AppWriterService service)
		{
			InitializeComponent();

			_service = service;

			// Init gui
			_service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
			_service.LoggedOut += _service_LoggedOut;
			// This handler cancels any running stream; the next handler hides the window when the
			// new profile language is unsupported.
			_service.ProfileChanged += (sender, e) => { _service.SttManager.Cancel(); Dispatcher.BeginInvoke(new Action(UpdateWindow)); };
			_service.ProfileChanged += _service_ProfileChanged;
			// Manage no-activate mode
			_service.MouseDown += _service_MouseDown;
			_service.MouseUp += _service_MouseUp;
			_service.StateChanged += _service_StateChanged;
			// Add self to internal text box list
			var handle = new WindowInteropHelper(GetWindow(this.TextBox)).EnsureHandle();
			// EnsureHandle creates the window handle before the first Show, so the key exists at
			// construction.
			AppWriterService.InternalTextBoxes.Add(handle, new WpfInternalTextBoxReader(this.TextBox));
		}

		#endregion


		#region Gui methods

		// Set the states of all components according to current state
		private void UpdateWindow()
		{
			// Update colors
			if (_originalBrush == null)
			{
				// Captured once, before anything is grayed, so it keeps the enabled colour.
				_originalBrush = InsertBtnLabel.Foreground;
			}

			// By default, hide all state buttons & disable all other buttons
			StartBtn.Visibility = Visibility.Collapsed;
			ResumeBtn.Visibility = Visibility.Collapsed;
			PauseBtn.Visibility = Visibility.Collapsed;
			InsertBtn.IsEnabled = false;
			InsertBtnIcon.VectorImageBrush = Brushes.Gray;
			InsertBtnLabel.Foreground = Brushes.Gray;
			ClearBtn.IsEnabled = false;
			ClearBtnIcon.VectorImageBrush = Brushes.Gray;
			ClearBtnLabel.Foreground = Brushes.Gray;

			// If recognizing, show pause button
			if (_isRecognizing)
			{
				// Returns early, so Clear and Insert stay disabled while recognizing.
				PauseBtn.Visibility = Visibility.Visible;
				return;
			}

			// If can resume, show resume button
			if (_canResume)
			{
				ResumeBtn.Visibility = Visibility.Visible;
			}
			else
			{
				StartBtn.Visibility = Visibility.Visible;
			}

			// If there is text to clear, enable clear button
			if (!string.IsNullOrWhiteSpace(TextBox.Text))
			{
				ClearBtn.IsEnabled = true;
				ClearBtnIcon.VectorImageBrush = _originalBrush;
				ClearBtnLabel.Foreground = _originalBrush;
			}

			// If another window is focused and text box is not empty, enable insert button
			if (_service.CurrentWindow != new WindowInteropHelper(this).Handle && !string.IsNullOrWhiteSpace(TextBox.Text))
			{
				InsertBtn.IsEnabled = true;
				InsertBtnIcon.VectorImageBrush = _originalBrush;
				InsertBtnLabel.Foreground = _originalBrush;
			}
		}

		#endregion


		#region Recognition methods

		private void Recognize()
		{
			_isRecognizing = true;
			UpdateWindow();

			// When text is resumed, store it to prevent updating previously recognized text
			var resumedText = TextBox.Text;

			// Recognize continuously until cancelled
			Task.Factory.StartNew(() =>
			{
				try
				{
					/// <see cref="Globals.SpeechToTextLanguages"/>
					var languageCode = ConfigurationManager.Configuration.ProfileName;
					var finalizedText = "";
					// Use the APIs to stream speech to text
					_service.SttManager.StreamingRecognizeAsync(languageCode, sttResult =>
					{
						// Add the current result and preceding finalized results
						var text = finalizedText + sttResult.Text;
						// Also add the result to the next preceding part, when finalized
						if (sttResult.IsFinal)
						{
							finalizedText += sttResult.Text;
						}
						// Log analytics, after splitting string: the words of each final result, once
						var wordCount = sttResult.IsFinal ? sttResult.Text.Split(new[] { ' ', '.', '?', '!' }, StringSplitOptions.RemoveEmptyEntries).Length : 0;
						if (wordCount > 0)
						{
							var parameters = new Dictionary<string, string>
							{
								{ "word_count", wordCount.ToString() },
								{ "language", languageCode }
							};
							_service.GoogleAnalyticsHelper.PostEvent("MicrophoneTriggered", "Feature", "Speech to Text", parameters);
						}
						// Modify textbox; must be called from UI thread
						// Add the resumed text and result in the text box
						Dispatcher.BeginInvoke((Action)(() =>
						{
							// The whole box is rewritten on every result, so typing in it during
							// recognition is overwritten.
							TextBox.Text = resumedText + text;
						}));
					}).Wait();
				}
				catch (Exception ex)
				{
					Logger.LogExeption(ex, ex.Message);

					// When an exception happens; .Flatten() unwraps aggregate exceptions and count the wrapped exceptions
					var message = string.Join(" (", ex.Flatten().Where(e => !(e is AggregateException)).Select(e => e.Message));
					// One closing bracket per '(' so nested messages balance, e.g. "A", "B", "C"
					// join to "A (B (C" and become "A (B (C))".
					message = message + "".PadRight(message.Count(c => c == '('), ')');
					// Modify UI from the correct thread
					Dispatcher.BeginInvoke((Action)(() =>
					{
						MessageBox.Show(this, string.Format(Translations.Unexpected_error_with_code, message), Translations.Error);
					}));
				}
				finally
				{
					_isRecognizing = false;
					// Modify UI from the correct thread
					Dispatcher.BeginInvoke((Action)(() =>
					{
						// Speech seems to add a period on spoken sentence ends; remove trailing periods and colons
						TextBox.Text = TextBox.Text.TrimEnd('.', ':') + " ";
						UpdateWindow();
					}));
				}
			}, TaskCreationOptions.LongRunning);
		}

		#endregion


		#region Window Events

		// Start or stop recognition
		private void StartBtn_Click(object sender, RoutedEventArgs e)
		{
			// After the first start, a pause shows Resume instead of Start; Clear and Insert reset
			// this.
			_canResume = true;
			Recognize();
		}

		private void ResumeBtn_Click(object sender, RoutedEventArgs e)
		{
			Recognize();
		}

		private void PauseBtn_Click(object sender, RoutedEventArgs e)
		{
			if (_isRecognizing)
			{
				_service.SttManager.Cancel();
			}
			UpdateWindow();
		}

		private void ClearBtn_Click(object sender, RoutedEventArgs e)
		{
			TextBox.Text = string.Empty;
			_canResume = false;
			UpdateWindow();
		}

		private void InsertBtn_Click(object sender, RoutedEventArgs e)
		{
			// Captured before clearing, so the background insert uses the text as it was at the
			// click.
			var text = TextBox.Text;
			TextBox.Text = string.Empty;
			_canResume = false;
			UpdateWindow();

			// Insert text in a background task
			Task.Run(() =>
			{
				_service.InsertTextAtCaret(text);
			});

		}

		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			if (_isRecognizing)
			{
				_service.SttManager.Cancel();
			}

			// Log analytics
			_service.GoogleAnalyticsHelper.PostEvent("STTClosed", "Feature", "Speech to Text");

			Hide();
		}

		#endregion


		#region Other Events

		// Update button colors
		private void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
		{
			// End recording when internet connection is lost
			if (!_service.HasInternetConnection && _isRecognizing)
			{
				_service.SttManager.Cancel();
			}
			// Ensure actions are performed from the correct thread (modifying variables)
			Dispatcher.BeginInvoke(new Action(UpdateWindow));
		}

		// End recording when logging out
		private void _service_LoggedOut(object sender, LoggedOutEventArgs e)
		{
			if (_isRecognizing)
			{
				_service.SttManager.Cancel();
			}
			Dispatcher.BeginInvoke(new Action(UpdateWindow));
		}

		// Close window if language does not exist
		private void _service_ProfileChanged(object sender, EventArgs e)
		{
			/// <see cref="Globals.SpeechToTextLanguages"/>
			// See if the speech to text received mapping is supported
			var isSupported = Globals.SpeechToTextLanguages.Contains(ConfigurationManager.Configuration.ProfileName);

			if (!isSupported)
			{
				Dispatcher.BeginInvoke(new Action(Hide));
				return;
			}
		}

		// Set/remove no-activate mode (and remove tool window mode to enable take focus)
		private void _service_MouseDown(object sender, System.Windows.Forms.HandledMouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Left && Dispatcher.Invoke(() => InsertBtn.IsMouseOver))
			{
				AppWriterService.AddWindowToNonActivatableList(_handle);
				// While the press over Insert is held, the window cannot take focus, so the caret
				// stays in the target app; MouseUp removes the style.
				WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE, WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) | WinApi.WS_EX_NOACTIVATE);
				_isNoActivateEnabled = true;
			}
			else if (_isRecognizing)
			{
				// Any other press reported by the service stops recognition.
				_service.SttManager.Cancel();
			}
			Dispatcher.BeginInvoke(new Action(UpdateWindow));
		}

		private void _service_MouseUp(object sender, System.Windows.Forms.HandledMouseEventArgs e)
		{
			if (_isNoActivateEnabled)
			{
				_isNoActivateEnabled = false;
				AppWriterService.RemoveWindowsFromNonActivatableList(_handle);
				WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE, WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) & ~WinApi.WS_EX_NOACTIVATE);
			}
		}


		// End recording when APPWRITER is en-/disabled
		private void _service_StateChanged(object sender, StateEventArgs e)
		{
			if (_isRecognizing)
			{
				_service.SttManager.Cancel();
			}
			Dispatcher.BeginInvoke(new Action(UpdateWindow));
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			_handle = new WindowInteropHelper(this).Handle;
			WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE, WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) | WinApi.WS_EX_TOOLWINDOW); // Remove from Alt + Tab list
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Stop recognizing when hiding and empty textbox
			if ((bool)e.NewValue)
			{
				UpdateWindow();
			}
			else
			{
				_isRecognizing = false;
				TextBox.Text = "";
			}
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (_isRecognizing && e.Key == Key.Escape)
			{
				_service.SttManager.Cancel();
				Hide();
			}
		}

		#endregion
	}
}
