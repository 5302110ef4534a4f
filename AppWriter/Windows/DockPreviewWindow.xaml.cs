/*
 * Shows a preview of where an app bar window would dock: the window becomes a band against the
 * chosen edge of the screen under the mouse cursor and is animated to stretch along that edge.
 * ShowDockPreview scales the band thickness by the display DPI and computes the target rectangle
 * from that screen's working area. It places the window at the starting point with zero length
 * through SetWindowPos and then hands the rectangle to AnimateDockPreview. FadeClose fades the
 * opacity to zero over the same duration and closes the window once the fade finishes.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media.Animation;
using AppWriter.Helpers;
using AppWriter.Interop;

namespace AppWriter.Windows
{
    public partial class DockPreviewWindow
    {
        /// <summary>
        /// Edge of the current preview; ShowDockPreview sets it and AnimateDockPreview reads it to
        /// choose which properties to animate.
        /// </summary>
        public AppBarEdge Edge;
        /// <summary>
        /// Seconds used by both the stretch animation and the fade animation.
        /// </summary>
        private double _animationDuration = 0.3;
        
        public DockPreviewWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the dock preview with animation.
        /// </summary>
        public void FadeClose()
        {
            var da = new DoubleAnimation(0, new Duration(TimeSpan.FromSeconds(_animationDuration)));
            // Close runs only after the fade completes, so the window stays on screen until its
            // opacity reaches zero.
            da.Completed += (sender, e) => Close();

            BeginAnimation(OpacityProperty, da);
        }

        /// <summary>
        /// Shows the window docked in the proposed edge
        /// </summary>
        /// <param name="appBarHandle">The appbar windows handle</param>
        /// <param name="previewStartingPoint">The starting point for the animation</param>
        /// <param name="proposedEdge">The proposed edge</param>
        /// <param name="edgeSize">The dimensions of the preview window</param>
        public void ShowDockPreview(IntPtr appBarHandle, System.Windows.Point previewStartingPoint, AppBarEdge proposedEdge, int edgeSize)
        {
            Edge = proposedEdge;

            double dpiWidthFactor = 1;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                dpiWidthFactor = g.DpiX / 96;
            }

            // Example: an edgeSize of 100 at 120 DPI becomes round(1.25 × 100) = 125.
            edgeSize = (int) Math.Round(dpiWidthFactor*edgeSize);

            var rc_original = new RECT();

            Opacity = 0;
            // The window is shown while fully transparent so that WindowInteropHelper below
            // returns a real handle for SetWindowPos.
            Show();

            WinApi.GetWindowRect(appBarHandle, ref rc_original);

            var rect = new RECT();
            // The target monitor is the one under the mouse cursor, which is not necessarily the
            // one holding the app bar.
            var windowScreen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            if (Edge == AppBarEdge.Top || Edge == AppBarEdge.Bottom)
            {
                rect.left = windowScreen.WorkingArea.X;
                // For horizontal edges the band spans the working area width; for example X = 0
                // and Width = 1920 with a factor of 1.25 give right = round(1920 / 1.25) = 1536.
                rect.right = (int) Math.Round(windowScreen.WorkingArea.X + windowScreen.WorkingArea.Width / dpiWidthFactor);

                if (Edge == AppBarEdge.Top)
                {
                    rect.top = windowScreen.WorkingArea.Y;
                }
                else
                {
                    // A bottom band starts edgeSize above the working area's bottom, so its
                    // thickness ends at the screen edge.
                    rect.top = windowScreen.WorkingArea.Bottom - edgeSize;
                }
                rect.Height = rect.Height - edgeSize;
            }
            else
            {
                rect.top = windowScreen.WorkingArea.Y;
                rect.bottom = (int) Math.Round(windowScreen.WorkingArea.Y + windowScreen.WorkingArea.Height / dpiWidthFactor);

                if (Edge == AppBarEdge.Left)
                {
                    rect.left = windowScreen.WorkingArea.X;
                }
                else
                {
                    // A right band starts edgeSize left of the working area's right side,
                    // mirroring the bottom case.
                    rect.left = windowScreen.WorkingArea.Right - edgeSize;
                }
                rect.Width = rect.Width - edgeSize;
            }

            var abData = new APPBARDATA(appBarHandle);
            abData.uEdge = (int)Edge;
            abData.rc = rect;

            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            if (Edge == AppBarEdge.Top || Edge == AppBarEdge.Bottom)
            {
                // The band starts with zero width and full thickness at the starting X, and the
                // animation then grows Left and Width from there; with flags 0 SetWindowPos
                // applies both the position and the size.
                WinApi.SetWindowPos(windowHandle, IntPtr.Zero, (int)Math.Round(previewStartingPoint.X), abData.rc.top, 0, edgeSize, 0);
            }
            else
            {
                // Vertical edges mirror this: the band starts with zero height at the starting Y
                // and is later animated through Top and Height.
                WinApi.SetWindowPos(windowHandle, IntPtr.Zero, abData.rc.left, (int)Math.Round(previewStartingPoint.Y), edgeSize, 0, 0);
            }

            Opacity = 1;
            AnimateDockPreview(abData.rc);
        }

        private void AnimateDockPreview(RECT previewRect)
        {
            // Invoke runs the storyboard on the window's dispatcher thread, which WPF animations
            // of this window need.
            Dispatcher.Invoke(() =>
            {
                Storyboard story = new Storyboard();

                if (Edge == AppBarEdge.Top || Edge == AppBarEdge.Bottom)
                {
                    DoubleAnimation animation_Left = new DoubleAnimation(previewRect.left, TimeSpan.FromSeconds(_animationDuration));
                    Storyboard.SetTarget(animation_Left, this);
                    Storyboard.SetTargetProperty(animation_Left, new PropertyPath(LeftProperty));
                    story.Children.Add(animation_Left);

                    DoubleAnimation animation_Width = new DoubleAnimation(previewRect.Width, TimeSpan.FromSeconds(_animationDuration));
                    Storyboard.SetTarget(animation_Width, this);
                    Storyboard.SetTargetProperty(animation_Width, new PropertyPath(WidthProperty));
                    story.Children.Add(animation_Width);
                }
                else
                {
                    DoubleAnimation animation_Top = new DoubleAnimation(previewRect.top, TimeSpan.FromSeconds(_animationDuration));
                    Storyboard.SetTarget(animation_Top, this);
                    Storyboard.SetTargetProperty(animation_Top, new PropertyPath(TopProperty));
                    story.Children.Add(animation_Top);

                    DoubleAnimation animation_Height = new DoubleAnimation(previewRect.Height, TimeSpan.FromSeconds(_animationDuration));
                    Storyboard.SetTarget(animation_Height, this);
                    Storyboard.SetTargetProperty(animation_Height, new PropertyPath(HeightProperty));
                    story.Children.Add(animation_Height);
                }

                // The storyboard keeps its final values after the animations end, so the preview
                // stays at full size until FadeClose.
                BeginStoryboard(story);
            });
        }
    }
}
