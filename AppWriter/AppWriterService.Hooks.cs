using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.Readers;
using AppWriter.WebSockets;

namespace AppWriter
{
    /// <summary>
    /// Start and end of the reading and writing half, the global keyboard and mouse hooks, and the
    /// windows the program follows: the window in front, and the last one that is not one of the
    /// program's own (the ignore list), whose text is read and written.
    /// </summary>
    public partial class AppWriterService
    {
        /// <summary>
        /// The program's own text boxes, by the handle of their window; InternalTextBoxReader reads
        /// them. The windows add themselves from their own threads.
        /// </summary>
        public static IDictionary<IntPtr, IInternalTextBox> InternalTextBoxes { get; } = new ConcurrentDictionary<IntPtr, IInternalTextBox>();

        public static ScreenReader ScreenReader { get; private set; }

        private static readonly HashSet<IntPtr> _ignoredWindows = new HashSet<IntPtr>();
        private static readonly HashSet<IntPtr> _nonActivatableWindows = new HashSet<IntPtr>();
        private static readonly List<IRectable> _mouseIgnoredWindows = new List<IRectable>();

        public event EventHandler<WithInjectedKeyEventArgs> KeyDown;
        public event EventHandler<WithInjectedKeyEventArgs> KeyUp;
        public event EventHandler<HandledMouseEventArgs> MouseDown;
        public event EventHandler<HandledMouseEventArgs> MouseUp;
        public event EventHandler<HandledMouseEventArgs> MouseWheel;
        public event EventHandler<HandledMouseEventArgs> MouseMove;

        /// <summary>
        /// The window in front.
        /// </summary>
        public IntPtr CurrentWindow { get; private set; }

        private IntPtr _lastNonIgnoredWindow;

        private Thread _hookThread;
        private IntPtr _keyboardHook;
        private IntPtr _mouseHook;
        private IntPtr _foregroundHook;
        // Held here so that the callbacks live as long as Windows calls them.
        private WinApi.HookProc _keyboardHookProc;
        private WinApi.HookProc _mouseHookProc;
        private WinApi.WinEventProc _foregroundProc;

        private static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// A window of the program's own: its text is never read or written, and the window in
        /// front before it stays the one the program works with.
        /// </summary>
        public static void AddWindowToIgnoreList(IntPtr hWnd)
        {
            lock (_ignoredWindows)
            {
                _ignoredWindows.Add(hWnd);
            }
        }

        /// <summary>
        /// A window that must not take the foreground: when it does, the last window in front gets
        /// it back.
        /// </summary>
        public static void AddWindowToNonActivatableList(IntPtr hWnd)
        {
            lock (_nonActivatableWindows)
            {
                _nonActivatableWindows.Add(hWnd);
            }
        }

        public static void RemoveWindowsFromNonActivatableList(IntPtr hWnd)
        {
            lock (_nonActivatableWindows)
            {
                _nonActivatableWindows.Remove(hWnd);
            }
        }

        /// <summary>
        /// A window whose clicks don't move the caret of the window being typed in, so the keys
        /// typed there stay the context of predictions.
        /// </summary>
        public static void AddWindowToMouseIgnoreList(IRectable window)
        {
            lock (_mouseIgnoredWindows)
            {
                _mouseIgnoredWindows.Add(window);
            }
        }

        private static bool IsIgnored(IntPtr hWnd)
        {
            lock (_ignoredWindows)
            {
                return _ignoredWindows.Contains(hWnd);
            }
        }

        private static bool IsNonActivatable(IntPtr hWnd)
        {
            lock (_nonActivatableWindows)
            {
                return _nonActivatableWindows.Contains(hWnd);
            }
        }

        private static bool IsInMouseIgnoredWindow(int x, int y)
        {
            lock (_mouseIgnoredWindows)
            {
                // A window's rectangle is read on the window's own thread.
                return _mouseIgnoredWindows.Any(window => (window is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess()
                    ? dispatcherObject.Dispatcher.Invoke(() => window.GetRect()) : window.GetRect()).Contains(x, y));
            }
        }

        partial void OnCreated()
        {
            ScreenReader = new ScreenReader(this);
            RenewTTSPlayer();
        }

        /// <summary>
        /// Starts the language engine, the browser bridge (a local JSON-RPC WebSocket server the
        /// browser add-ins connect to, on the port of the appSetting WebSocketPort) and, on Windows,
        /// the hooks and the screen reader.
        /// </summary>
        partial void OnInitialized()
        {
            NlpManager.Initialize();

            try
            {
                JsonRpcWebSocketServer.Start("ws://127.0.0.1:" + System.Configuration.ConfigurationManager.AppSettings["WebSocketPort"]);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }

            if (IsWindows)
            {
                StartHooks();
                ScreenReader.Start();
            }
        }

