/*
 * Keeps the latest log messages from Logger and shows them as a list in this window. The Logger
 * event appends each message under a lock and marks the list as needing a redraw; a long-running
 * background loop checks once a second and, while the window is visible, copies the list and
 * queues a rebuild of the LogEntries panel on the UI dispatcher. Closing unsubscribes, ends the
 * loop and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AppWriter.Helpers;

namespace AppWriter.Windows
{
	public partial class LogWindow : Window
	{
		private readonly List<string> _logEntries = new List<string>();
		private readonly AppWriterService _service;
		/// <summary>
		/// Starts true, so nothing is drawn until an entry arrives or Clear is pressed.
		/// </summary>
		private bool _rendered = true;
		private bool _shuttingDown;
		/// <summary>
		/// IsVisible as last seen on the UI thread; the render loop cannot read the property itself.
		/// </summary>
		private bool _isVisible;
		private Task _renderThread;
		private EventHandler<LogEventArgs> _logEntryAddedHandler;

		public LogWindow(AppWriterService service)
		{
			InitializeComponent();
			_service = service;
			_logEntryAddedHandler = Logger_OnLogEntryAdded;
			Logger.OnLogEntryAdded += _logEntryAddedHandler;

			_renderThread = Task.Factory.StartNew(() =>
			{
				while(!_shuttingDown)
				{
					// While hidden, entries still accumulate and stay marked unrendered, so
					// showing the window draws them within about a second.
					if(_isVisible)
						RenderLogEntries();
					System.Threading.Thread.Sleep(1000);
				}
			}, TaskCreationOptions.LongRunning);
		}

		private void RenderLogEntries()
		{
			if(_rendered)
				return;

			// Marked before copying, so an entry added during the copy marks the list again and
			// the next pass picks it up.
			_rendered = true;
			List<string> logEntries;
			lock(_logEntries)
				logEntries = _logEntries.ToArray().ToList();

			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(() =>
			{
				LogEntries.Children.Clear();
				foreach(var msg in logEntries)
				{
					var border = new System.Windows.Controls.Border();
					border.Padding = new Thickness(4);
					border.BorderThickness = new Thickness(0, 0, 0, 1);
					border.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#eee");

					LogEntries.Children.Add(border);

					var panel = new System.Windows.Controls.StackPanel();
					border.Child = panel;

					var item = new System.Windows.Controls.TextBlock();
					item.Text = msg;

					var brushConverter = new System.Windows.Media.BrushConverter();
					item.Foreground = (System.Windows.Media.Brush)brushConverter.ConvertFrom("#000000");

					panel.Children.Add(item);
				}

				LogScroll.ScrollToBottom();
			}));
		}

		private void Logger_OnLogEntryAdded(System.Object sender, LogEventArgs e)
		{
			lock(_logEntries)
			{
				_logEntries.Add(e.Message);

				// With 201 entries this removes 201 - 200 + 1 = 2 from the front, leaving 199.
				if(_logEntries.Count() > 200)
					_logEntries.RemoveRange(0, _logEntries.Count() - 200 + 1);
			}
			_rendered = false;
		}

		private void ClickClear(object sender, RoutedEventArgs e)
		{
			lock(_logEntries)
				_logEntries.Clear();
			_rendered = false;
			// Redraws at once, bypassing the visibility check and the one-second wait.
			RenderLogEntries();
		}

		private void ClickClose(object sender, RoutedEventArgs e)
		{
			// Hiding keeps the subscription and render loop alive, so reopening shows entries
			// logged meanwhile.
			Hide();
		}

		private void MouseDownWindow(object sender, MouseButtonEventArgs e)
		{
			if(e.ChangedButton == MouseButton.Left)
				DragMove();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			_isVisible = (bool)e.NewValue;
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Unsubscribing first stops new entries; Wait then blocks until the loop wakes from
			// its sleep and sees the flag.
			Logger.OnLogEntryAdded -= _logEntryAddedHandler;
			_shuttingDown = true;
			_renderThread.Wait();
		}
	}
}
