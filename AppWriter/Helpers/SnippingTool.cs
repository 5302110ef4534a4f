using System;
using System.Drawing;
using System.Windows.Forms;

namespace AppWriter.Helpers
{
    public class AreaSelectedEventArgs : EventArgs
    {
        /// <summary>
        /// The selected area of the screen.
        /// </summary>
        public Image Image { get; }

        public AreaSelectedEventArgs(Image image)
        {
            Image = image;
        }
    }

    /// <summary>
    /// Lets the user select an area of the screen: a window over a screenshot of all screens, on
    /// which a rectangle is dragged with the left mouse button. The right button or Escape cancels.
    /// </summary>
    public static class SnippingTool
    {
        public static event EventHandler<AreaSelectedEventArgs> AreaSelected;
        public static event EventHandler Canceled;

        private static SnippingForm _form;

        /// <summary>
        /// Shows the selection window and returns; AreaSelected or Canceled follows. Cancel and
        /// the selection must come on the thread that called Snip.
        /// </summary>
        public static void Snip()
        {
            CloseForm();
            var bounds = SystemInformation.VirtualScreen;
            var screenshot = new Bitmap(bounds.Width, bounds.Height);
            using (var graphics = Graphics.FromImage(screenshot))
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            _form = new SnippingForm(screenshot, bounds);
            _form.Show();
        }

        /// <summary>
        /// Ends a running snip and raises Canceled.
        /// </summary>
        public static void Cancel()
        {
            if (CloseForm())
            {
                Canceled?.Invoke(null, EventArgs.Empty);
            }
        }

        private static void OnAreaSelected(Image image)
        {
            CloseForm();
            AreaSelected?.Invoke(null, new AreaSelectedEventArgs(image));
        }

        private static bool CloseForm()
        {
            if (_form == null)
            {
                return false;
            }
            _form.Close();
            _form = null;
            return true;
        }

        private class SnippingForm : Form
        {
            private readonly Bitmap _screenshot;
            private Point _start;
            private Rectangle _selection;
            private bool _selecting;

            public SnippingForm(Bitmap screenshot, Rectangle bounds)
            {
                _screenshot = screenshot;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
                ShowInTaskbar = false;
                Cursor = Cursors.Cross;
                DoubleBuffered = true;
                KeyPreview = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The screenshot is dimmed, except the selection.
                e.Graphics.DrawImage(_screenshot, 0, 0);
                using (var shade = new SolidBrush(Color.FromArgb(96, Color.White)))
                {
                    e.Graphics.FillRectangle(shade, ClientRectangle);
                }
                if (_selecting)
                {
                    e.Graphics.DrawImage(_screenshot, _selection, _selection, GraphicsUnit.Pixel);
                    e.Graphics.DrawRectangle(Pens.Red, _selection);
                }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    Cancel();
                    return;
                }
                _start = e.Location;
                _selection = new Rectangle(e.Location, Size.Empty);
                _selecting = true;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (_selecting)
                {
                    _selection = Rectangle.FromLTRB(Math.Min(_start.X, e.X), Math.Min(_start.Y, e.Y), Math.Max(_start.X, e.X), Math.Max(_start.Y, e.Y));
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (!_selecting || e.Button != MouseButtons.Left)
                {
                    return;
                }
                _selecting = false;
                // A click without a drag selects nothing; the user may drag again.
                if (_selection.Width == 0 || _selection.Height == 0)
                {
                    Invalidate();
                    return;
                }
                OnAreaSelected(_screenshot.Clone(_selection, _screenshot.PixelFormat));
            }

            protected override void OnKeyDown(KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Cancel();
                }
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                _screenshot.Dispose();
                base.OnFormClosed(e);
            }
        }
    }
}