        partial void OnClosing()
        {
            StopReading();
            JsonRpcWebSocketServer.Stop();

            if (IsWindows)
            {
                ScreenReader.Stop();
                StopHooks();
            }
        }

        partial void OnReadSettingsChanged()
        {
            RenewTTSPlayer();
            SetUpNlpManager();
        }

        /// <summary>
        /// The low-level hooks and the foreground event are called on the thread that set them,
        /// which must run a message loop: a thread with a dispatcher of its own.
        /// </summary>
        private void StartHooks()
        {
            _keyboardHookProc = KeyboardHookProc;
            _mouseHookProc = MouseHookProc;
            _foregroundProc = ForegroundProc;

            _hookThread = ThreadFactory.StartNewWithDispatcherBackground("AppWriterService.Hooks", () =>
            {
                var module = WinApi.GetModuleHandle(null);
                _keyboardHook = WinApi.SetWindowsHookEx(WinApi.WH_KEYBOARD_LL, _keyboardHookProc, module, 0);
                _mouseHook = WinApi.SetWindowsHookEx(WinApi.WH_MOUSE_LL, _mouseHookProc, module, 0);
                _foregroundHook = WinApi.SetWinEventHook(WinApi.EVENT_SYSTEM_FOREGROUND, WinApi.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _foregroundProc, 0, 0, WinApi.WINEVENT_OUTOFCONTEXT);
            }, ApartmentState.STA);
        }

        private void StopHooks()
        {
            Dispatcher.FromThread(_hookThread).Invoke(() =>
            {
                WinApi.UnhookWindowsHookEx(_keyboardHook);
                WinApi.UnhookWindowsHookEx(_mouseHook);
                WinApi.UnhookWinEvent(_foregroundHook);
            });
            _hookThread.Shutdown();
        }

        /// <summary>
        /// Follows the window in front. A non-activatable window hands the foreground back; any
        /// other window that is not ignored becomes the one the program works with, and the engine
        /// is inactive until something is typed in it.
        /// </summary>
        private void UpdateCurrentWindow(IntPtr hWnd)
        {
            if (hWnd == CurrentWindow)
            {
                return;
            }
            CurrentWindow = hWnd;

            if (IsNonActivatable(hWnd) && _lastNonIgnoredWindow != IntPtr.Zero)
            {
                WinApi.SetForegroundWindow(_lastNonIgnoredWindow);
            }
            else if (hWnd != IntPtr.Zero && !IsIgnored(hWnd))
            {
                _lastNonIgnoredWindow = hWnd;
                SelectedPDF_Url_In_IE = GetBrowserUrl(hWnd);
                lock (_typedText)
                {
                    _typedText.Clear();
                }
                SetEngineState(ENGINE_STATE.ENGINE_INACTIVE);
            }
        }

        /// <summary>
        /// The reader of the last window in front that is not one of the program's own.
        /// </summary>
        private Reader CreateReader()
        {
            if (IsWindows)
            {
                UpdateCurrentWindow(WinApi.GetForegroundWindow());
            }

            return ReaderFactory.CreateReader(_lastNonIgnoredWindow);
        }

