/*
 * Lets the user drag a rectangle on screen, runs OCR on the captured image, shows the recognised
 * text in a text box and then asks the service to read it aloud. The flow is driven by _status:
 * showing the window or pressing the new-read button sets Snipping, a selected area moves it to
 * OCRing, and the OCR result ends in Done, ReadyNoText or Ready. UpdateWindow turns the current
 * status into visibility of panels and buttons and must run on the UI thread. The OCR runs on a
 * background task, which writes _status directly and posts UI updates through the Dispatcher.
 * Cancels from buttons, Escape, logout or lost connection only change _status or call
 * SnippingTool.Cancel, and the task checks _status once the OCR returns.
 */
using AppWriter.Core;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.GarveTec_API;
using AppWriter.Readers;
using AppWriter.Resources;
using AppWriter.TTS;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace AppWriter.Windows
{
    public partial class SnippingReaderWindow
    {
        /// <summary>
        /// Has no storage of its own; it reads and writes the Margin of SnippingReaderBorder.
        /// </summary>
        public Thickness BorderMargin
        {
            get { return SnippingReaderBorder.Margin; }
            set { SnippingReaderBorder.Margin = value; }
        }

        private readonly AppWriterService _service;
        /// <summary>
        /// Stays IntPtr.Zero until Window_Loaded fills it.
        /// </summary>
        private IntPtr _handle;

        /// <summary>
        /// Each value has a case in UpdateWindow that decides which panels and buttons are visible.
        /// </summary>
        private enum SnippingStatus
        {
            Ready,
            ReadyNoText,
            Snipping,
            OCRing,
            Done
        }

        /// <summary>
        /// Written on the UI thread by the handlers and on a pool thread by the OCR task; the task
        /// compares it after the OCR to notice a cancel.
        /// </summary>
        private SnippingStatus _status;

        public SnippingReaderWindow(AppWriterService service)
        {
            InitializeComponent();
            _service = service;
            // Both service handlers only cancel a selection that is in progress; they leave an OCR
            // already running alone.
            _service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
            _service.LoggedOut += _service_LoggedOut;

            SnippingTool.AreaSelected += SnippingTool_AreaSelected;
            SnippingTool.Canceled += SnippingTool_Canceled;

            // EnsureHandle creates the Win32 handle without showing the window, so the text box
            // reader is registered under this handle from construction on.
            var handle = new WindowInteropHelper(Window.GetWindow(SnippingReaderTextBox)).EnsureHandle();
            AppWriterService.InternalTextBoxes.Add(handle, new Helpers.WpfInternalTextBoxReader(SnippingReaderTextBox));
        }

        private void UpdateWindow()
        {
            // Every element is reset to its default first, so each case below only has to switch
            // on what it needs.
            SnippingReaderNoText.Visibility = Visibility.Hidden;
            SnippingReaderStartText.Visibility = Visibility.Hidden;
            OCRStackPanel.Visibility = Visibility.Hidden;
            SnippingReaderTextBoxScrollViewer.Visibility = Visibility.Hidden;

            // The separator is visible by default; only Ready hides it, while ReadyNoText sets it
            // visible again explicitly.
            ButtonsSeparator.Visibility = Visibility.Visible;
            BtnNewScreenRead.Visibility = Visibility.Hidden;            
            BtnCancelSnippingReader.Visibility = Visibility.Hidden;
            BtnCloseSnippingReader.Visibility = Visibility.Hidden;            

            switch (_status)
            {
                case SnippingStatus.Ready:
                    ButtonsSeparator.Visibility = Visibility.Hidden;
                    BtnNewScreenRead.Visibility = Visibility.Visible;                   
                    BtnCloseSnippingReader.Visibility = Visibility.Visible;
                    break;
                case SnippingStatus.ReadyNoText:
                    SnippingReaderNoText.Visibility = Visibility.Visible;
                    ButtonsSeparator.Visibility = Visibility.Visible;
                    BtnNewScreenRead.Visibility = Visibility.Visible;
                    BtnCloseSnippingReader.Visibility = Visibility.Visible;
                    break;
                case SnippingStatus.Snipping:
                    SnippingReaderStartText.Visibility = Visibility.Visible;                    
                    BtnCancelSnippingReader.Visibility = Visibility.Visible;
                    break;
                case SnippingStatus.OCRing:
                    OCRStackPanel.Visibility = Visibility.Visible;
                    BtnCancelSnippingReader.Visibility = Visibility.Visible;
                    break;
                case SnippingStatus.Done:
                    SnippingReaderTextBoxScrollViewer.Visibility = Visibility.Visible;
                    BtnNewScreenRead.Visibility = Visibility.Visible;                    
                    BtnCloseSnippingReader.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Snip runs on the UI thread at least 50 ms later, after the calling handler has returned
        /// and its UpdateWindow call has been made; Activate then brings this window forward.
        /// </summary>
        private void StartSnipping()
        {
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(50);
                Dispatcher.Invoke(() =>
                {
                    SnippingTool.Snip();
                    Activate();
                });
            });
        }

        private void BtnNewSnippingRead_Click(object sender, RoutedEventArgs e)
        {
            // Status goes to Snipping before the snip starts, so Escape in Window_KeyDown and the
            // cancel handlers see it at once.
            _status = SnippingStatus.Snipping;
            UpdateWindow();
            StartSnipping();
        }

        private void BtnCloseSnippingReader_Click(object sender, RoutedEventArgs e)
        {
            _service.GoogleAnalyticsHelper.PostEvent("SnippingToolClosed", "Feature", "Snipping Tool");
            // _status is not changed here; the next time the window is shown,
            // Window_IsVisibleChanged sets Snipping again.
            this.Hide();
        }

        private void BtnCancelSnippingReader_Click(object sender, RoutedEventArgs e)
        {
            // Also ends a running OCR: its result is dropped when it arrives.
            _status = SnippingStatus.Ready;
            SnippingTool.Cancel();
            _service.GoogleAnalyticsHelper.PostEvent("SnippingToolClosed", "Feature", "Snipping Tool");
            this.Hide();
        }

        private void SnippingTool_AreaSelected(object sender, AreaSelectedEventArgs e)
        {
            _service.GoogleAnalyticsHelper.PostEvent("RectangleDrawn", "Feature", "Snipping Tool");

            // StartNew with an async lambda returns a Task wrapping a Task; neither is awaited, so
            // this handler returns immediately and errors are handled only inside the lambda.
            Task.Factory.StartNew(async () =>
            {
                // GetTempFileName creates each file empty on disk; the finally block deletes both
                // on every path, including the early returns.
                var screenSelectionFileName = Path.GetTempFileName();
                var screenSelectionOCRFileName = Path.GetTempFileName();
                try
                {
                    // Set before the image is saved, so a cancel that comes during the save is
                    // also noticed after the OCR.
                    _status = SnippingStatus.OCRing;

                    e.Image.Save(screenSelectionFileName, ImageFormat.Png);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateWindow();
                    }));

                    string selectedText = null;

                    var profileName = ConfigurationManager.Configuration.ProfileName;
                    // A blocking call that writes the recognised text into the second temp file;
                    // lines are joined with "\n", so lines "Hello" and "World" give
                    // "Hello\nWorld".
                    _service.OCRForSingleFile(profileName, screenSelectionFileName, screenSelectionOCRFileName, "text", OCRProvider.Google);
                    selectedText = string.Join("\n", File.ReadAllLines(screenSelectionOCRFileName));
                    // Cancelled, or a new snip started, while the OCR ran.
                    if (_status != SnippingStatus.OCRing)
                    {
                        return;
                    }

                    // Only an empty result counts as no text; text made only of whitespace is
                    // treated as text and shown.
                    if (string.IsNullOrEmpty(selectedText))
                    {
                        _status = SnippingStatus.ReadyNoText;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateWindow();
                        }));
                        return;
                    }
                    else
                    {
                        _status = SnippingStatus.Done;
                        // Invoke blocks until the text box holds the text, has its caret at 0 and
                        // has focus, and only then does the read-aloud call start.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            UpdateWindow();
                            SnippingReaderTextBox.Text = selectedText;
                            SnippingReaderTextBox.CaretIndex = 0;
                            UpdateLayout();
                            Activate();
                            SnippingReaderTextBox.Focus();
                        }));

                        try
                        {
                            await _service.ReadFromLastNonIgnoredWindowAsync();
                        }
                        catch (Exception ex)
                        {
                            // Errors from reading aloud do not change _status; the text stays
                            // shown and only a message box appears, with a specific message for
                            // too much text.
                            Logger.LogExeption(ex, ex.Message);
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (ex is TextLengthExceededTTSException)
                                {
                                    MessageBox.Show(this, Translations.You_have_selected_too_much_text_try_selecting_less, Translations.Error);
                                    return;
                                }

                                MessageBox.Show(this, string.Format(Translations.Unexpected_error_with_code, ex.Message), Translations.Error);
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The OCR or its result file failed: the window leaves the OCR state and shows
                    // the error, unless the user has cancelled meanwhile.
                    Logger.LogExeption(ex, ex.Message);
                    if (_status == SnippingStatus.OCRing)
                    {
                        _status = SnippingStatus.Ready;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            UpdateWindow();
                            MessageBox.Show(this, string.Format(Translations.Unexpected_error_with_code, ex.Message), Translations.Error);
                        }));
                    }
                }
                finally
                {
                    File.Delete(screenSelectionFileName);
                    File.Delete(screenSelectionOCRFileName);
                }
            });
        }

        private void SnippingTool_Canceled(object sender, EventArgs e)
        {
            // Setting Ready here also makes a pending OCR task drop its result, since the task
            // only continues while the status is OCRing.
            _status = SnippingStatus.Ready;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateWindow();
            }));
        }

        private void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
        {
            if (!_service.HasInternetConnection)
            {
                Dispatcher.BeginInvoke(new Action( () =>
                {
                    // The status is checked inside the dispatched callback, so it is the value at
                    // the time the callback runs, not when the event was raised.
                    if (_status == SnippingStatus.Snipping)
                    {
                        SnippingTool.Cancel();
                    }
                }));
            }
        }

        private void _service_LoggedOut(object sender, LoggedOutEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A logout cancels only a selection in progress; Ready, Done or OCRing states are
                // left as they are.
                if (_status == SnippingStatus.Snipping)
                {
                    SnippingTool.Cancel();
                }
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _handle = new WindowInteropHelper(this).Handle;
            // The handle exists from Loaded onwards. The OR keeps every existing extended style
            // bit and only adds WS_EX_TOOLWINDOW.
            WinApi.SetWindowLong(_handle, WinApi.GWL_EXSTYLE,
                WinApi.GetWindowLong(_handle, WinApi.GWL_EXSTYLE) | WinApi.WS_EX_TOOLWINDOW);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the window becomes visible a new selection starts; becoming hidden has no
            // effect here.
            if ((bool)e.NewValue)
            {
                _status = SnippingStatus.Snipping;
                UpdateWindow();
                StartSnipping();
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape has an effect only while selecting; _status is not changed in this handler
            // before the window hides.
            if (_status == SnippingStatus.Snipping && e.Key == System.Windows.Input.Key.Escape)
            {
                SnippingTool.Cancel();
                this.Hide();
            }
        }
    }
}
