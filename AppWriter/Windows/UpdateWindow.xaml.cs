/*
 * Shows an update prompt whose buttons record the user's choice in public fields, then hide the
 * window rather than close it, so the fields can still be read.
 */
using AppWriter.Resources;
using System;
using System.Windows;
using System.Windows.Input;
using AppWriter.Helpers;

using WinApi = AppWriter.Interop.WinApi;
using Texthelp.Components.GoogleAnalytics4;
using AppWriter.Core;
using Exception = System.Exception;

namespace AppWriter.Windows
{
	public partial class UpdateWindow : Window
	{
		/// <summary>
		/// Stays Cancel when dismissed by Escape or the close button; Yes means update, No means
		/// postpone.
		/// </summary>
		public MessageBoxResult Result = MessageBoxResult.Cancel;
		public DateTime PostponeTime = DateTime.Now;

		public UpdateWindow(AppWriterService service)
		{
			InitializeComponent();
		}


		#region Context Events

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Hide();
			}
		}

		#endregion


		#region Window Events

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			Hide();
		}
		
		private void UpdateButton_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.Yes;
			Hide();
		}

		private void PostponeButton_Click(object sender, RoutedEventArgs e)
		{
			Result = MessageBoxResult.No;
			// Counts from midnight today, so a click at 15:00 on a Monday gives 00:00 the
			// following Monday.
			PostponeTime = DateTime.Now.Date.AddDays(7);
			Hide();
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			DragMove(); // To enable window dragging
		}

		#endregion
	}
}