        /// <summary>
        /// The address shown in a window of Windows' own web browser, found among the shell's
        /// browser windows; null for any other window.
        /// </summary>
        private static string GetBrowserUrl(IntPtr hWnd)
        {
            if (WinApi.GetWindowClassName(hWnd) != "IEFrame")
            {
                return null;
            }

            try
            {
                var shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
                var windows = BindingWrapper.InvokeMethod(shell, "Windows");
                var count = (int)BindingWrapper.GetProperty(windows, "Count");
                for (var i = 0; i < count; i++)
                {
                    var window = BindingWrapper.InvokeMethod(windows, "Item", i);
                    if (window != null && Convert.ToInt64(BindingWrapper.GetProperty(window, "HWND")) == hWnd.ToInt64())
                    {
                        return (string)BindingWrapper.GetProperty(window, "LocationURL");
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }

            return null;
        }

        /// <summary>
        /// The caret of the window in front, in screen pixels; an empty rectangle when the window
        /// shows no system caret.
        /// </summary>
        public Rectangle GetCaretInfo()
        {
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
            if (!WinApi.GetGUIThreadInfo(WinApi.GetWindowThreadProcessId(CurrentWindow, IntPtr.Zero), ref info) || info.hwndCaret == IntPtr.Zero)
            {
                return Rectangle.Empty;
            }

            var point = new POINT { x = info.rcCaret.left, y = info.rcCaret.top };
            WinApi.ClientToScreen(info.hwndCaret, ref point);

            return new Rectangle(point.x, point.y, info.rcCaret.right - info.rcCaret.left, info.rcCaret.bottom - info.rcCaret.top);
        }

        private static Keys GetModifierKeys()
        {
            var keys = Keys.None;
            if ((WinApi.GetAsyncKeyState((int)Keys.ShiftKey) & 0x8000) != 0)
                keys |= Keys.Shift;
            if ((WinApi.GetAsyncKeyState((int)Keys.ControlKey) & 0x8000) != 0)
                keys |= Keys.Control;
            if ((WinApi.GetAsyncKeyState((int)Keys.Menu) & 0x8000) != 0)
                keys |= Keys.Alt;

            return keys;
        }

        private static bool IsModifier(Keys keyCode)
        {
            return keyCode == Keys.LShiftKey || keyCode == Keys.RShiftKey || keyCode == Keys.ShiftKey
                || keyCode == Keys.LControlKey || keyCode == Keys.RControlKey || keyCode == Keys.ControlKey
                || keyCode == Keys.LMenu || keyCode == Keys.RMenu || keyCode == Keys.Menu
                || keyCode == Keys.LWin || keyCode == Keys.RWin || keyCode == Keys.Capital;
        }

        /// <summary>
        /// The character a key types on the keyboard layout, '\0' for keys that type none (dead
        /// keys, which only mark the next letter, included).
        /// </summary>
        private static char GetCharacter(int vkCode, bool shift)
        {
            var code = WinApi.MapVirtualKey((uint)vkCode, WinApi.MAPVK_VK_TO_CHAR);
            if (code == 0 || (code & 0x80000000) != 0 || char.IsControl((char)code))
            {
                return '\0';
            }

            var character = (char)code;
            return char.IsLetter(character) && shift == Control.IsKeyLocked(Keys.CapsLock) ? char.ToLower(character) : character;
        }

        private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    var data = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                    var message = wParam.ToInt32();
                    var isDown = message == WinApi.WM_KEYDOWN || message == WinApi.WM_SYSKEYDOWN;
                    var e = new WithInjectedKeyEventArgs((Keys)data.vkCode | GetModifierKeys(), (data.flags & WinApi.LLKHF_INJECTED) != 0);

                    (isDown ? KeyDown : KeyUp)?.Invoke(this, e);

                    if (e.Handled)
                    {
                        return (IntPtr)1;
                    }
                    if (isDown && !IsModifier(e.KeyCode) && !IsIgnored(CurrentWindow))
                    {
                        OnKeyTyped(e, GetCharacter((int)data.vkCode, e.Shift));
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            }

            return WinApi.CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        private IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    var data = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(MSLLHOOKSTRUCT));
                    EventHandler<HandledMouseEventArgs> handler = null;
                    var button = MouseButtons.None;
                    var delta = 0;
                    var message = wParam.ToInt32();
                    switch (message)
                    {
                        case WinApi.WM_LBUTTONDOWN: handler = MouseDown; button = MouseButtons.Left; break;
                        case WinApi.WM_RBUTTONDOWN: handler = MouseDown; button = MouseButtons.Right; break;
                        case WinApi.WM_MBUTTONDOWN: handler = MouseDown; button = MouseButtons.Middle; break;
                        case WinApi.WM_LBUTTONUP: handler = MouseUp; button = MouseButtons.Left; break;
                        case WinApi.WM_RBUTTONUP: handler = MouseUp; button = MouseButtons.Right; break;
                        case WinApi.WM_MBUTTONUP: handler = MouseUp; button = MouseButtons.Middle; break;
                        case WinApi.WM_MOUSEWHEEL: handler = MouseWheel; delta = (short)(data.mouseData >> 16); break;
                        case WinApi.WM_MOUSEMOVE: handler = MouseMove; break;
                    }

                    var e = new HandledMouseEventArgs(button, button == MouseButtons.None ? 0 : 1, data.pt.x, data.pt.y, delta);
                    handler?.Invoke(this, e);

                    if (e.Handled)
                    {
                        return (IntPtr)1;
                    }
                    // A click may move the caret, so the keys typed before it are no context.
                    if ((message == WinApi.WM_LBUTTONDOWN || message == WinApi.WM_RBUTTONDOWN || message == WinApi.WM_MBUTTONDOWN)
                        && !IsInMouseIgnoredWindow(data.pt.x, data.pt.y))
                    {
                        lock (_typedText)
                        {
                            _typedText.Clear();
                        }
                    }
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            }

            return WinApi.CallNextHookEx(_mouseHook, nCode, wParam, lParam);
        }

        private void ForegroundProc(IntPtr hWinEventHook, uint eventType, IntPtr hWnd, int idObject, int idChild, uint idEventThread, uint dwmsEventTime)
        {
            try
            {
                UpdateCurrentWindow(hWnd);
            }
            catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
            }
        }
    }
}
