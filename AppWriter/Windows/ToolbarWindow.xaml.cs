/*
 * Runs the floating toolbar: it builds and owns the settings pop-ups, the attachment panels shown
 * beneath it, and several windows that each live on their own STA dispatcher thread. It also
 * routes the service's hook, playback, profile, login and connectivity events to button states.
 * Cross-thread windows are always reached through their own dispatcher, while the pop-ups, OCR,
 * log and compact windows share the toolbar's thread. Dragging the window feeds DockHelper and a
 * preview window on a separate thread, and releasing over the top edge docks it. The constructor
 * must run before Window_Loaded, which needs the native handle to set styles, owners and
 * DockHelper. Closing first hides everything and undocks, then Window_Closed closes each window
 * before shutting down its thread.
 */
using AppWriter.Core;
using AppWriter.Extensions;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.GarveTec_API;
using AppWriter.NLP;
using AppWriter.OfflineContent;
using AppWriter.Readers;
using AppWriter.Resources;
using AppWriter.TTS;
using AppWriter.Windows.ContextMenuWindows;
using AppWriter.Windows.ToolbarAttachmentWindows;
using AppWriter.Xaml.Elements;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media;

namespace AppWriter.Windows
{
	public partial class ToolbarWindow : Window
	{
		/// <summary>
		/// Set by the constructor, so the most recently built toolbar is the one the static
		/// IsDocked reads.
		/// </summary>
		private static ToolbarWindow Instance;

		/// <summary>
		/// Index passed to GetWindowLong/SetWindowLong to read or write the extended window style.
		/// </summary>
		private const int GWL_EXSTYLE = -20;

		private const int WS_EX_TOOLWINDOW = 128;

		/// <summary>
		/// Extended style bit that stops a click from activating the window, so the window that had
		/// focus keeps it.
		/// </summary>
		private const int WS_EX_NOACTIVATE = 134217728;

		/// <summary>
		/// Bitwise complement of WS_EX_NOACTIVATE (~134217728 == -134217729); AND-ing a style with
		/// it clears only that bit.
		/// </summary>
		private const int WS_EX_NOACTIVATE_OFF = -134217729;

		public static readonly DependencyProperty _isDockedProperty = DependencyProperty.Register("_isDocked", typeof(bool), typeof(ToolbarWindow), new UIPropertyMetadata(false));

