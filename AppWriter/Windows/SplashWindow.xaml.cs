using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace AppWriter.Windows
{
	/// <summary>
	/// Interaction logic for SplashWindow.xaml
	/// </summary>
	public partial class SplashWindow : Window
	{
		public SplashWindow()
		{
			InitializeComponent();
		}

		public void SetMessage(string message)
		{
			SplashText.Text = message;
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Centre only on sizing before Loaded, so later resizes keep the window where it is.
			if (!IsLoaded)
			{
				// Calculate the current DPI ratio
				Rectangle primeScreen = Screen.PrimaryScreen.WorkingArea;
				double ratio = 1;
				using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
				{
					// Converts screen pixels to WPF units; at 144 DPI, ratio = 96/144 ≈ 0.67.
					ratio = 96 / g.DpiX;
				}
				// Center the window using the DPI ratio
				Left = (primeScreen.Left + primeScreen.Width / 2) * ratio - ActualWidth / 2;
				Top = (primeScreen.Top + primeScreen.Height / 2) * ratio - ActualHeight / 2;
			}
		}
	}
}
