using System;
using System.Windows;
using System.Windows.Interop;
using AppWriter.Interop;

namespace AppWriter.Helpers
{
    /// <summary>
    /// A screen edge; Left to Bottom are the shell's ABE_* values.
    /// </summary>
    public enum AppBarEdge
    {
        Left = 0,
        Top = 1,
        Right = 2,
        Bottom = 3,
        None = 4
    }

    /// <summary>
    /// Docks a window as an app bar at an edge of its screen (SHAppBarMessage): the window is
    /// stretched along the edge and the shell keeps that strip free of other windows.
    /// </summary>
    public class DockHelper
    {
        /// <summary>
        /// Raised by every Dock with its edge, None when undocked.
        /// </summary>
        public event EventHandler<AppBarEdge> PreviewDocked;

        private IntPtr _hwnd;
        private int _callbackMessage;
        private AppBarEdge _edge = AppBarEdge.None;

        /// <summary>
        /// The window's rectangle before docking; its height (top, bottom) or width (left,
        /// right) is the bar's thickness, and undocking gives the window its size back.
        /// </summary>
        private RECT _undockedRect;

        public void Init(IntPtr hwnd)
        {
            _hwnd = hwnd;
            _callbackMessage = WinApi.RegisterWindowMessage("AppWriterAppBarMessage");
            HwndSource.FromHwnd(hwnd).AddHook(WndProc);
        }

        public void Dock(AppBarEdge edge)
        {
            var data = new APPBARDATA(_hwnd);
            if (edge == AppBarEdge.None)
            {
                if (_edge != AppBarEdge.None)
                {
                    WinApi.SHAppBarMessage(WinApi.ABM_REMOVE, ref data);
                    WinApi.SetWindowPos(_hwnd, IntPtr.Zero, 0, 0, _undockedRect.Width, _undockedRect.Height, WinApi.SWP_NOMOVE | WinApi.SWP_NOZORDER | WinApi.SWP_NOACTIVATE);
                }
                _edge = edge;
            }
            else
            {
                if (_edge == AppBarEdge.None)
                {
                    WinApi.GetWindowRect(_hwnd, ref _undockedRect);
                    data.uCallbackMessage = _callbackMessage;
                    WinApi.SHAppBarMessage(WinApi.ABM_NEW, ref data);
                }
                _edge = edge;
                SetPosition();
            }
            PreviewDocked?.Invoke(this, edge);
        }

        /// <summary>
        /// The edge of the screen under the point that the point lies within margin pixels of,
        /// or None.
        /// </summary>
        public AppBarEdge GetMouseEdge(Point screenPoint, int margin)
        {
            var bounds = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)screenPoint.X, (int)screenPoint.Y)).Bounds;
            if (screenPoint.Y <= bounds.Top + margin)
            {
                return AppBarEdge.Top;
            }
            if (screenPoint.Y >= bounds.Bottom - 1 - margin)
            {
                return AppBarEdge.Bottom;
            }
            if (screenPoint.X <= bounds.Left + margin)
            {
                return AppBarEdge.Left;
            }
            if (screenPoint.X >= bounds.Right - 1 - margin)
            {
                return AppBarEdge.Right;
            }
            return AppBarEdge.None;
        }

        /// <summary>
        /// Proposes the whole screen to the shell, which moves the proposal off other app bars;
        /// the bar then takes its thickness at the edge and the window is placed there.
        /// </summary>
        private void SetPosition()
        {
            var data = new APPBARDATA(_hwnd);
            data.uEdge = (int)_edge;
            var screen = System.Windows.Forms.Screen.FromHandle(_hwnd).Bounds;
            data.rc.left = screen.Left;
            data.rc.top = screen.Top;
            data.rc.right = screen.Right;
            data.rc.bottom = screen.Bottom;
            WinApi.SHAppBarMessage(WinApi.ABM_QUERYPOS, ref data);
            switch (_edge)
            {
                case AppBarEdge.Left:
                    data.rc.right = data.rc.left + _undockedRect.Width;
                    break;
                case AppBarEdge.Top:
                    data.rc.bottom = data.rc.top + _undockedRect.Height;
                    break;
                case AppBarEdge.Right:
                    data.rc.left = data.rc.right - _undockedRect.Width;
                    break;
                case AppBarEdge.Bottom:
                    data.rc.top = data.rc.bottom - _undockedRect.Height;
                    break;
            }
            WinApi.SHAppBarMessage(WinApi.ABM_SETPOS, ref data);
            WinApi.SetWindowPos(_hwnd, IntPtr.Zero, data.rc.left, data.rc.top, data.rc.Width, data.rc.Height, WinApi.SWP_NOZORDER | WinApi.SWP_NOACTIVATE);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The shell tells of changes (taskbar, other app bars, resolution) that move the bar.
            if (msg == _callbackMessage && wParam.ToInt32() == WinApi.ABN_POSCHANGED && _edge != AppBarEdge.None)
            {
                SetPosition();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}