		/// <summary>
		/// Besides setting the dependency property, the setter saves the value to configuration
		/// unless the window is closing. Because of that, the undock done in Window_Closing leaves
		/// IsToolbarDocked as it was, and Window_IsVisibleChanged reads that value to dock again.
		/// </summary>
		private bool _isDocked
		{
			get
			{
				return (bool)GetValue(_isDockedProperty);
			}
			set
			{
				SetValue(_isDockedProperty, value);
				if (!_isClosing)
				{
					try
					{
						// A failed save is logged and dropped; the dependency property has already
						// taken the new value.
						ConfigurationManager.Configuration.IsToolbarDocked = value;
					}
					catch (Exception ex)
					{
						Logger.LogExeption(ex, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Read in OpenContextMenuWindow when it works out how far above the button a pop-up may
		/// go.
		/// </summary>
		public Thickness BorderMargin
		{
			get
			{
				return Border.Margin;
			}
			set
			{
				Border.Margin = value;
			}
		}

		/// <summary>
		/// True while the compact window is showing; the toolbar itself is hidden for that whole
		/// time.
		/// </summary>
		public bool IsCompactMode
		{
			get
			{
				return _compactModeWindow.IsVisible;
			}
		}

		/// <summary>
		/// Returns false when no toolbar has been constructed yet.
		/// </summary>
		public static bool IsDocked
		{
			get
			{
				ToolbarWindow instance = ToolbarWindow.Instance;
				if (instance == null)
				{
					return false;
				}
				return instance._isDocked;
			}
		}

		[DllImport("user32.dll", CharSet = CharSet.None, ExactSpelling = false)]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		/// <summary>
		/// The previous style that SetWindowLong returns is ignored at every call site.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.None, ExactSpelling = false)]
		public static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		private readonly AppWriterService _service;

		/// <summary>
		/// Edge under the cursor at the last drag step. HandleDockDrag acts only when this changes,
		/// and while it is not None it passes a margin of 15 to GetMouseEdge.
		/// </summary>
		private AppBarEdge _currentMouseEdge = AppBarEdge.None;

		/// <summary>
		/// Each of these threads runs its own dispatcher, and the window created on it can only be
		/// touched through that dispatcher.
		/// </summary>
		private Thread _dockPreviewWindowThread;

		private Thread _dictionaryWindowThread;

		private Thread _readAloudWindowThread;

		private Thread _speechToTextWindowThread;

		private Thread _snippingReaderThread;

		private bool _isClosing;

		private DockHelper _dockHelper;

		/// <summary>
		/// Set when a left-button drag starts and cleared on button-up, so LocationChanged knows to
		/// run the dock-drag logic.
		/// </summary>
		private bool _inDrag;

		private bool _isDictionaryEnabled = true;

		/// <summary>
		/// Panels that sit under the toolbar; making one visible hides the rest, see
		/// _attachmentWindow_IsVisibleChanged.
		/// </summary>
		private List<Window> _attachmentWindows = new List<Window>();

		/// <summary>
		/// Set by PlaybackStarted and by PlayBtn_Click; cleared by PlaybackStopped and by
		/// PlayBtn_Click's finally. While it is true, PlayBtn_Click returns at once.
		/// </summary>
		private bool _isPlaying;

		/// <summary>
		/// Snapshot of _isPlaying taken at every hook mouse-down and cleared on mouse-up.
		/// PlayBtn_Click uses it to ignore a click whose press began during playback.
		/// </summary>
		private bool _isPlayingOnMouseDown;

		/// <summary>
		/// Debounces F8: auto-repeat key-downs are ignored until any key-up resets this flag.
		/// </summary>
		private bool _shortcutReleased = true;

		/// <summary>
		/// Set by the loading button so a finished background lookup neither changes the buttons
		/// nor opens the dictionary.
		/// </summary>
		private bool _dictionaryLookUpCancelled = false;

		/// <summary>
		/// Starts at DateTime.MinValue, so the first PDF notice always passes the elapsed-time
		/// check.
		/// </summary>
		private DateTime _latestPDFMessage;

		private DockPreviewWindow _dockPreviewWindow;

		private DictionaryWindow _dictionaryWindow;

		private OCRWindow _ocrWindow;

		private CompactModeWindow _compactModeWindow;

		private LogWindow _logWindow;

		private MenuContextMenuWindow _menuWindow;

		private ReadSettingsContextMenuWindow _readWindow;

		private WriteSettingsContextMenuWindow _writeWindow;

		private LanguageContextMenuWindow _languageWindow;

		private ReconnectWindow _reconnectWindow;

		private ReadAloudWindow _readAloudWindow;

		private SnippingReaderWindow _snippingReaderWindow;

		private TextToSpeechFileWindow _textToSpeechFileWindow;

		private SpeechToTextWindow _speechToTextWindow;

		private IntPtr _handle;

		/// <summary>
		/// Button under the cursor at the last hook left-click, or null. While this or
		/// _loadingButton is non-null, the toolbar carries WS_EX_NOACTIVATE until mouse-up.
		/// </summary>
		private ToolbarButton _mouseDownButton;

		private GifImage _loadingButton;

		/// <summary>
		/// Created on the first qualifying mouse-up and reused after that.
		/// </summary>
		private System.Timers.Timer _focusOutTimer;

		/// <summary>
		/// Coalesces geometry updates: it stays true from the moment an update is queued until that
		/// queued update finishes.
		/// </summary>
		private bool _ignoreResize;

		public ToolbarWindow(AppWriterService service)
		{
			ToolbarWindow.Instance = this;
			InitializeComponent();
			_service = service;
			// Only the value "true", in any letter case, disables the dictionary; a missing
			// setting reads as "", which keeps it enabled.
			_isDictionaryEnabled = (System.Configuration.ConfigurationManager.AppSettings["DisableDictionary"] ?? "").ToLower() != "true";
			ProfileWorkHandler.Init();
			PlayBtn.ApplyTemplate();
			ReadSettingsBtn.ApplyTemplate();
			WriteSettingsBtn.ApplyTemplate();
			DictionaryLookUpBtn.ApplyTemplate();
			LanguageBtn.ApplyTemplate();
			WarningBtn.ApplyTemplate();
			CompactModeBtn.ApplyTemplate();
			MenuBtn.ApplyTemplate();
			// Restores the saved position; AdjustPosition in Window_Loaded then pulls it back onto
			// a screen if needed.
			Left = ConfigurationManager.Configuration.ToolbarLocation.X;
			Top = ConfigurationManager.Configuration.ToolbarLocation.Y;
			// The empty delegate only starts a dispatcher thread; HandleDockDrag later creates
			// each DockPreviewWindow on it.
			_dockPreviewWindowThread = ThreadFactory.StartNewWithDispatcherBackground("DockPreviewWindow", delegate
			{
			}, ApartmentState.STA);
			_logWindow = new LogWindow(_service);
			_ocrWindow = new OCRWindow(_service);
			_compactModeWindow = new CompactModeWindow(_service);
			_dictionaryWindowThread = ThreadFactory.StartNewWithDispatcherBackground("DictionaryWindow", delegate
			{
				// Each background UI thread sets the translation provider before it constructs its
				// window.
				Xaml.Elements.Translation.TranslationManager.Current.TranslationProvider = new Xaml.Elements.Translation.ResxTranslationProvider(Translations.ResourceManager);
				_dictionaryWindow = new DictionaryWindow(_service);
			}, ApartmentState.STA);
			_menuWindow = new MenuContextMenuWindow(_service);
			_readWindow = new ReadSettingsContextMenuWindow(_service);
			_writeWindow = new WriteSettingsContextMenuWindow(_service);
			_languageWindow = new LanguageContextMenuWindow(_service);
			// The four pop-ups are moved to -10000 and then shown and hidden. They get created and
			// laid out without appearing on screen, so OpenContextMenuWindow can measure them
			// later.
			_writeWindow.Left = (_languageWindow.Left = (_readWindow.Left = (_menuWindow.Left = -10000.0)));
			_writeWindow.Top = (_languageWindow.Top = (_readWindow.Top = (_menuWindow.Top = -10000.0)));
			_menuWindow.Show();
			_readWindow.Show();
			_writeWindow.Show();
			_languageWindow.Show();
			_menuWindow.Hide();
			_readWindow.Hide();
			_writeWindow.Hide();
			_languageWindow.Hide();
			_reconnectWindow = new ReconnectWindow(_service);
			_textToSpeechFileWindow = new TextToSpeechFileWindow(_service);
			_readAloudWindowThread = ThreadFactory.StartNewWithDispatcherBackground("ReadAloudWindow", delegate
			{
				Xaml.Elements.Translation.TranslationManager.Current.TranslationProvider = new Xaml.Elements.Translation.ResxTranslationProvider(Translations.ResourceManager);
				_readAloudWindow = new ReadAloudWindow(_service);
			}, ApartmentState.STA);
			_speechToTextWindowThread = ThreadFactory.StartNewWithDispatcherBackground("SpeechToTextWindow", delegate
			{
				Xaml.Elements.Translation.TranslationManager.Current.TranslationProvider = new Xaml.Elements.Translation.ResxTranslationProvider(Translations.ResourceManager);
				_speechToTextWindow = new SpeechToTextWindow(_service);
			}, ApartmentState.STA);
			_snippingReaderThread = ThreadFactory.StartNewWithDispatcherBackground("SnippingReader", delegate
			{
				Xaml.Elements.Translation.TranslationManager.Current.TranslationProvider = new Xaml.Elements.Translation.ResxTranslationProvider(Translations.ResourceManager);
				_snippingReaderWindow = new SnippingReaderWindow(_service);
			}, ApartmentState.STA);
			// Reconnect and text-to-speech-file run on this thread; the other three entries were
			// created on their own threads.
			_attachmentWindows.Add(_reconnectWindow);
			_attachmentWindows.Add(_readAloudWindow);
			_attachmentWindows.Add(_textToSpeechFileWindow);
			_attachmentWindows.Add(_speechToTextWindow);
			_attachmentWindows.Add(_snippingReaderWindow);
			// Culture changes are marshalled onto the toolbar's dispatcher, because UpdateWindow
			// touches the toolbar's controls.
			Xaml.Elements.Translation.TranslationManager.Current.CultureChanged += delegate
			{
				base.Dispatcher.Invoke((Action)UpdateWindow);
			};
			// These handlers each marshal to the right dispatcher before touching any UI.
			_service.KeyDown += _service_KeyDown;
			_service.KeyUp += _service_KeyUp;
			_service.MouseDown += _service_MouseDown;
			_service.MouseUp += _service_MouseUp;
			_service.PlaybackStarted += _service_PlaybackStarted;
			_service.PlaybackStopped += _service_PlaybackStopped;
			_service.PlaybackLoading += _service_PlaybackLoading;
			_service.ProfileChanged += _service_ProfileChanged;
			_service.LoggedOut += _service_LoggedOut;
			_service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
			AppWriterService.OfflineContentManager.OnOfflineContentUpdated += OfflineContentManager_OnOfflineContentUpdated;
			_compactModeWindow.PreviewMouseDoubleClick += CompactModeWindow_PreviewMouseDoubleClick;
			_compactModeWindow.IsVisibleChanged += CompactModeWindow_IsVisibleChanged;
			_menuWindow.SnippingReader.PreviewMouseLeftButtonUp += SnippingReader_PreviewMouseLeftButtonUp;
			_menuWindow.TextToSpeechFile.PreviewMouseLeftButtonUp += TextToSpeechFile_PreviewMouseLeftButtonUp;
			_menuWindow.OCR.PreviewMouseLeftButtonUp += OCR_PreviewMouseLeftButtonUp;
			_menuWindow.Minimize.PreviewMouseLeftButtonUp += Minimize_PreviewMouseLeftButtonUp;
			_menuWindow.Log.PreviewMouseLeftButtonUp += Log_PreviewMouseLeftButtonUp;
			_menuWindow.Deactivated += _menuWindow_Deactivated;
			_readWindow.Deactivated += _readWindow_Deactivated;
			_writeWindow.Deactivated += _writeWindow_Deactivated;
			_languageWindow.Deactivated += _languageWindow_Deactivated;
			_languageWindow.LanguageClicked += _languageWindow_LanguageClicked;
			// Visibility, location and size changes of any attachment all re-run the shared
			// layout, so the panels stay stacked under the toolbar.
			_reconnectWindow.IsVisibleChanged += _attachmentWindow_IsVisibleChanged;
			_reconnectWindow.LocationChanged += _attachmentWindow_LocationChanged;
			_reconnectWindow.SizeChanged += _attachmentWindow_SizeChanged;
			_readAloudWindow.IsVisibleChanged += _attachmentWindow_IsVisibleChanged;
			_readAloudWindow.LocationChanged += _attachmentWindow_LocationChanged;
			_readAloudWindow.SizeChanged += _attachmentWindow_SizeChanged;
			_snippingReaderWindow.IsVisibleChanged += _attachmentWindow_IsVisibleChanged;
			_snippingReaderWindow.LocationChanged += _attachmentWindow_LocationChanged;
			_snippingReaderWindow.SizeChanged += _attachmentWindow_SizeChanged;
			_textToSpeechFileWindow.IsVisibleChanged += _attachmentWindow_IsVisibleChanged;
			_textToSpeechFileWindow.LocationChanged += _attachmentWindow_LocationChanged;
			_textToSpeechFileWindow.SizeChanged += _attachmentWindow_SizeChanged;
			_speechToTextWindow.IsVisibleChanged += _attachmentWindow_IsVisibleChanged;
			_speechToTextWindow.LocationChanged += _attachmentWindow_LocationChanged;
			_speechToTextWindow.SizeChanged += _attachmentWindow_SizeChanged;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The handle exists only once the window is loaded, which is why styles, owners and
			// docking are set up here and not in the constructor.
			_handle = new WindowInteropHelper(this).Handle;
			AppWriterService.AddWindowToIgnoreList(_handle);
			// The tool-window style keeps the toolbar off the taskbar and the Alt+Tab list.
			SetWindowLong(_handle, GWL_EXSTYLE, GetWindowLong(_handle, GWL_EXSTYLE) | WS_EX_TOOLWINDOW);
			// Only windows created on this thread are given the toolbar as owner; the others live
			// on separate dispatcher threads.
			_logWindow.Owner = this;
			_ocrWindow.Owner = this;
			_menuWindow.Owner = this;
			_readWindow.Owner = this;
			_writeWindow.Owner = this;
			_languageWindow.Owner = this;
			_reconnectWindow.Owner = this;
			_textToSpeechFileWindow.Owner = this;
			// The position is corrected before DockHelper is initialised with the handle.
			AdjustPosition();
			_dockHelper = new DockHelper();
			// Subscribed before Init so no dock notification is missed.
			_dockHelper.PreviewDocked += _dockHelper_PreviewDocked;
			_dockHelper.Init(_handle);
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Deferred with BeginInvoke. On show, it hides compact mode, refreshes the buttons,
			// resets the stop button and docks again if the saved setting says so. On hide, it
			// undocks and hides every pop-up and attachment.
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				if ((bool)e.NewValue)
				{
					_compactModeWindow.Hide();
					UpdateWindow();
					StopBtn.Visibility = Visibility.Collapsed;
					StopBtn.IsChecked = false;
					if (ConfigurationManager.Configuration.IsToolbarDocked)
					{
						_dockHelper.Dock(AppBarEdge.Top);
					}
				}
				else
				{
					if (_isDocked)
					{
						_dockHelper.Dock(AppBarEdge.None);
					}
					_languageWindow.Hide();
					_menuWindow.Hide();
					_readWindow.Hide();
					_writeWindow.Hide();
					_reconnectWindow.Hide();
					_textToSpeechFileWindow.Hide();
					// These three windows belong to other threads, so each one is hidden
					// synchronously on its own dispatcher.
					Dispatcher.FromThread(_speechToTextWindowThread).Invoke(_speechToTextWindow.Hide);
					Dispatcher.FromThread(_snippingReaderThread).Invoke(_snippingReaderWindow.Hide);
					Dispatcher.FromThread(_readAloudWindowThread).Invoke(_readAloudWindow.Hide);
				}
			});
		}

		private void Window_LocationChanged(object sender, EventArgs e)
		{
			// DragMove raises LocationChanged on every move, so the attachments follow the toolbar
			// and the dock preview is updated while dragging.
			UpdateAttachmentWindowGeometries();
			if (_inDrag)
			{
				HandleDockDrag();
			}
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateAttachmentWindowGeometries();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Set before anything else so the undock below does not save a docked value of false
			// to configuration.
			_isClosing = true;
			_logWindow.Hide();
			_ocrWindow.Hide();
			_menuWindow.Hide();
			_readWindow.Hide();
			_writeWindow.Hide();
			_languageWindow.Hide();
			_reconnectWindow.Hide();
			_textToSpeechFileWindow.Hide();
			_compactModeWindow.Hide();
			Dispatcher.FromThread(_dictionaryWindowThread).Invoke(_dictionaryWindow.Hide);
			Dispatcher.FromThread(_readAloudWindowThread).Invoke(_readAloudWindow.Hide);
			Dispatcher.FromThread(_speechToTextWindowThread).Invoke(_speechToTextWindow.Hide);
			Dispatcher.FromThread(_snippingReaderThread).Invoke(_snippingReaderWindow.Hide);
			if (_isDocked)
			{
				_dockHelper.Dock(AppBarEdge.None);
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			_logWindow.Close();
			_ocrWindow.Close();
			_menuWindow.Close();
			_readWindow.Close();
			_writeWindow.Close();
			_languageWindow.Close();
			_reconnectWindow.Close();
			_textToSpeechFileWindow.Close();
			_compactModeWindow.Close();
			Logger.Log("Closing _dockPreviewWindow...");
			// Each cross-thread window is closed on its own dispatcher before its thread is shut
			// down.
			CloseDockPreviewWindow(true);
			_dockPreviewWindowThread.Shutdown();
			Logger.Log("Closed _dockPreviewWindow.");
			Logger.Log("Closing _dictionaryWindow...");
			Dispatcher.FromThread(_dictionaryWindowThread).Invoke(_dictionaryWindow.Close);
			_dictionaryWindowThread.Shutdown();
			Logger.Log("Closed _dictionaryWindow.");
			Logger.Log("Closing _readAloudWindow...");
			Dispatcher.FromThread(_readAloudWindowThread).Invoke(_readAloudWindow.Close);
			_readAloudWindowThread.Shutdown();
			Logger.Log("Closed _readAloudWindow.");
			Logger.Log("Closing _speechToTextWindow...");
			Dispatcher.FromThread(_speechToTextWindowThread).Invoke(_speechToTextWindow.Close);
			_speechToTextWindowThread.Shutdown();
			Logger.Log("Closed _speechToTextWindow.");
			Logger.Log("Closing _snippingReaderWindow...");
			Dispatcher.FromThread(_snippingReaderThread).Invoke(_snippingReaderWindow.Close);
			_snippingReaderThread.Shutdown();
			Logger.Log("Closed _snippingReaderWindow.");
			// ProfileWorkHandler is closed last, matching its Init at the start of the
			// constructor.
			ProfileWorkHandler.Close();
		}

		/// <summary>
		/// Clears or sets the docked flag from the reported edge, with one exception. When the
		/// toolbar is already docked and compact mode is visible, it stays docked. For example, the
		/// compact button shows the compact window and then hides the toolbar, and the hide undocks
		/// with None. _isDocked stays true and the saved setting stays true, so the toolbar docks
		/// again when it reappears.
		/// </summary>
		private void _dockHelper_PreviewDocked(object sender, AppBarEdge edge)
		{
			if (!_isDocked || !_compactModeWindow.IsVisible)
			{
				_isDocked = edge != AppBarEdge.None;
			}
			if (_isDocked)
			{
				// Invoking an empty delegate at ApplicationIdle priority waits until the
				// dispatcher has run all queued work of higher priority.
				Dispatcher.Invoke(delegate
				{
				}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			}
		}

		private void HandleDockDrag()
		{
			// Any drag movement first releases a docked toolbar so it can move freely.
			if (_isDocked)
			{
				_dockHelper.Dock(AppBarEdge.None);
			}
			POINT cursorPos = default(POINT);
			WinApi.GetCursorPos(ref cursorPos);
			// 15 while an edge is active and 0 otherwise, so entering and leaving an edge use
			// different margins.
			int margin = (_currentMouseEdge != AppBarEdge.None) ? 15 : 0;
			AppBarEdge edge = _dockHelper.GetMouseEdge(new Point(cursorPos.x, cursorPos.y), margin);
			// Nothing changes until the cursor's edge differs from the last step, so the preview
			// is not rebuilt on every move.
			if (edge == _currentMouseEdge)
			{
				return;
			}
			_currentMouseEdge = edge;
			if (edge == AppBarEdge.Top)
			{
				CloseDockPreviewWindow(true);
				// Border belongs to the toolbar thread, so its height is read here before the work
				// moves to the preview thread.
				int dockPreviewHeight = (int)Math.Round(Border.ActualHeight);
				Dispatcher.FromThread(_dockPreviewWindowThread).BeginInvoke((Action)delegate
				{
					DockPreviewWindow dockPreviewWindow = new DockPreviewWindow();
					_dockPreviewWindow = dockPreviewWindow;
					dockPreviewWindow.ShowDockPreview(_handle, new Point(cursorPos.x, cursorPos.y), edge, dockPreviewHeight);
				});
			}
			else
			{
				// Any edge other than Top, including None, just fades out an open preview.
				CloseDockPreviewWindow();
			}
		}

		private void HandleDockDragEnd()
		{
			AppBarEdge dockPreviewEdge = AppBarEdge.None;
			// The preview's visibility and edge can only be read on its own thread, so this blocks
			// until that thread answers.
			Dispatcher.FromThread(_dockPreviewWindowThread).Invoke(delegate
			{
				if (_dockPreviewWindow?.IsVisible ?? false)
				{
					dockPreviewEdge = ((_dockPreviewWindow != null) ? _dockPreviewWindow.Edge : AppBarEdge.None);
				}
			});
			// Docks only when the toolbar is not already docked and a visible preview named an
			// edge. The preview closes without a fade because the real dock takes its place.
			if (!_isDocked && dockPreviewEdge != AppBarEdge.None)
			{
				CloseDockPreviewWindow(false);
				_dockHelper.Dock(dockPreviewEdge);
			}
		}

		/// <summary>
		/// Closes synchronously on the preview's dispatcher, and clears the field whether or not a
		/// window was open.
		/// </summary>
		private void CloseDockPreviewWindow(bool fadeOut = true)
		{
			DockPreviewWindow dockPreviewWindow = _dockPreviewWindow;
			if (dockPreviewWindow != null)
			{
				if (fadeOut)
				{
					dockPreviewWindow.Dispatcher.Invoke(dockPreviewWindow.FadeClose);
				}
				else
				{
					dockPreviewWindow.Dispatcher.Invoke(dockPreviewWindow.Close);
				}
			}
			_dockPreviewWindow = null;
		}

		/// <summary>
		/// Loading state shows only LoadingBtn; clicking it stops reading just as StopBtn does.
		/// </summary>
		private void _service_PlaybackLoading(object sender, EventArgs e)
		{
			Dispatcher.Invoke((Action)delegate
			{
				PlayBtn.Visibility = Visibility.Collapsed;
				LoadingBtn.Visibility = Visibility.Visible;
				StopBtn.Visibility = Visibility.Collapsed;
				StopBtn.IsChecked = false;
			});
		}

		/// <summary>
		/// Play, loading and stop buttons show one at a time; StopBtn's checked state follows its
		/// visibility.
		/// </summary>
		private void _service_PlaybackStarted(object sender, EventArgs e)
		{
			_isPlaying = true;
			Dispatcher.Invoke((Action)delegate
			{
				PlayBtn.Visibility = Visibility.Collapsed;
				LoadingBtn.Visibility = Visibility.Collapsed;
				StopBtn.Visibility = Visibility.Visible;
				StopBtn.IsChecked = true;
			});
		}

		private void _service_PlaybackStopped(object sender, EventArgs e)
		{
			_isPlaying = false;
			Dispatcher.Invoke((Action)delegate
			{
				PlayBtn.Visibility = Visibility.Visible;
				LoadingBtn.Visibility = Visibility.Collapsed;
				StopBtn.Visibility = Visibility.Collapsed;
				StopBtn.IsChecked = false;
			});
		}

		/// <summary>
		/// Acts only on a bare F8 while shortcuts are enabled; F8 with Alt, Ctrl or Shift passes
		/// through untouched.
		/// </summary>
		private void _service_KeyDown(object sender, WithInjectedKeyEventArgs e)
		{
			if (ConfigurationManager.Configuration.IsShortcutsDisabled || e.KeyCode != System.Windows.Forms.Keys.F8 || e.Alt || e.Control || e.Shift)
			{
				return;
			}
			e.Handled = true;
			if (_shortcutReleased)
			{
				_shortcutReleased = false;
				// PlayBtn's visibility decides the toggle: visible means start reading, otherwise
				// stop.
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					if (PlayBtn.Visibility == Visibility.Visible)
					{
						PlayBtn_Click(PlayBtn, null);
					}
					else
					{
						StopBtn_Click(PlayBtn, null);
					}
				});
			}
		}

		private void _service_KeyUp(object sender, WithInjectedKeyEventArgs e)
		{
			_shortcutReleased = true;
		}

		private void _service_MouseDown(object sender, System.Windows.Forms.HandledMouseEventArgs e)
		{
			// Taken for every button before the left-button check, so it always reflects the state
			// at the latest press.
			_isPlayingOnMouseDown = _isPlaying;
			if (e.Button != System.Windows.Forms.MouseButtons.Left)
			{
				return;
			}
			// The hook calls this on its own thread; the buttons are read on theirs.
			base.Dispatcher.Invoke(delegate
			{
				if (PlayBtn.IsMouseOver)
				{
					_mouseDownButton = PlayBtn;
				}
				else if (LoadingBtn.IsMouseOver)
				{
					// The two loading buttons go into _loadingButton instead, but they count the
					// same for the no-activate switch below.
					_loadingButton = LoadingBtn;
				}
				else if (StopBtn.IsMouseOver)
				{
					_mouseDownButton = StopBtn;
				}
				else if (DictionaryLookUpBtn.IsMouseOver)
				{
					_mouseDownButton = DictionaryLookUpBtn;
				}
				else if (DictionaryLookUpLoadingBtn.IsMouseOver)
				{
					_loadingButton = DictionaryLookUpLoadingBtn;
				}
			});

			// Marks the toolbar non-activating for the length of the click, so the window whose
			// text is read keeps focus.
			if (_mouseDownButton != null || _loadingButton != null)
			{
				AppWriterService.AddWindowToNonActivatableList(_handle);
				int exstyle = GetWindowLong(_handle, GWL_EXSTYLE);
				SetWindowLong(_handle, GWL_EXSTYLE, exstyle | WS_EX_NOACTIVATE);
			}
		}

		private void _service_MouseUp(object sender, System.Windows.Forms.HandledMouseEventArgs e)
		{
			_isPlayingOnMouseDown = false;
			if (_mouseDownButton != null || _loadingButton != null)
			{
				// Undoes the mouse-down changes: the service list entry and the WS_EX_NOACTIVATE
				// bit.
				AppWriterService.RemoveWindowsFromNonActivatableList(_handle);
				int exstyle = GetWindowLong(_handle, GWL_EXSTYLE);
				SetWindowLong(_handle, GWL_EXSTYLE, exstyle & WS_EX_NOACTIVATE_OFF);
				_mouseDownButton = null;
				_loadingButton = null;
				// Ten milliseconds after release, focus moves to FocusOutElement. Stop then Start
				// restarts the single-shot timer if clicks come close together, and Elapsed runs
				// on a pool thread, hence the BeginInvoke.
				if (_focusOutTimer == null)
				{
					_focusOutTimer = new System.Timers.Timer(10.0);
					_focusOutTimer.AutoReset = false;
					_focusOutTimer.Elapsed += delegate(object elapsedSender, ElapsedEventArgs evt)
					{
						base.Dispatcher.BeginInvoke((Action)delegate
						{
							FocusOutElement.Focus();
						});
					};
				}
				_focusOutTimer.Stop();
				_focusOutTimer.Start();
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			// DragMove returns only once the button is released, so the toolbar sees the drag
			// through LocationChanged.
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
				// Finishes a drag: docks if a preview was showing, then pulls the window back on
				// screen and saves its position.
				HandleDockDragEnd();
				AdjustPosition();
			}
		}

		/// <summary>
		/// Converts the window from DIPs to device pixels with the DPI transform and finds the
		/// screen that overlaps it most, falling back to the primary screen. If the window is not
		/// wholly on that screen, it shifts it back inside. For example, at a scale of 1.5, Width
		/// 400 and Left 1000 give 600 px and 1500 px. On a screen from 0 to 1920 the right edge is
		/// 2100, so Left drops by 180 / 1.5 = 120 to 880.
		/// </summary>
		private void AdjustPosition()
		{
			double scale = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M11;
			double scaleY = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.M22;
			double winSX = base.Width * scale;
			double winSY = base.Height * scaleY;
			double winX = Left * scale;
			double winY = Top * scaleY;
			double winEX = winX + winSX;
			double winEY = winY + winSY;
			double maxArea = 0.0;
			System.Windows.Forms.Screen maxAreaScreen = null;
			System.Windows.Forms.Screen[] allScreens = System.Windows.Forms.Screen.AllScreens;
			foreach (System.Windows.Forms.Screen screen in allScreens)
			{
				double mSX = screen.Bounds.X;
				double mSY = screen.Bounds.Y;
				double mEX = mSX + screen.Bounds.Width;
				double mEY = mSY + screen.Bounds.Height;
				// Touching edges pass this test but add zero area, so they never win over the 0.0
				// starting value.
				if (winX <= mEX && mSX <= winEX && winY <= mEY && mSY <= winEY)
				{
					double overlapArea = (Math.Min(winEX, mEX) - Math.Max(winX, mSX)) * (Math.Min(winEY, mEY) - Math.Max(winY, mSY));
					if (overlapArea > maxArea)
					{
						maxArea = overlapArea;
						maxAreaScreen = screen;
					}
				}
			}
			if (maxAreaScreen == null)
			{
				maxAreaScreen = System.Windows.Forms.Screen.PrimaryScreen;
			}
			// An overlap smaller than the window's full area means part of it is off that screen.
			if (maxArea < winSY * winSX)
			{
				double mSX2 = maxAreaScreen.Bounds.X;
				double mSY2 = maxAreaScreen.Bounds.Y;
				double mEX2 = mSX2 + maxAreaScreen.Bounds.Width;
				double mEY2 = mSY2 + maxAreaScreen.Bounds.Height;
				// Left and right are exclusive checks, so a window wider than the screen is only
				// aligned to the left edge.
				if (winX < mSX2)
				{
					Left = mSX2 / scale;
				}
				else if (winEX > mEX2)
				{
					Left -= (winEX - mEX2) / scale;
				}
				if (winY < mSY2)
				{
					Top = mSY2 / scaleY;
				}
				else if (winEY > mEY2)
				{
					Top -= (winEY - mEY2) / scaleY;
				}
			}
			// Saved after every adjustment, whether or not the window moved.
			ConfigurationManager.Configuration.ToolbarLocation = new Point(Left, Top);
		}

		private async void PlayBtn_Click(object sender, MouseButtonEventArgs e)
		{
			// Checked before the analytics await and again afterwards through
			// _isPlayingOnMouseDown; a press that began during playback does not start a new read.
			if (_isPlaying)
			{
				return;
			}
			await _service.GoogleAnalyticsHelper.PostEvent("PlayButtonSelected", "Feature", "Prediction");
			Logger.Log("PlayBtn_Click");
			if (_isPlayingOnMouseDown)
			{
				return;
			}
			// In local-services-only mode, reading needs the profile's reader voice to be
			// downloaded offline.
			bool isOffline = AppWriterService.OfflineContentManager.OfflineVoices.Contains(_service.Profile.ReaderVoice);
			if (_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly && !isOffline)
			{
				return;
			}
			try
			{
				// A PDF URL from the browser triggers a notice, and the URL is cleared whether or
				// not the notice shows.
				if (_service.SelectedPDF_Url_In_IE != null && _service.SelectedPDF_Url_In_IE.Contains("pdf"))
				{
					string message = Translations.If_you_want_PDF_to_work_better_with_AppWriter;
					message += Translations.download_it_and_open_it_in_the_AppWriter_PDF_Viewer_instead;
					string caption = Translations.PDFinIENotSupported;
					TimeSpan time = DateTime.Now - _latestPDFMessage;
					double daysSince = time.TotalDays;
					// time.Hours is only the hour part (0 to 23), so the TotalDays test covers
					// gaps past a day. After 30 minutes, Hours is 0 and TotalDays is 0.02, so no
					// notice shows. After 25 hours, Hours is 1, so it shows. After 24h10m,
					// TotalDays is 1.007, so it shows.
					if (time.Hours > 0 || daysSince > 1.0)
					{
						_latestPDFMessage = DateTime.Now;
						System.Windows.Forms.MessageBox.Show(new System.Windows.Forms.Form
						{
							TopMost = true
						}, message, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
					}
					_service.ClearPDFURL();
				}
			}
			catch (Exception ex)
			{
				Logger.LogExeption(ex, ex.Message);
				Console.WriteLine("Can not open IE PDF" + Environment.NewLine + ex.Message);
			}
			// Set before the reader is awaited, so a second click or F8 during the await returns
			// at the top.
			_isPlaying = true;
			try
			{
				Reader reader = await _service.GetLastNonIgnoredWindowReaderAsync();
				// A reader that can select reads directly. Before that, the read-aloud panel is
				// hidden unless the user is working in it.
				if (reader.CanSelect)
				{
					Dispatcher.FromThread(_readAloudWindowThread).Invoke(delegate
					{
						if (!_readAloudWindow.IsActive)
						{
							_readAloudWindow.Hide();
						}
					});
					await _service.ReadFromLastNonIgnoredWindowAsync(reader);
				}
				else
				{
					string selectedText = reader.ReadSelection(out var _);
					if (!string.IsNullOrEmpty(selectedText))
					{
						// For sentence highlighting, the selection is copied into the read-aloud
						// panel, which is focused, and the read is started with a null reader.
						if (_service.Profile.HighlightType == HighlightType.Sentence)
						{
							Dispatcher.FromThread(_readAloudWindowThread).Invoke(delegate
							{
								_readAloudWindow.Show();
								_readAloudWindow.ReadAloudTextBox.Text = selectedText;
								_readAloudWindow.ReadAloudTextBox.SelectAll();
								_readAloudWindow.Activate();
								_readAloudWindow.ReadAloudTextBox.Focus();
							});
							await _service.ReadFromLastNonIgnoredWindowAsync(null);
						}
						else
						{
							await _service.ReadFromLastNonIgnoredWindowAsync(reader);
						}
					}
					else if (_snippingReaderWindow.IsVisible)
					{
						Dispatcher.FromThread(_snippingReaderThread).Invoke(delegate
						{
							_snippingReaderWindow.Activate();
							_snippingReaderWindow.SnippingReaderTextBox.Focus();
						});
						await _service.ReadFromLastNonIgnoredWindowAsync(null);
					}
					else if (_readAloudWindow.IsVisible)
					{
						Dispatcher.FromThread(_readAloudWindowThread).Invoke(delegate
						{
							_readAloudWindow.Activate();
							_readAloudWindow.ReadAloudTextBox.Focus();
						});
						await _service.ReadFromLastNonIgnoredWindowAsync(null);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogExeption(ex, ex.Message);
				// Queued with BeginInvoke so the message box does not block this handler; too much
				// text gets its own message.
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					if (ex is TextLengthExceededTTSException)
					{
						System.Windows.MessageBox.Show(this, Translations.You_have_selected_too_much_text_try_selecting_less, Translations.Error);
					}
					else
					{
						System.Windows.MessageBox.Show(this, string.Format(Translations.Unexpected_error_with_code, ex.Message), Translations.Error);
					}
				});
			}
			finally
			{
				// Reset here even though PlaybackStarted may have set it too; PlaybackStopped sets
				// the same value.
				_isPlaying = false;
			}
		}

		private void LoadingButton_Click(object sender, MouseButtonEventArgs e)
		{
			_service.StopReading();
		}

		private void StopBtn_Click(object sender, MouseButtonEventArgs e)
		{
			_service.StopReading();
		}

		private void ReadSettingsBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (ReadSettingsBtn.IsEnabled)
			{
				e.Handled = true;
				// When the pop-up is already open, only the check mark is cleared here;
				// _readWindow_Deactivated hides the window.
				if (!_readWindow.IsVisible)
				{
					OpenContextMenuWindow(_readWindow, ReadSettingsBtn);
					ReadSettingsBtn.IsChecked = true;
				}
				else
				{
					ReadSettingsBtn.IsChecked = false;
				}
			}
		}

		private void _readWindow_Deactivated(object sender, EventArgs e)
		{
			ReadSettingsBtn.IsChecked = false;
			// The hide is queued rather than done inside the Deactivated notification.
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				_readWindow.Hide();
			});
		}

		private void WriteSettingsBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (WriteSettingsBtn.IsEnabled)
			{
				e.Handled = true;
				if (!_writeWindow.IsVisible)
				{
					OpenContextMenuWindow(_writeWindow, WriteSettingsBtn);
					WriteSettingsBtn.IsChecked = true;
				}
				else
				{
					WriteSettingsBtn.IsChecked = false;
				}
			}
		}

