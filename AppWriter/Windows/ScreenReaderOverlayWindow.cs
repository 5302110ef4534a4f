using AppWriter.Helpers;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace AppWriter.Windows
{
    /// <summary>
    /// This window is designed to make the currently-focused screen reader element apparent by drawing a
    /// border around it
    /// </summary>
    public class ScreenReaderOverlayWindow
    {
        // Window which can be set to become a border around our other window, so it can be drawn on top of the
        // other content of the user's screen
        private readonly Window _borderTop;
        private readonly Window _borderRight;
        private readonly Window _borderBottom;
        private readonly Window _borderLeft;
        // Thickness of the border itself
        private readonly int _borderThickness = 3;

        // Window's min size as it must be capable of fit up to two borders
        private readonly int _windowMinSize = 14;

        // Service instance
        private readonly AppWriterService _service;

        // AppWriter main dispatcher
        private readonly Dispatcher _dispatcher;

        /// <summary>
        /// Creates a instance of a <see cref="ScreenReaderOverlayWindow"/> and initializes its border
        /// </summary>
        /// <param name="service">The <see cref="AppWriterService"/> instance</param>
        /// <param name="owner">The AppWriter instance to use as an owner window</param>
        public ScreenReaderOverlayWindow(AppWriterService service, Window owner) 
        {
            // Initialize instance variables
            _service = service;
            // Captured on the constructing thread, which owns the four border windows. Screen
            // reader events are sent back to it because only that thread may touch those windows.
            _dispatcher = Dispatcher.CurrentDispatcher;

            // Create brush to draw the border from a hex-value
            BrushConverter brushConverter = new BrushConverter();
            // One brush is shared by all four grids, so changing it recolours the whole outline.
            var borderBrush = (Brush)brushConverter.ConvertFrom("#4CF400");

            // Initialize the top border window with a Grid as it's only content
            _borderTop = new Window
            {
                Owner = owner,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Height = _windowMinSize
            };
            // Each border window is _windowMinSize thick, but only its edge nearest the element is
            // painted. Here the 3 px line hugs the bottom of the top window and the rest stays
            // transparent.
            Grid topGrid = new Grid
            {
                // Initialize and style content
                Background = borderBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = _borderThickness
            };
            // Set window's content
            _borderTop.Content = topGrid;

            // Initialize the right border window with a Grid as it's only content
            _borderRight = new Window
            {
                Owner = owner,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Width = _windowMinSize
            };
            // The painted strip sits on the left edge, which is placed on the element's right
            // side.
            Grid rightGrid = new Grid
            {
                // Initialize and style content
                Background = borderBrush,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Width = _borderThickness
            };
            // Set window's content
            _borderRight.Content = rightGrid;

            // Initialize the bottom border window with a Grid as it's only content
            _borderBottom = new Window
            {
                Owner = owner,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Height = _windowMinSize
            };
            // Painted along the top edge, which is placed on the element's bottom.
            Grid bottomGrid = new Grid
            {
                // Initialize and style content
                Background = borderBrush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Height = _borderThickness
            };
            // Set window's content
            _borderBottom.Content = bottomGrid;

            // Initialize the left border window with a Grid as it's only content
            _borderLeft = new Window
            {
                Owner = owner,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Width = _windowMinSize
            };
            // Painted along the right edge, which ends at the element's left side.
            Grid leftGrid = new Grid
            {
                // Initialize and style content
                Background = borderBrush,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Width = _borderThickness
            };
            // Set window's content
            _borderLeft.Content = leftGrid;

            // Subscribe to screen reader events
            AppWriterService.ScreenReader.ElementChanged += ScreenReader_ElementChanged;
            AppWriterService.ScreenReader.Reading += ScreenReader_Reading;
        }

        /// <summary>
        /// Closes the overlay windows and stops following the screen reader
        /// </summary>
        public void Close()
        {
            AppWriterService.ScreenReader.ElementChanged -= ScreenReader_ElementChanged;
            AppWriterService.ScreenReader.Reading -= ScreenReader_Reading;
            _borderTop.Close();
            _borderRight.Close();
            _borderBottom.Close();
            _borderLeft.Close();
        }

        /// <summary>
        /// Executed when the screen reader says a new element, not necessarily a new control
        /// </summary>
        private void ScreenReader_Reading(object sender, ReadingEventArgs e)
        {
            // Dispatch to synchronize the call with the main window, as we will
            // manipulate different window's states at the same time
            _dispatcher.BeginInvoke(new Action(() => {
                // Any failure while placing or showing the windows is logged instead of escaping
                // the dispatcher callback.
                try
                {
                    // Dynamically set windows' positions and compute sizes
                    // to draw a closed border around the element
                    _borderTop.Left = e.ScreenReaderElement.BoundingRectangle.Left - _borderThickness;
                    _borderTop.Top = e.ScreenReaderElement.BoundingRectangle.Top - _windowMinSize;

                    _borderRight.Left = e.ScreenReaderElement.BoundingRectangle.Right;
                    _borderRight.Top = e.ScreenReaderElement.BoundingRectangle.Top;

                    _borderBottom.Left = e.ScreenReaderElement.BoundingRectangle.Left - _borderThickness;
                    _borderBottom.Top = e.ScreenReaderElement.BoundingRectangle.Bottom;

                    // Offset by the full window width of 14, so for an element whose left edge is
                    // at x 100 the right-aligned 3 px line covers x 97 to 100.
                    _borderLeft.Left = e.ScreenReaderElement.BoundingRectangle.Left - _windowMinSize;
                    _borderLeft.Top = e.ScreenReaderElement.BoundingRectangle.Top;

                    // The horizontal windows are 6 px wider than the element so they also fill the
                    // four 3 px corners. The vertical ones span only the element's height, for
                    // example 50 to 90.
                    _borderTop.Width = _borderBottom.Width = e.ScreenReaderElement.BoundingRectangle.Width + 2 * _borderThickness;
                    _borderLeft.Height = _borderRight.Height = e.ScreenReaderElement.BoundingRectangle.Height;

                    // Shown only after all positions and sizes are set. ShowActivated false keeps
                    // focus in the application being read.
                    _borderTop.Show();
                    _borderRight.Show();
                    _borderBottom.Show();
                    _borderLeft.Show();
                }
                catch (Exception ex)
                {
                    Logger.LogExeption(ex, ex.Message);
                }
            }));
        }

        /// <summary>
        /// Executed when the currently-focused element of the screen reader changes to a completely new control
        /// </summary>
        private void ScreenReader_ElementChanged(object sender, ElementChangedEventArgs e)
        {
            // Simply hide the windows, as the screen reader's focused control has changed
            _dispatcher.BeginInvoke(new Action(() => {
                // Hidden rather than closed, so the same windows are repositioned on the next
                // Reading event.
                _borderTop.Hide();
                _borderRight.Hide();
                _borderBottom.Hide();
                _borderLeft.Hide();
            }));
        }
    }
}
