/*
 * Shows a small window that signals the service's internet connection state by showing one of two
 * logo images, and keeps that display current from the service's status event. Double-clicking
 * hides the window. A left-button press starts a drag. On release after a drag, the window is
 * pulled back inside the screen it overlaps most, and its position is saved to configuration.
 */
using AppWriter.Core;
using AppWriter.PDFReader;
using AppWriter.Windows;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AppWriter.Windows
{
    public partial class CompactModeWindow : Window
    {
        /// <summary>
        /// Set by the left-button press that starts a drag, so the button-up handler only adjusts
        /// the position after such a press.
        /// </summary>
        private bool _inDrag;
        private AppWriterService _service;

        public CompactModeWindow(AppWriterService service)
        {
            InitializeComponent();
            _service = service;

            _service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;

            UpdateWindow();
        }

        private void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the update on this window's dispatcher, so the images change on
            // the UI thread whatever thread raised the event, and the handler returns without
            // waiting.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateWindow();
            }));
        }

        private void UpdateWindow()
        {
            // Exactly one logo is visible: the normal one when connected, the warning one
            // otherwise.
            if (_service.HasInternetConnection)
            {
                ImageAppWriterLogo.Visibility = Visibility.Visible;
                ImageAppWriterLogoWarning.Visibility = Visibility.Collapsed;
            }
            else
            {
                ImageAppWriterLogo.Visibility = Visibility.Collapsed;
                ImageAppWriterLogoWarning.Visibility = Visibility.Visible;
            }
        }

        private void Window_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            _inDrag = true;
            e.Handled = true;

            DragMove();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_inDrag)
            {
                _inDrag = false;
                e.Handled = true;

                AdjustPosition();
            }
        }

        private void AdjustPosition()
        {
            // TransformToDevice converts WPF device-independent units into pixels, the unit of
            // Forms Screen.Bounds. At 150% scaling, M11 is 1.5, so a window 200 units wide covers
            // 300 pixels.
            var dpiScaleX = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11; // DPI scale
            var dpiScaleY = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M22; // DPI scale

            var width = Width * dpiScaleX;
            var height = Height * dpiScaleY;

            var left = Left * dpiScaleX;
            var top = Top * dpiScaleY;
            var right = left + width;
            var bottom = top + height;

            var intersectArea = 0D;
            System.Windows.Forms.Screen screen = null;
            foreach (var item in System.Windows.Forms.Screen.AllScreens)
            {
                var areaLeft = item.Bounds.X;
                var areaTop = item.Bounds.Y;
                var areaRight = areaLeft + item.Bounds.Width;
                var areaBottom = areaTop + item.Bounds.Height;

                if (left <= areaRight && areaLeft <= right && top <= areaBottom && areaTop <= bottom)
                {
                    // The overlap is the intersection's width times its height. The largest
                    // overlap wins, and on a tie the earlier screen is kept.
                    var overlap = (Math.Min(right, areaRight) - Math.Max(left, areaLeft)) * (Math.Min(bottom, areaBottom) - Math.Max(top, areaTop));
                    if (overlap > intersectArea)
                    {
                        intersectArea = overlap;
                        screen = item;
                    }
                }
            }
            // A window that overlaps no screen is moved onto the primary screen.
            if (screen == null)
            {
                screen = System.Windows.Forms.Screen.PrimaryScreen;
            }
            // The overlap equals the window's area only when the window lies wholly inside the
            // chosen screen. If the window is wider than the screen, the left edge is aligned
            // first and the right edge is not checked.
            if (intersectArea < height * width)
            {
                //The window is partly off a screen, so move it back in
                var areaLeft = screen.Bounds.X;
                var areaTop = screen.Bounds.Y;
                var areaRight = areaLeft + screen.Bounds.Width;
                var areaBottom = areaTop + screen.Bounds.Height;

                if (left < areaLeft)
                {
                    // Dividing by the scale turns pixels back into the units that Left and Top
                    // use.
                    Left = areaLeft / dpiScaleX;
                }
                else if (right > areaRight)
                {
                    Left -= (right - areaRight) / dpiScaleX;
                }
                if (top < areaTop)
                {
                    Top = areaTop / dpiScaleY;
                }
                else if (bottom > areaBottom)
                {
                    Top -= (bottom - areaBottom) / dpiScaleY;
                }
            }

            // The position is saved after every drag, whether or not it was moved.
            ConfigurationManager.Configuration.ToolbarLocation = new Point(Left, Top);
        }
    }
}