		private void _writeWindow_Deactivated(object sender, EventArgs e)
		{
			WriteSettingsBtn.IsChecked = false;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				_writeWindow.Hide();
			});
		}

		private void SpeechToTextBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Dictionary<string, string> customProperties = new Dictionary<string, string> { 
				{
					"menu",
					"toolbar"
				} };
				_service.GoogleAnalyticsHelper.PostEvent("SpeechToTextSelected", "Feature", "Speech to Text", customProperties);
				// The speech-to-text window lives on its own thread, so it is shown through that
				// window's dispatcher.
				_speechToTextWindow.Dispatcher.BeginInvoke((Action)delegate
				{
					_speechToTextWindow.Show();
				});
			}
			catch (Exception ex)
			{
				Logger.LogExeption(ex, ex.Message);
				Logger.Log(ex.Message);
			}
		}

		private void DictionaryLookUpBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Does nothing until a profile has been chosen.
			if (AppWriter.Core.ConfigurationManager.Configuration.ProfileName == null)
			{
				return;
			}
			_dictionaryLookUpCancelled = false;
			DictionaryLookUpBtn.Visibility = Visibility.Collapsed;
			DictionaryLookUpLoadingBtn.Visibility = Visibility.Visible;
			// Reading the selection runs on a worker task, with the loading button shown in the
			// meantime.
			Task.Factory.StartNew(delegate
			{
				string error = null;
				string text = _service.GetSelectedText(HasSelectionContext.Other);
				if (text != null)
				{
					// Strips leading and trailing characters that are neither word characters nor
					// hyphen/dash characters. For example, «hello,» becomes hello, and well-known!
					// becomes well-known.
					text = Regex.Replace(text, "(^[^\\w‐‒–—―-]+|[^\\w‐‒–—―-]+$)", (Match m) => "");
				}
				// An empty result, or one of dashes only such as "--", has no word character and
				// asks the user to mark a word. Any inner whitespace, as in "two words", asks for
				// at most one word.
				if (string.IsNullOrEmpty(text) || !Regex.Match(text, "\\w").Success)
				{
					error = Translations.MarkAWord;
				}
				else if (Regex.Match(text, "\\s").Success)
				{
					error = Translations.MarkMaxOneWord;
				}
				Dispatcher.Invoke(delegate
				{
					// After a cancel, the result is dropped without touching the buttons or
					// opening the dictionary.
					if (!_dictionaryLookUpCancelled)
					{
						DictionaryLookUpBtn.Visibility = Visibility.Visible;
						DictionaryLookUpLoadingBtn.Visibility = Visibility.Collapsed;
						if (!string.IsNullOrEmpty(error))
						{
							System.Windows.MessageBox.Show(this, error, Translations.Error);
						}
						else
						{
							Dictionary<string, string> customProperties = new Dictionary<string, string> { { "word_count", "1" } };
							_service.GoogleAnalyticsHelper.PostEvent("LookUpWordSelected", "Feature", "Look Up Word", customProperties);
							_dictionaryWindow.Dispatcher.Invoke(delegate
							{
								// The online lookup needs a connection, the
								// UseOrdbogendotcomDictionaries setting, and local-services-only
								// switched off; otherwise the offline lookup is used.
								bool online = _service.HasInternetConnection && _service.UserInfo.AWLicenseInfo.Settings.UseOrdbogendotcomDictionaries && !_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly;
								System.Uri dictionaryUri = _service.DictionaryLookup(text, online);
								_dictionaryWindow.Show();
								_dictionaryWindow.NavigateTo(dictionaryUri.ToString(), online);
							});
						}
					}
				});
			});
		}

		private void DictionaryLookUpLoadingBtn_Click(object sender, MouseButtonEventArgs e)
		{
			// Only resets the buttons; the background task still runs, but its result is ignored.
			_dictionaryLookUpCancelled = true;
			DictionaryLookUpBtn.Visibility = Visibility.Visible;
			DictionaryLookUpLoadingBtn.Visibility = Visibility.Collapsed;
		}

		private void LanguageBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (LanguageBtn.IsEnabled)
			{
				e.Handled = true;
				if (!_languageWindow.IsVisible)
				{
					OpenContextMenuWindow(_languageWindow, LanguageBtn);
					LanguageBtn.IsChecked = true;
				}
				else
				{
					LanguageBtn.IsChecked = false;
				}
			}
		}

		private void _languageWindow_Deactivated(object sender, EventArgs e)
		{
			LanguageBtn.IsChecked = false;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				_languageWindow.Hide();
			});
		}

		private void _languageWindow_LanguageClicked(object sender, EventArgs e)
		{
			// The loading grid stays until UpdateWindow, after the profile change, collapses it
			// and shows the language button again.
			LanguageBtn.Visibility = Visibility.Collapsed;
			LoadingGrid.Visibility = Visibility.Visible;
		}

		private void MenuBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (MenuBtn.IsEnabled)
			{
				e.Handled = true;
				if (!_menuWindow.IsVisible)
				{
					OpenContextMenuWindow(_menuWindow, MenuBtn);
					MenuBtn.IsChecked = true;
				}
				else
				{
					MenuBtn.IsChecked = false;
				}
			}
		}

		private void _menuWindow_Deactivated(object sender, EventArgs e)
		{
			MenuBtn.IsChecked = false;
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				_menuWindow.Hide();
			});
		}

		private void WarningBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_reconnectWindow.Dispatcher.BeginInvoke((Action)delegate
			{
				_reconnectWindow.Show();
			});
		}

		private void CompactModeBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// The compact window opens where the toolbar was, and hiding the toolbar then runs the
			// undock and cleanup in Window_IsVisibleChanged.
			_compactModeWindow.Left = Left;
			_compactModeWindow.Top = Top;
			_compactModeWindow.Show();
			Hide();
		}

		private void CompactModeWindow_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Showing the toolbar hides the compact window through Window_IsVisibleChanged.
			Show();
		}

		private void CompactModeWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// When compact mode closes and the toolbar is not docked, the toolbar takes over the
			// compact window's position.
			if (!ConfigurationManager.Configuration.IsToolbarDocked && !(bool)e.NewValue)
			{
				Left = _compactModeWindow.Left;
				Top = _compactModeWindow.Top;
			}
		}

		private void SnippingReader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				_service.GoogleAnalyticsHelper.PostEvent("SnippingToolSelected", "Feature", "Snipping Tool");
				_menuWindow.Hide();
				// The snipping window belongs to its own thread, so it is shown through its
				// dispatcher.
				_snippingReaderWindow.Dispatcher.BeginInvoke((Action)delegate
				{
					_snippingReaderWindow.Show();
				});
			}
			catch (Exception ex)
			{
				Logger.LogExeption(ex, ex.Message);
				Logger.Log(ex.Message);
			}
		}

		private void TextToSpeechFile_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_service.GoogleAnalyticsHelper.PostEvent("CreateAudioFileSelected", "Feature", "Audio File");
			_menuWindow.Hide();
			_textToSpeechFileWindow.Show();
		}

		private void OCR_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_menuWindow.Hide();
			// A minimised OCR window is restored instead of being shown again.
			if (_ocrWindow.IsVisible && _ocrWindow.WindowState == WindowState.Minimized)
			{
				_ocrWindow.WindowState = WindowState.Normal;
			}
			else
			{
				_ocrWindow.Show();
			}
			_service.GoogleAnalyticsHelper.PostEvent("OCRSelected", "Feature", "OCR");
		}

		private void Minimize_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_menuWindow.Hide();
			// Hides the whole toolbar rather than switching to compact mode.
			Hide();
		}

		private void Log_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_logWindow.Show();
		}

		private void _attachmentWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Showing one attachment hides every other one on its own dispatcher, so at most one
			// panel is visible at a time.
			if ((bool)e.NewValue)
			{
				foreach (Window attachmentWindow in _attachmentWindows)
				{
					attachmentWindow.Dispatcher.BeginInvoke((Action)delegate
					{
						if (attachmentWindow != sender)
						{
							attachmentWindow.Hide();
						}
					});
				}
			}
			UpdateAttachmentWindowGeometries();
		}

		private void _attachmentWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateAttachmentWindowGeometries();
		}

		private void _attachmentWindow_LocationChanged(object sender, EventArgs e)
		{
			UpdateAttachmentWindowGeometries();
		}

		private void _service_ProfileChanged(object sender, EventArgs e)
		{
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				UpdateWindow();
			});
		}

		private void _service_LoggedOut(object sender, LoggedOutEventArgs e)
		{
			// On logout the dictionary is hidden synchronously and any OCR in progress is
			// cancelled, while the attachments are hidden asynchronously.
			_dictionaryWindow.Dispatcher.Invoke(delegate
			{
				_dictionaryWindow.Hide();
			});
			Dispatcher.Invoke(delegate
			{
				_ocrWindow.CancelOCR();
				_ocrWindow.Hide();
			});
			foreach (Window attachmentWindow in _attachmentWindows)
			{
				attachmentWindow.Dispatcher.BeginInvoke((Action)delegate
				{
					attachmentWindow.Hide();
				});
			}
		}

		private void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
		{
			base.Dispatcher.BeginInvoke((Action)delegate
			{
				if (_service.HasInternetConnection)
				{
					_reconnectWindow.Hide();
				}
				else if (IsVisible && !_compactModeWindow.IsVisible)
				{
					_reconnectWindow.Show();
				}
				UpdateWindow();
			});
		}

		private void OfflineContentManager_OnOfflineContentUpdated(object sender, EventArgs e)
		{
			base.Dispatcher.BeginInvoke((Action)UpdateWindow);
		}

		private void UpdateWindow()
		{
			string profileName = AppWriter.Core.ConfigurationManager.Configuration.ProfileName;
			// Leaves the buttons as they are until a user is logged in and a profile is selected.
			if (!_service.IsLoggedIn || string.IsNullOrEmpty(profileName))
			{
				return;
			}
			try
			{
				bool profileAvailable = _service.IsProfileAvailable(profileName);
				// Read aloud works offline when any voice for the profile's locale has been
				// downloaded.
				bool readAloudIsAvailableOffline = Globals.GetVoicesByLocale(profileName).Any((Voice v) => AppWriterService.OfflineContentManager.OfflineVoices.Contains(v.Name));
				bool generalDictionaryAvailable = Globals.GeneralDictionaryLanguages.Contains(profileName) || (_service.UserInfo.AWLicenseInfo.Settings.UseOrdbogendotcomDictionaries && Globals.OrdbogendotcomDictionaryLanguages.Contains(profileName));
				bool hasOfflineGeneralDictionaryAvailable = AppWriterService.OfflineContentManager.OfflineGeneralDictionaries.Contains(profileName);
				bool speechToTextPluginAvailable = _service.UserInfo.AWLicenseInfo.Settings.SpeechToText == SpeechToText.Google && Globals.SpeechToTextLanguages.Contains(AppWriter.Core.ConfigurationManager.Configuration.ProfileName);
				// A flag resource key is the profile name with "-" replaced by "_", so a name such
				// as "en-US" looks up "en_US".
				Viewbox languageFlag = Resources[profileName.Replace("-", "_")] as Viewbox;
				LanguageBtn.LanguageButtonFlagSource = languageFlag;
				LoadingGrid.Visibility = Visibility.Collapsed;
				LanguageBtn.Visibility = Visibility.Visible;
				// Play is enabled by an offline voice, or by an available profile when online
				// services are allowed.
				PlayBtn.IsEnabled = readAloudIsAvailableOffline || (!_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly && profileAvailable);
				string profileIsOffline = (_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly ? Translations.Download_language_to_enable_read_aloud : Translations.Function_not_available_no_internet_not_downloaded);
				PlayBtn.DisabledToolTip = profileIsOffline;
				ReadSettingsBtn.IsEnabled = profileAvailable;
				WriteSettingsBtn.IsEnabled = profileAvailable;
				SpeechToTextBtn.IsEnabled = _service.HasInternetConnection;
				SpeechToTextBtn.Visibility = ((!_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly && speechToTextPluginAvailable) ? Visibility.Visible : Visibility.Collapsed);
				// The dictionary button needs the configuration switch on, plus an offline
				// dictionary or an online one while online services are allowed.
				DictionaryLookUpBtn.Visibility = ((_isDictionaryEnabled && (hasOfflineGeneralDictionaryAvailable || (generalDictionaryAvailable && !_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly))) ? Visibility.Visible : Visibility.Collapsed);
				DictionaryLookUpBtn.IsEnabled = profileAvailable;
				WarningBtn.Visibility = ((!_service.HasInternetConnection) ? Visibility.Visible : Visibility.Collapsed);
				MenuBtn.IsEnabled = true;
			}
			catch (Exception e)
			{
				Logger.LogExeption(e, e.Message);
				Logger.Log("ToolbarWindow.UpdateWindow() exception: " + e);
			}
		}

		private void UpdateAttachmentWindowGeometries()
		{
			// While an update is already queued, further calls return here, so a burst of move or
			// size events results in one layout pass.
			if (_ignoreResize)
			{
				return;
			}
			_ignoreResize = true;
			try
			{
				base.Dispatcher.BeginInvoke((Action)delegate
				{
					// The toolbar's bottom minus its own top border margin. Each panel then
					// subtracts its own BorderMargin.Top, so the borders line up. For example, Top
					// 0, Height 60 and margin 10 give 50, and a panel margin of 10 puts the panel
					// at 40.
					double margin = Top + base.Height - Border.Margin.Top;
					double left = Left + 10.0;
					// Panels are inset 10 on each side. When docked, they are capped at 450 wide,
					// so a 1920 toolbar gives 1900, capped to 450.
					double width = base.Width - 20.0;
					if (_isDocked)
					{
						width = Math.Min(450.0, width);
					}
					if (_reconnectWindow.IsVisible)
					{
						_reconnectWindow.Dispatcher.Invoke(delegate
						{
							_reconnectWindow.Top = margin - _reconnectWindow.BorderMargin.Top;
							_reconnectWindow.Left = left;
							_reconnectWindow.Width = width;
						});
					}
					if (_readAloudWindow.IsVisible)
					{
						_readAloudWindow.Dispatcher.Invoke(delegate
						{
							_readAloudWindow.Top = margin - _readAloudWindow.BorderMargin.Top;
							_readAloudWindow.Left = left;
							_readAloudWindow.Width = width;
						});
					}
					if (_snippingReaderWindow.IsVisible)
					{
						_snippingReaderWindow.Dispatcher.Invoke(delegate
						{
							_snippingReaderWindow.Top = margin - _snippingReaderWindow.BorderMargin.Top;
							_snippingReaderWindow.Left = left;
							_snippingReaderWindow.Width = width;
						});
					}
					if (_textToSpeechFileWindow.IsVisible)
					{
						_textToSpeechFileWindow.Dispatcher.Invoke(delegate
						{
							_textToSpeechFileWindow.Top = margin - _textToSpeechFileWindow.BorderMargin.Top;
							_textToSpeechFileWindow.Left = left;
							_textToSpeechFileWindow.Width = width;
						});
					}
					// Unlike the other panels, the speech-to-text window is repositioned even when
					// hidden.
					_speechToTextWindow.Dispatcher.Invoke(delegate
					{
						_speechToTextWindow.Top = margin - _speechToTextWindow.BorderMargin.Top;
						_speechToTextWindow.Left = left;
						_speechToTextWindow.Width = width;
					});
					// Cleared at the end of the queued pass, which lets the next change queue a
					// new one.
					_ignoreResize = false;
				});
			}
			catch (Exception e)
			{
				Logger.LogExeption(e, e.Message);
				Logger.Log("ToolbarWindow.UpdateContextMenuGeometries() exception: " + e);
			}
		}

		private void OpenContextMenuWindow(Window window, Control button)
		{
			// Forces a layout so ActualWidth and ActualHeight are current before they are
			// measured.
			window.UpdateLayout();
			System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(_handle);
			double dpiScale = 1.0;
			using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
			{
				// Converts screen pixels to DIPs using the desktop's horizontal DPI, for example
				// 96/144 ≈ 0.667 at 150%.
				dpiScale = 96.0 / g.DpiX;
			}
			Rect scr = new Rect(new Point(screen.Bounds.Left * dpiScale, screen.Bounds.Top * dpiScale), new Size(screen.Bounds.Width * dpiScale, screen.Bounds.Height * dpiScale));
			double left = Left + button.TranslatePoint(new Point(0.0, 0.0), this).X;
			double top = Top + button.TranslatePoint(new Point(0.0, button.Height), this).Y;
			Thickness borderMargins = default(Thickness);
			Border windowBorder = (Border)window.FindName("Border");
			if (windowBorder != null)
			{
				borderMargins = windowBorder.Margin;
			}
			double windowWidth = Math.Max(window.ActualWidth, window.Width);
			double windowHeight = Math.Max(window.ActualHeight, window.Height);
			// Left-to-right places the pop-up 2 DIPs right of the button's left edge.
			// Right-to-left aligns its right edge with the button's left edge, offset by 2.
			if (FlowDirectionManager.FlowDirection == FlowDirection.LeftToRight)
			{
				left += 2.0 - borderMargins.Left;
			}
			else
			{
				left -= windowWidth - borderMargins.Left + 2.0;
			}
			top -= borderMargins.Top;
			double bottom = top + windowHeight - borderMargins.Bottom;
			double right = left + windowWidth - borderMargins.Right;
			// When the pop-up would run past the screen bottom, it moves above the button, but
			// only if that position stays below the screen top. For example, with the bottom at
			// 1080, a 300-high pop-up under a button ending at 1050 flips upward.
			if (bottom > scr.Bottom)
			{
				double aboveTop = Top - button.TranslatePoint(new Point(0.0, 0.0), this).Y - windowHeight + borderMargins.Bottom + borderMargins.Top + BorderMargin.Top + 4.0;
				if (aboveTop > scr.Top)
				{
					top = aboveTop;
				}
			}
			// Horizontal clamps keep a 5 DIP gap from the screen edges, allowing for the border
			// margin.
			if (left < scr.Left)
			{
				left = scr.Left - borderMargins.Left + 5.0;
			}
			// The right-hand test uses the right edge computed before any left clamp, so when both
			// apply, the right clamp wins.
			if (right > scr.Right)
			{
				left = scr.Right - windowWidth + borderMargins.Left - 5.0;
			}
			window.Top = top;
			window.Left = left;
			window.Show();
		}
	}
}
