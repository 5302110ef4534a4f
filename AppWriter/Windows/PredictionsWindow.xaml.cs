/*
 * Shows word predictions in a floating window that never takes focus, in two paged columns:
 * primary and secondary. It places itself at the text caret or at a saved location, reads
 * predictions aloud on hover or selection, and inserts a prediction on a click, an Alt+digit
 * shortcut or keyboard navigation. Global mouse and key events come from the service on hook
 * threads. Those handlers read only cached state and hand work to the dispatcher or to three
 * background threads. Each thread drains a queue or an AutoResetEvent and keeps only the newest
 * request. Window_Loaded must run before the window can stay non-activating, and Window_Closed
 * wakes the threads so they exit.
 */
using AppWriter.Core;
using AppWriter.Extensions;
using AppWriter.Helpers;
using AppWriter.Interop;
using AppWriter.GarveTec_API;
using AppWriter.Windows.Dialogs;
using AppWriter.Xaml.Elements.Translation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Graphics = System.Drawing.Graphics;
using WinForms = System.Windows.Forms;

namespace AppWriter.Windows
{
    public partial class PredictionsWindow : Window, IRectable
    {
        /// <summary>
        /// Provides the events, the profile flags, caret information, prediction insertion and
        /// text-to-speech that the whole window depends on.
        /// </summary>
        private readonly AppWriterService _service;
        /// <summary>
        /// Native handle of this window, valid only after Window_Loaded, where the no-activate
        /// style and the message hook are applied to it.
        /// </summary>
        private IntPtr _handle;
        /// <summary>
        /// Set only by Window_Closed. The three background loops test it before and after waiting
        /// so they stop once the window is closed.
        /// </summary>
        private bool _shuttingDown;
        /// <summary>
        /// True from the start of a title-bar drag until the global MouseUp hook sees the button
        /// released, which then schedules a reposition.
        /// </summary>
        private bool _isMoving;
        /// <summary>
        /// IsVisible as last seen on the window's thread, for the hook handlers, which run on the
        /// hook's thread and cannot read the property.
        /// </summary>
        private bool _isVisible;

        /// <summary>
        /// Minimum milliseconds between two wheel-driven page changes. The scroll timer re-enables
        /// scrolling after this delay.
        /// </summary>
        private const int _scrollTimeout = 50;
        /// <summary>
        /// Milliseconds a row must stay hovered or selected before it is read aloud. Each new
        /// selection restarts the wait, so quick movement through rows reads only the row where it
        /// stops.
        /// </summary>
        private const int _readPredictionTimeout = 250;

        /// <summary>
        /// Row Border that was under the mouse at the last move. ShowPredictions resets it to null
        /// so a redrawn row is read again on the next move.
        /// </summary>
        private FrameworkElement _lastMouseOverPrediction;

        /// <summary>
        /// Created lazily on the first wheel event. Together with _allowScroll it throttles paging:
        /// a page turn sets _allowScroll false and starts the timer, and the timer's Elapsed sets
        /// it back to true.
        /// </summary>
        private System.Timers.Timer _scrollTimer;
        private bool _allowScroll = true;
        /// <summary>
        /// Background of a primary row whose prediction has error types. The next field is the
        /// background of glossary rows. Both are parsed with BrushConverter wherever they are
        /// applied.
        /// </summary>
        private string _spellCorrectedColor = "#CEEBFF";
        private string _glossaryColor = "#D9FFCE";
        /// <summary>
        /// Recomputed by each UpdatePosition call: true only when caret placement is configured and
        /// the caret has a non-zero size. When false, the top bar can be dragged.
        /// </summary>
        private bool _showAtCaret;
        /// <summary>
        /// Records whether the last caret placement put the window below the caret. This selects
        /// which pointer triangle gets its margin and geometry.
        /// </summary>
        private bool _windowBelowCaret = true;

        /// <summary>
        /// Last result shown. Pagers, wheel paging, keyboard navigation and insertion all index
        /// into it by absolute position.
        /// </summary>
        private InternalPredictionResult _currentPredictions;
        /// <summary>
        /// Current primary page, 1-based, together with the page count computed by ShowPredictions.
        /// The secondary pair below works the same way.
        /// </summary>
        private int _currentPrimaryPredictionsPage;
        private int _currentPrimaryPredictionsMaxPages;

        private int _currentSecondaryPredictionsPage;
        private int _currentSecondaryPredictionsMaxPages;

        /// <summary>
        /// Rows per page. It turns a row position into an absolute index (row + (page - 1) * this)
        /// and sets the page counts.
        /// </summary>
        private int _maxVisiblePredictions = 10;

        /// <summary>
        /// Icon content taken from window resources in the constructor. UpdateMute and UpdatePin
        /// swap them into the Mute and Pin buttons.
        /// </summary>
        private Viewbox _muteOffSource, _muteOnSource, _pinLockedSource, _pinUnLockedSource;

        /// <summary>
        /// Element that received the last mouse-down on a prediction or pager. Mouse-up handlers
        /// compare against it so a click counts only when press and release land on the same
        /// element.
        /// </summary>
        private DependencyObject _mouseSender;

        /// <summary>
        /// DockPanel of the row chosen with the keyboard or Alt+digit. It is null whenever
        /// navigation ends.
        /// </summary>
        private DockPanel _selectedPrediction;
        /// <summary>
        /// Task of the current speech. StopReading passes its Id to the service to cancel it.
        /// </summary>
        private Task _readerTask;

        /// <summary>
        /// Set when Alt+digit selects a row. The following left-Alt key-up then inserts that row
        /// instead of just repositioning.
        /// </summary>
        private bool _altInserting;

        /// <summary>
        /// The key hook adds events to this list and sets the event. The key thread wakes, takes
        /// only the last entry and clears the list, so events queued while it was busy are dropped.
        /// A null entry means shut down.
        /// </summary>
        private AutoResetEvent _keydownResetEvent = new AutoResetEvent(false);
        private List<WithInjectedKeyEventArgs> _keydownQueue = new List<WithInjectedKeyEventArgs>();

        /// <summary>
        /// Same pattern as the key queue, for prediction results raised by the service. A null
        /// entry stops the ShowPredictions thread.
        /// </summary>
        private AutoResetEvent _showPredictionsResetEvent = new AutoResetEvent(false);
        private List<PredictionResult> _showPredictionsQueue = new List<PredictionResult>();

        /// <summary>
        /// Wakes the position thread. It has no payload, so several Set calls before a wake
        /// collapse into one UpdatePosition.
        /// </summary>
        private AutoResetEvent _updatePositionResetEvent = new AutoResetEvent(false);

        /// <summary>
        /// Window bounds in physical pixels, refreshed on every move or resize and returned by
        /// GetRect.
        /// </summary>
        private Rect _rect;

        private Thread _keyDownThread;
        private Thread _showPredictionsThread;
        private Thread _updatePositionThread;

        private LimitedContextWindow _limitedContextPopup;

        /// <summary>
        /// Keys that the key thread skips entirely. Escape is also one of them, and it hides the
        /// window instead of being passed on.
        /// </summary>
        private List<WinForms.Keys> _ignoreKeys = new List<WinForms.Keys>
        {
            WinForms.Keys.Escape,
            WinForms.Keys.Control,
            WinForms.Keys.ControlKey,
            WinForms.Keys.LControlKey,
            WinForms.Keys.RControlKey,
            WinForms.Keys.Shift,
            WinForms.Keys.ShiftKey,
            WinForms.Keys.LShiftKey,
            WinForms.Keys.RShiftKey,
            WinForms.Keys.LMenu,
            WinForms.Keys.RMenu,
            WinForms.Keys.Menu,
            WinForms.Keys.LWin,
            WinForms.Keys.RWin,
            WinForms.Keys.F1,
            WinForms.Keys.F2,
            WinForms.Keys.F3,
            WinForms.Keys.F4,
            WinForms.Keys.F5,
            WinForms.Keys.F6,
            WinForms.Keys.F7,
            WinForms.Keys.F8,
            WinForms.Keys.F9,
            WinForms.Keys.F10,
            WinForms.Keys.F11,
            WinForms.Keys.F12,
            WinForms.Keys.Capital,
            WinForms.Keys.Capital,
            WinForms.Keys.NumLock,
            WinForms.Keys.Scroll,
            WinForms.Keys.Insert,
            WinForms.Keys.Pause,
            WinForms.Keys.MediaPlayPause,
            WinForms.Keys.Snapshot,
            WinForms.Keys.Print,
        };

        /// <summary>
        /// Wires the window to the service and starts the background threads. Each handler that the
        /// service raises off the UI thread must marshal through the Dispatcher before touching any
        /// element.
        /// </summary>
        public PredictionsWindow(AppWriterService service)
        {
            InitializeComponent();

            // Keeps keyboard focus in the application being typed into when the window is shown.
            Focusable = false;
            ShowActivated = false;

            _service = service;

            _limitedContextPopup = new LimitedContextWindow(_service);

            // The mouse and key handlers below run on the service's hook threads and must decide
            // quickly. They only read cached fields or queue work.
            _service.ProfileUpdateDone += _service_ProfileUpdateDone;
            _service.StateChanged += _appWriterService_StateChanged;
            _service.PredictionCompleted += _appWriterService_PredictionCompleted;
            _service.MouseDown += _appWriterService_MouseDown;
            _service.MouseUp += _appWriterService_MouseUp;
            _service.MouseWheel += _appWriterService_MouseWheel;
            _service.MouseMove += _service_MouseMove;
            // Use KeyDown event instead of PreviewKeyDown because Alt+Enter stucks keyboard
            _service.KeyDown += _appWriterService_KeyDown;
            _service.KeyUp += _appWriterService_KeyUp;

            // Tooltip text depends on the current culture, so it is rebuilt on the UI thread
            // whenever the culture changes.
            TranslationManager.Current.CultureChanged += (sender, e) =>
            {
                Dispatcher.BeginInvoke((Action)(TranslatePredictionNumberTooltips));
            };

            TranslatePredictionNumberTooltips();

            _muteOffSource = (Viewbox)this.Resources["Speaker"];
            _muteOnSource = (Viewbox)this.Resources["SpeakerMuted"];
            _pinLockedSource = (Viewbox)this.Resources["lock-locked"];
            _pinUnLockedSource = (Viewbox)this.Resources["lock-unlocked"];

            // Consumer for key presses. A wake with an empty list gives a null from LastOrDefault
            // and is skipped. The handler Invokes on the dispatcher, so this thread blocks until
            // the UI work finishes and keys are processed one at a time, in order.
            _keyDownThread = ThreadFactory.StartNewBackground("PredictionsWindow.KeyDown", () =>
            {
                while (!_shuttingDown)
                {
                    // Wait for a message to be added to the queue
                    _keydownResetEvent.WaitOne();

                    WithInjectedKeyEventArgs event_;
                    lock (_keydownQueue)
                    {
                        // Check for a the shutdown signal
                        if (_keydownQueue.Contains(null)) break;

                        event_ = _keydownQueue.LastOrDefault();
                        _keydownQueue.Clear();
                    }
                    if (event_ != null)
                    {
                        _keydownHandler(event_);
                    }
                }

                Logger.Log("Shutting down " + Thread.CurrentThread.Name + " thread");
            }, ApartmentState.STA);

            // Consumer for prediction results. Only the newest queued result is converted with the
            // current profile flags and drawn. ShowPredictions Invokes on the dispatcher, so
            // drawing completes before the next result is taken.
            _showPredictionsThread = ThreadFactory.StartNewBackground("PredictionsWindow.ShowPredictions", () =>
            {
                while (!_shuttingDown)
                {
                    // Wait for a message to be added to the queue
                    _showPredictionsResetEvent.WaitOne();

                    PredictionResult predictionResult;
                    lock (_showPredictionsQueue)
                    {
                        // Check for a the shutdown signal
                        if (_showPredictionsQueue.Contains(null)) break;

                        predictionResult = _showPredictionsQueue.LastOrDefault();
                        _showPredictionsQueue.Clear();
                    }
                    if (predictionResult != null)
                    {
                        var predictions = InternalPredictionResult.FromPredictionResult(predictionResult, _service.Profile.WordPredictions, _service.Profile.GlossaryPredictions);
                        ShowPredictions(predictions);
                    }
                }

                Logger.Log("Shutting down " + Thread.CurrentThread.Name + " thread");
            }, ApartmentState.STA);

            // Waits for reposition requests from ShowPredictions and key-ups. The flag is checked
            // after the wait because Window_Closed sets it before signalling, and the wake must
            // not run UpdatePosition on a closing window.
            _updatePositionThread = ThreadFactory.StartNewBackground("PredictionsWindow.UpdatePosition", () =>
            {
                while (!_shuttingDown)
                {
                    // Wait for a message to be added to the queue
                    _updatePositionResetEvent.WaitOne();

                    // Check for a the shutdown signal
                    if (_shuttingDown)
                    {
                        break;
                    }

                    UpdatePosition();
                }

                Logger.Log("Shutting down " + Thread.CurrentThread.Name + " thread");
            }, ApartmentState.STA);
        }

        /// <summary>
        /// Each number cell's TextBlock holds its own digit, which is formatted into the localized
        /// "Alt+number" hint and set as that cell's tooltip.
        /// </summary>
        private void TranslatePredictionNumberTooltips()
        {
            foreach (Border predictionNumber in PredictionNumbers.Children)
            {
                var number = ((TextBlock)predictionNumber.Child).Text.ToString();
                predictionNumber.ToolTip = string.Format(AppWriter.Resources.Translations.ResourceManager.GetString("Press_alt_number_to_insert_word_prediction"), number);
            }
        }

        /// <summary>
        /// Returns an empty rect while hidden, so callers that avoid overlapping the window ignore
        /// it.
        /// </summary>
        public Rect GetRect()
        {
            return IsVisible ? _rect : Rect.Empty;
        }

        /// <summary>
        /// Declared with new, so the popup is hidden along with the window only when the call is
        /// made through a PredictionsWindow reference.
        /// </summary>
        public new void Hide()
        {
            base.Hide();
            _limitedContextPopup.Hide();

        }

        public void UpdateMute()
        {
            Mute.IconSource = ConfigurationManager.Configuration.ReadPredictions ? _muteOffSource : _muteOnSource;
        }

        public void UpdatePin()
        {
            Pin.IconSource = ConfigurationManager.Configuration.ShowPredictionsAtCaret ? _pinLockedSource : _pinUnLockedSource;
        }

        /// <summary>
        /// Written by PredictionCompleted before the result is queued, and read by ShowPredictions
        /// to show the info icon and popup.
        /// </summary>
        private bool _predictionsIsContextLimited = true;

        /// <summary>
        /// Redraws both columns for the given 1-based pages, synchronously on the UI thread, then
        /// shows the window and requests a reposition. Called from the show thread, pagers, wheel
        /// paging and keyboard navigation. Example: 23 primaries give 3 pages. Pages 1 and 2 show
        /// 10 rows and page 3 shows 23 % 10 = 3.
        /// </summary>
        private void ShowPredictions(InternalPredictionResult predictions, int primaryPredictionsPage = 1, int secondaryPredictionsPage = 1)
        {
            // Any speech or pending read refers to rows about to change, so it is stopped first.
            StopReading();

            Dispatcher.Invoke(() =>
            {
                _lastMouseOverPrediction = null;

                _currentPredictions = predictions;
                _currentPrimaryPredictionsPage = primaryPredictionsPage;
                _currentSecondaryPredictionsPage = secondaryPredictionsPage;

                // Ceiling division: 23 predictions give 3 pages, 20 give 2, and 0 give 0.
                _currentPrimaryPredictionsMaxPages = (int)Math.Ceiling((double)predictions.PrimaryPredictions.Count() / _maxVisiblePredictions);
                _currentSecondaryPredictionsMaxPages = (int)Math.Ceiling((double)predictions.SecondaryPredictions.Count() / _maxVisiblePredictions);

                IsContextLimitedInfoIcon.Visibility = _predictionsIsContextLimited ? Visibility.Visible : Visibility.Collapsed;
                
                // The popup opens automatically only until the configuration records that its
                // message was viewed.
                if(_predictionsIsContextLimited && !ConfigurationManager.Configuration.LimitedContextMessageViewed)
                {
                    _limitedContextPopup.Show();
                }
                else
                {
                    _limitedContextPopup.Hide();
                }

                // Show only existing predictions
                int primaryPredictionsCountInPage = 0;
                int secondaryPredictionsCountInPage = 0;
                int predictionsCount = 0;

                // On the last page the remainder is shown, and a remainder of 0 means a full page
                // (20 items: 20 % 10 = 0, so 10). With no predictions the page count is 0, so page
                // 1 takes the else branch and Min(10, 0) gives 0.
                if (_currentPrimaryPredictionsPage == _currentPrimaryPredictionsMaxPages)
                {
                    primaryPredictionsCountInPage = predictions.PrimaryPredictions.Count() % _maxVisiblePredictions;
                    if (primaryPredictionsCountInPage == 0) primaryPredictionsCountInPage = _maxVisiblePredictions;
                }
                else
                {
                    primaryPredictionsCountInPage = Math.Min(_maxVisiblePredictions, predictions.PrimaryPredictions.Count());
                }

                if (_currentSecondaryPredictionsPage == _currentSecondaryPredictionsMaxPages)
                {
                    secondaryPredictionsCountInPage = predictions.SecondaryPredictions.Count() % _maxVisiblePredictions;
                    if (secondaryPredictionsCountInPage == 0) secondaryPredictionsCountInPage = _maxVisiblePredictions;
                }
                else
                {
                    secondaryPredictionsCountInPage = Math.Min(_maxVisiblePredictions, predictions.SecondaryPredictions.Count());
                }

                // With both columns active, the number strip must be as tall as the longer column.
                // Otherwise only the primary column is used.
                if (_service.Profile.GlossaryPredictions && _service.Profile.WordPredictions)
                {
                    predictionsCount = Math.Max(primaryPredictionsCountInPage, secondaryPredictionsCountInPage);
                }
                else
                {
                    predictionsCount = primaryPredictionsCountInPage;
                }

                // Nothing to show: navigation ends and the window hides without reaching Show.
                if (predictionsCount == 0)
                {
                    _service.NavigatingPredictions = false;
                    _selectedPrediction = null;
                    Hide();
                    return;
                }

                // Shows as many number cells as there are rows and collapses the rest.
                for (int i = 0; i < _maxVisiblePredictions; i++)
                {
                    if (i < predictionsCount)
                    {
                        PredictionNumbers.Children[i].Visibility = Visibility.Visible;

                        // Adjust last prediction height to let blur window sizes match
                        var predictionNumber = ((Border)PredictionNumbers.Children[i]);
                        // The cap is the ten number rows in the XAML.
                        if (i == Math.Min(predictionsCount, _maxVisiblePredictions) - 1)
                        {
                            // The last visible number cell is one unit shorter and has no bottom
                            // border, so the strip's height matches the prediction columns, whose
                            // last row also loses its border.
                            predictionNumber.Height = 26;
                            predictionNumber.BorderThickness = new Thickness(0);
                        }
                        else
                        {
                            predictionNumber.Height = 27;
                            predictionNumber.BorderThickness = new Thickness(0, 0, 0, 1);
                        }
                    }
                    else
                    {
                        PredictionNumbers.Children[i].Visibility = Visibility.Collapsed;
                    }
                }


                // Fills the ten primary row slots. Because absoluteIndex is i plus a whole number
                // of pages, absoluteIndex % _maxVisiblePredictions equals i, so the test compares
                // the slot position with the row count of this page.
                for (int i = 0; i < _maxVisiblePredictions; i++)
                {
                    var absoluteIndex = i + ((primaryPredictionsPage - 1) * _maxVisiblePredictions);
                    var predictionBorder = (Border)PrimaryPredictions.Children[i];
                    var prediction = (DockPanel)predictionBorder.Child;

                    if (absoluteIndex % _maxVisiblePredictions < primaryPredictionsCountInPage)
                    {
                        predictionBorder.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        predictionBorder.Visibility = Visibility.Collapsed;
                        continue;
                    }

                    // Absolute index into the full list. Example: slot 3 on page 2 reads item 13.
                    var primaryPrediction = predictions.PrimaryPredictions[absoluteIndex];

                    var wordTextBlock = (TextBlock)prediction.Children[0];
                    // The part matching the typed word is drawn bold. Example: LastWord "hel" and
                    // word "Hello" give bold "Hel" and plain "lo". The match ignores case, and the
                    // bold text keeps the prediction's own casing.
                    if (primaryPrediction.Word.ToLower().StartsWith(predictions.LastWord.ToLower()))
                    {
                        // Clears the previous inlines before new ones are added.
                        wordTextBlock.Text = string.Empty;

                        var maxLength = Math.Min(predictions.LastWord.Length, primaryPrediction.Word.Length);
                        var bold = primaryPrediction.Word.Substring(0, maxLength);
                        var run = primaryPrediction.Word.Substring(maxLength);

                        wordTextBlock.Inlines.Add(new Bold(new Run(bold)));
                        wordTextBlock.Inlines.Add(run);
                    }
                    else
                    {
                        wordTextBlock.Text = primaryPrediction.Word;
                    }

                    // Resets the white text that a highlight may have left on this reused row.
                    wordTextBlock.Foreground = Brushes.Black;

                    // With word predictions on, the primary column holds model words: white, or
                    // the spell-corrected colour when the word has error types. With only glossary
                    // on, the primary column holds glossary entries and takes the glossary colour.
                    if (_service.Profile.WordPredictions)
                    {
                        if (primaryPrediction.ErrorTypes.Count() == 0)
                        {
                            prediction.Background = Brushes.White;
                        }
                        else
                        {
                            prediction.Background = (Brush)new BrushConverter().ConvertFrom(_spellCorrectedColor);
                        }
                    }
                    else
                    {
                        prediction.Background = (Brush)new BrushConverter().ConvertFrom(_glossaryColor);
                    }

                    // The background was just reset, so a row still under the mouse must be
                    // highlighted again.
                    if (prediction.IsMouseOver)
                    {
                        HighlightPrediction(prediction);
                    }

                    // Last prediction
                    if (absoluteIndex % _maxVisiblePredictions == Math.Min(predictionsCount, _maxVisiblePredictions) - 1)
                    {
                        predictionBorder.BorderThickness = new Thickness(0);
                    }
                    else
                    {
                        predictionBorder.BorderThickness = new Thickness(0, 0, 0, 1);
                    }
                }

                // Fills the secondary column the same way. Its rows always use the glossary colour
                // and have no spell-correction state.
                for (int i = 0; i < _maxVisiblePredictions; i++)
                {
                    var absoluteIndex = i + ((secondaryPredictionsPage - 1) * _maxVisiblePredictions);
                    var predictionBorder = (Border)SecondaryPredictions.Children[i];
                    var prediction = (DockPanel)predictionBorder.Child;

                    if (absoluteIndex % _maxVisiblePredictions < secondaryPredictionsCountInPage)
                    {
                        predictionBorder.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        predictionBorder.Visibility = Visibility.Collapsed;
                        continue;
                    }

                    var wordTextBlock = (TextBlock)prediction.Children[0];

                    var predictionWord = predictions.SecondaryPredictions[absoluteIndex].Word;
                    if (predictionWord.ToLower().StartsWith(predictions.LastWord.ToLower()))
                    {
                        wordTextBlock.Text = string.Empty;

                        var maxLength = Math.Min(predictions.LastWord.Length, predictionWord.Length);
                        var bold = predictionWord.Substring(0, maxLength);
                        var run = predictionWord.Substring(maxLength);

                        wordTextBlock.Inlines.Add(new Bold(new Run(bold)));
                        wordTextBlock.Inlines.Add(run);
                    }
                    else
                    {
                        wordTextBlock.Text = predictionWord;
                    }

                    wordTextBlock.Foreground = Brushes.Black;
                    prediction.Background = (Brush)new BrushConverter().ConvertFrom(_glossaryColor);

                    if (prediction.IsMouseOver)
                    {
                        HighlightPrediction(prediction);
                    }

                    // Last prediction
                    if (absoluteIndex % _maxVisiblePredictions == Math.Min(predictionsCount, _maxVisiblePredictions) - 1)
                    {
                        predictionBorder.BorderThickness = new Thickness(0);
                    }
                    else
                    {
                        predictionBorder.BorderThickness = new Thickness(0, 0, 0, 1);
                    }
                }

                // An empty column shows "-" and no arrows. Otherwise the pager shows e.g. "2 / 3".
                if (predictions.PrimaryPredictions.Count() == 0)
                {
                    PrimaryPredictionsPagerPages.Text = "-";
                    PrimaryPredictionsPagerPrevious.Visibility = Visibility.Collapsed;
                    PrimaryPredictionsPagerNext.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PrimaryPredictionsPagerPages.Text = primaryPredictionsPage + " / " + _currentPrimaryPredictionsMaxPages;

                    PrimaryPredictionsPagerPrevious.Visibility = Visibility.Visible;
                    PrimaryPredictionsPagerNext.Visibility = Visibility.Visible;
                }

                if (predictions.SecondaryPredictions.Count() == 0)
                {
                    // The secondary column is removed entirely only in glossary-only mode. With
                    // both kinds enabled it stays visible with an empty pager.
                    if (_service.Profile.GlossaryPredictions && !_service.Profile.WordPredictions)
                    {
                        SecondaryPredictions.Visibility = Visibility.Collapsed;
                        SecondaryPredictionsBorder.Visibility = Visibility.Collapsed;
                        SecondaryPredictionsPager.Visibility = Visibility.Collapsed;
                    }

                    SecondaryPredictionsPagerPages.Text = "-";
                    SecondaryPredictionsPagerPrevious.Visibility = Visibility.Collapsed;
                    SecondaryPredictionsPagerNext.Visibility = Visibility.Collapsed;
                }
                else
                {
                    SecondaryPredictions.Visibility = Visibility.Visible;
                    SecondaryPredictionsBorder.Visibility = Visibility.Visible;
                    SecondaryPredictionsPager.Visibility = Visibility.Visible;

                    SecondaryPredictionsPagerPages.Text = secondaryPredictionsPage + " / " + _currentSecondaryPredictionsMaxPages;
                    SecondaryPredictionsPagerPrevious.Visibility = Visibility.Visible;
                    SecondaryPredictionsPagerNext.Visibility = Visibility.Visible;
                }

                // The window is shown first, then the position thread is woken. It calls
                // UpdatePosition, which Invokes back here once this call has returned.
                Show();

                _updatePositionResetEvent.Set();
            });
        }

        /// <summary>
        /// Places the window either at the saved location or under or above the caret, keeps it on
        /// one screen, moves it off a VD window it would cover, and shapes the pointer triangle
        /// toward the caret. Work runs on the UI thread and does nothing while the window is
        /// hidden.
        /// </summary>
        public void UpdatePosition()
        {
            Dispatcher.Invoke(() =>
            {
                if (Visibility != Visibility.Visible) return;

                double pointerCenteringLeft = 0;
                // Forces layout so Height, widths and element positions reflect the rows just
                // drawn.
                UpdateLayout();

                // Check display scale
                double displayScale = 1;
                // displayScale converts physical pixels to WPF units. At 120 DPI it is 96 / 120 =
                // 0.8, so a caret at pixel x 500 maps to 400.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    displayScale = 96 / g.DpiX;

                var caretInfo = _service.GetCaretInfo();

                // A caret with zero width or height is not usable. Placement falls back to the
                // saved location and the pin button is hidden.
                bool isValidCaret = caretInfo.Width != 0 && caretInfo.Height != 0;
                _showAtCaret = ConfigurationManager.Configuration.ShowPredictionsAtCaret && isValidCaret;

                Pin.Visibility = isValidCaret ? Visibility.Visible : Visibility.Collapsed;

                // Calculate new position
                double newLeft, newTop;
                if (!_showAtCaret)
                {
                    newLeft = ConfigurationManager.Configuration.PredictionsLocation.X;
                    newTop = ConfigurationManager.Configuration.PredictionsLocation.Y;
                }
                else
                {
                    newLeft = caretInfo.Left * displayScale;
                    newTop = caretInfo.Top * displayScale;
                }

                // Read screen limits
                var targetScreen = WinForms.Screen.PrimaryScreen;
                foreach (var screen in WinForms.Screen.AllScreens)
                {
                    if (newLeft >= screen.Bounds.Left && newLeft <= screen.Bounds.Right &&
                        newTop >= screen.Bounds.Top && newTop <= screen.Bounds.Bottom)
                    {
                        targetScreen = screen;
                        break;
                    }
                }

                var screenRect = new Rect(
                    new System.Windows.Point(targetScreen.Bounds.Left * displayScale, targetScreen.Bounds.Top * displayScale),
                    new System.Windows.Size(targetScreen.Bounds.Width * displayScale, targetScreen.Bounds.Height * displayScale));

                if (!_showAtCaret)
                {
                    TopPointer.Visibility = Visibility.Collapsed;
                    BottomPointer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Caret placement: the window goes below the caret if its estimated height
                    // fits, otherwise above it. Missing row slots are added to the height
                    // estimate. Example: screen height 1080, caret top 900, caret height 20,
                    // height 300 gives 1220 > 1080, so newTop = 900 - 302 = 598.
                    var predictionItemHeight = ((Border)PredictionNumbers.Children[0]).Height; // All items have the same size
                    var actualHeight = Height;

                    var largestStackPanelCount = Math.Max(PrimaryPredictions.Children.Count, SecondaryPredictions.Children.Count);
                    if (largestStackPanelCount < _maxVisiblePredictions)
                    {
                        var emptyNumbersCount = _maxVisiblePredictions - largestStackPanelCount;
                        actualHeight += emptyNumbersCount * predictionItemHeight;
                    }

                    if (newTop + caretInfo.Height * displayScale + actualHeight <= screenRect.Height)
                    {
                        TopPointer.Visibility = Visibility.Visible;
                        BottomPointer.Visibility = Visibility.Collapsed;

                        // One extra unit keeps the window clear of the caret's bottom edge.
                        newTop += caretInfo.Height * displayScale + 1;

                        _windowBelowCaret = true;
                    }
                    else
                    {
                        TopPointer.Visibility = Visibility.Collapsed;
                        BottomPointer.Visibility = Visibility.Visible;

                        newTop -= Height + 2;

                        _windowBelowCaret = false;
                    }

                    try
                    {
                        // Centre of the primary column within the window. Subtracting it from the
                        // caret x lines the column's centre up with the caret. If the transform
                        // throws, the offset stays 0 and the window's left edge sits at the caret.
                        pointerCenteringLeft = PrimaryPredictions.TransformToAncestor(this).Transform(new Point(0, 0)).X + PrimaryPredictions.Width / 2;
                    }
                    catch (Exception exc)
                    {
                        Logger.LogExeption(exc, exc.Message);
                    }

                    newLeft -= pointerCenteringLeft;
                }

                // Records how far the horizontal clamp moved the window, so the pointer can shift
                // the opposite way and still point at the caret. Example: newLeft -30 against a
                // screen left of 0 gives excess 30 and newLeft 0.
                double excessLeft = 0;

                // If window is out of the screen, move it
                if (newLeft < screenRect.Left)
                {
                    excessLeft = screenRect.Left - newLeft;
                    newLeft = screenRect.Left;
                }
                else if (newLeft + Width > screenRect.Right)
                {
                    excessLeft = screenRect.Right - (newLeft + Width);
                    newLeft = screenRect.Right - Width;
                }

                // Vertical clamping applies only at the saved location. Caret placement has
                // already chosen above or below.
                if (!_showAtCaret)
                {
                    if (newTop < screenRect.Top)
                    {
                        newTop = screenRect.Top;
                    }
                    else if (newTop + Height > screenRect.Bottom)
                    {
                        newTop = screenRect.Bottom - Height;
                    }
                }

                var preventPredictionsCoveringVDArea = false;

                // If the predictions will cover VD, move them to the side of the screen
                if (_showAtCaret && WinApi.GetWindowClassName(_service.CurrentWindow) == "Windows.UI.Core.CoreWindow")
                {
                    // Reads the VD window's bounds and extended style. The move applies only if
                    // bit 0x08 of the style is set and the rectangles overlap. Pointers are hidden
                    // because the window no longer sits next to the caret.
                    WINDOWINFO windowInfo = new WINDOWINFO(null);
                    WinApi.GetWindowInfo(_service.CurrentWindow, ref windowInfo);

                    var predictionsRect = new Rect(newLeft, newTop, Width, Height);
                    var VDRect = windowInfo.rcWindow.ToRect();

                    if ((windowInfo.dwExStyle & 0x08) > 0 && predictionsRect.IntersectsWith(VDRect))
                    {
                        preventPredictionsCoveringVDArea = true;
                        TopPointer.Visibility = Visibility.Collapsed;
                        BottomPointer.Visibility = Visibility.Collapsed;

                        // Tries, in order, beside the right edge, beside the left edge, above,
                        // then below VD within the screen bounds. If none fits, the window goes to
                        // the screen's right edge.
                        if (VDRect.Right + Width <= targetScreen.Bounds.Right)
                        {
                            // Right
                            newLeft = VDRect.Right;
                        }
                        else if (targetScreen.Bounds.Left + Width <= VDRect.Left)
                        {
                            // Left
                            newLeft = VDRect.Left - Width;
                        }
                        else if (targetScreen.Bounds.Top + Height <= VDRect.Top)
                        {
                            // Top
                            newTop = VDRect.Top - Height;
                        }
                        else if (VDRect.Bottom + Height <= targetScreen.Bounds.Bottom)
                        {
                            // Bottom
                            newTop = VDRect.Bottom;
                        }
                        else
                        {
                            // Hide in right side
                            newLeft = targetScreen.Bounds.Right - Width;
                        }
                    }
                }

                // Positions and shapes the pointer. Its left margin is the column centre corrected
                // by the clamp shift and limited to 3 units inside each border edge. Within 20 *
                // displayScale of an edge, the triangle is skewed so one base corner sits on the
                // border edge.
                if (_showAtCaret && !preventPredictionsCoveringVDArea)
                {
                    double CoordinatesDifference = 40 * displayScale / 2;
                    double Min = 3;
                    double Max = PredictionsBorder.ActualWidth - 3;

                    double pointerLeft = (pointerCenteringLeft - excessLeft);
                    if (pointerLeft < Min)
                    {
                        pointerLeft = Min;
                    }
                    else if (pointerLeft > Max)
                    {
                        pointerLeft = Max;
                    }

                    if (_windowBelowCaret)
                    {
                        TopPointer.Margin = new Thickness(pointerLeft, 0, 0, 0);
                    }
                    else
                    {
                        BottomPointer.Margin = new Thickness(pointerLeft, 0, 0, 0);
                    }

                    if (pointerLeft < Min + CoordinatesDifference)
                    {
                        // Example: pointerLeft 10 and Min 3 at scale 1 give 10 < 23, so x = -7 and
                        // the path "M 0,0 L 20,20 L -7,20 Z" ends its base at the border. The
                        // comma swap is needed because ToString follows the current culture, while
                        // Geometry.Parse expects a dot as the decimal separator.
                        var x = (Min - pointerLeft).ToString().Replace(",", ".");
                        if (_windowBelowCaret)
                        {
                            TopPointer.Data = Geometry.Parse(" M 0,0 L 20,20 L " + x + ",20 Z");
                        }
                        else
                        {
                            BottomPointer.Data = Geometry.Parse("M 0,20 L " + x + ",0 L 20,0 Z");
                        }
                    }
                    else if (pointerLeft > Max - CoordinatesDifference)
                    {
                        var x = (Max - pointerLeft).ToString().Replace(",", ".");
                        if (_windowBelowCaret)
                        {
                            TopPointer.Data = Geometry.Parse(" M 0,0 L " + x + ",20 L -20,20 Z");
                        }
                        else
                        {
                            BottomPointer.Data = Geometry.Parse("M 0,20 L -20,0 L " + x + ",0 Z");
                        }
                    }
                    else
                    {
                        if (_windowBelowCaret)
                        {
                            TopPointer.Data = Geometry.Parse("M 0,0 L 20,20 L -20,20 Z");
                        }
                        else
                        {
                            BottomPointer.Data = Geometry.Parse("M 0,20 L -20,0 L 20,0 Z");
                        }
                    }
                }

                // Moving the window raises LocationChanged, which refreshes _rect. The popup is
                // then realigned to the new position.
                Left = newLeft;
                Top = newTop;

                if(_limitedContextPopup.IsVisible)
                {
                    UpdateLimitedContextPopupPosition();
                }
            });
        }

        /// <summary>
        /// Centres the popup over the info icon's top edge. The icon's position inside the window
        /// plus the window's Left gives its screen x. The popup's top puts its bottom, less
        /// WindowBottomMargin, 2 units above the icon.
        /// </summary>
        private void UpdateLimitedContextPopupPosition()
        {
            // Center tooltip to icon
            System.Windows.Point iconPosition = IsContextLimitedInfoIcon.TransformToAncestor(this).Transform(new Point(IsContextLimitedInfoIcon.ActualWidth / 2, 0));
            double iconLeft = iconPosition.X + Left;

            _limitedContextPopup.Left = iconLeft - (_limitedContextPopup.ActualWidth / 2);
            _limitedContextPopup.Top = Top + iconPosition.Y + _limitedContextPopup.WindowBottomMargin - _limitedContextPopup.ActualHeight - 2;
        }

        /// <summary>
        /// The secondary column, its border and pager are shown only when both word and glossary
        /// predictions are enabled.
        /// </summary>
        private void SetSecondaryPredictionsVisibility()
        {
            if (_service.Profile.GlossaryPredictions && _service.Profile.WordPredictions)
            {
                SecondaryPredictions.Visibility = Visibility.Visible;
                SecondaryPredictionsBorder.Visibility = Visibility.Visible;
                SecondaryPredictionsPager.Visibility = Visibility.Visible;
                return;
            }

            SecondaryPredictions.Visibility = Visibility.Collapsed;
            SecondaryPredictionsBorder.Visibility = Visibility.Collapsed;
            SecondaryPredictionsPager.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Maps a row panel to its word on the current page, or null for an empty row. The panel's
        /// Tag "PrimaryPrediction" selects the column, and anything else is treated as secondary.
        /// </summary>
        private string GetPredictionText(DockPanel prediction)
        {
            int index = GetPredictionIndex(prediction);
            if (index == -1)
            {
                return null;
            }

            if ((string)prediction.Tag == "PrimaryPrediction")
            {
                return _currentPredictions.PrimaryPredictions.ElementAt(index).Word;
            }
            else
            {
                return _currentPredictions.SecondaryPredictions.ElementAt(index).Word;
            }
        }

        /// <summary>
        /// Returns the absolute index: slot position in its column plus the page offset. Example:
        /// slot 3 on page 2 gives 3 + 10 = 13. Returns -1 for null or for a slot beyond the end of
        /// the list.
        /// </summary>
        private int GetPredictionIndex(DockPanel prediction)
        {
            if (prediction == null)
            {
                return -1;
            }

            int index = -1;
            Border predictionBorder = (Border)prediction.Parent;
            if ((string)prediction.Tag == "PrimaryPrediction")
            {
                index = PrimaryPredictions.Children.IndexOf(predictionBorder) + ((_currentPrimaryPredictionsPage - 1) * _maxVisiblePredictions);

                if (index >= _currentPredictions.PrimaryPredictions.Count())
                    return -1;
            }
            else
            {
                index = SecondaryPredictions.Children.IndexOf(predictionBorder) + ((_currentSecondaryPredictionsPage - 1) * _maxVisiblePredictions);

                if (index >= _currentPredictions.SecondaryPredictions.Count())
                    return -1;
            }

            return index;
        }

        /// <summary>
        /// Marks a row as hovered or selected with a vertical blue gradient and white text.
        /// RestorePredictionColor undoes this.
        /// </summary>
        private void HighlightPrediction(DockPanel prediction)
        {
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(0, 1);

            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#058bf4"), 0));
            brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#015ee7"), 0.5));

            prediction.Background = brush;
            ((TextBlock)prediction.Children[0]).Foreground = Brushes.White;
        }

        /// <summary>
        /// Reapplies the colours ShowPredictions would give the row. For a primary row that maps to
        /// no prediction it returns after resetting the text colour, leaving the background
        /// untouched.
        /// </summary>
        private void RestorePredictionColor(DockPanel prediction)
        {
            ((TextBlock)prediction.Children[0]).Foreground = Brushes.Black;
            if ((string)prediction.Tag == "PrimaryPrediction" && _service.Profile.WordPredictions)
            {
                int index = GetPredictionIndex(prediction);
                if (index == -1)
                {
                    return;
                }
                if (_currentPredictions.PrimaryPredictions.ElementAt(index).ErrorTypes.Count() > 0)
                {
                    prediction.Background = (Brush)new BrushConverter().ConvertFrom(_spellCorrectedColor);
                }
                else
                {
                    prediction.Background = Brushes.White;
                }
            }
            else
            {
                prediction.Background = (Brush)new BrushConverter().ConvertFrom(_glossaryColor);
            }
        }

        /// <summary>
        /// Reads a row immediately when its play button is clicked. async void, so failures are
        /// caught here: they are logged and shown in a message box on the UI thread, with the
        /// message included only for TTS exceptions.
        /// </summary>
        private async void ReadPrediction(DockPanel prediction)
        {
            _service.GoogleAnalyticsHelper.PostEvent("PredictionReadAloud", "Feature", "Prediction");

            string text = GetPredictionText(prediction);
            if (text == null)
            {
                return;
            }

            try
            {
                // A comma is appended to the word before it is passed to the service for reading.
                _readerTask = _service.ReadTextAsync(text + ",");

                await _readerTask; // wait to speech finish 
            }
            catch (Exception exception)
            {
                Logger.LogExeption(exception, exception.Message);
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    var message = exception is AppWriter.TTS.TTSException ? string.Format(AppWriter.Resources.Translations.Unexpected_error_with_code, exception.Message) : AppWriter.Resources.Translations.Unexpected_error;
                    MessageBox.Show(this, message, AppWriter.Resources.Translations.Error);
                }));
            }
        }

        private System.Timers.Timer _readPredictionTimer = null;
        private string _readPredictionString;

        /// <summary>
        /// Schedules a delayed read of a row. The timer is created once and fires once per start.
        /// Each call replaces the text and restarts the count, so only the row still chosen after
        /// 250 ms is read. Elapsed runs on a thread-pool thread.
        /// </summary>
        private void ReadPredictionTimeout(DockPanel prediction)
        {
            var predictionText = GetPredictionText(prediction);
            if (predictionText == null)
            {
                return;
            }

            if (_readPredictionTimer == null)
            {
                _readPredictionTimer = new System.Timers.Timer(_readPredictionTimeout);
                _readPredictionTimer.AutoReset = false;
                _readPredictionTimer.Elapsed += (sender, e) => // start task one time only
                {
                    _readerTask = _service.ReadTextAsync(_readPredictionString + ",");
                };
            }

            _readPredictionString = predictionText;
            _readPredictionTimer.Stop();
            _readPredictionTimer.Start();
        }

        /// <summary>
        /// Cancels a pending delayed read, and stops current speech only when the service is
        /// reading and the tracked task is still running.
        /// </summary>
        private void StopReading()
        {
            if (_readPredictionTimer != null)
            {
                _readPredictionTimer.Stop();
            }

            if (_service.IsReading && _readerTask != null && _readerTask.Status == TaskStatus.Running)
            {
                _service.StopReading(_readerTask.Id);
            }
        }

        /// <summary>
        /// Only a press on the bar itself, not a child, and only in saved-location mode starts a
        /// drag. DragMove returns after the button is released, and the final position becomes the
        /// saved location.
        /// </summary>
        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_showAtCaret && e.OriginalSource == TopBar)
            {
                _isMoving = true;
                DragMove();
                ConfigurationManager.Configuration.PredictionsLocation = new System.Windows.Point(Left, Top);
            }
        }

        /// <summary>
        /// The info icon reopens the popup on demand and aligns it to the icon.
        /// </summary>
        private void IsContextLimitedInfoIcon_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _limitedContextPopup.Show();
            UpdateLimitedContextPopupPosition();
        }

        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            // Toggles reading aloud. An analytics event is posted only when reading is switched
            // off.
            ConfigurationManager.Configuration.ReadPredictions = !ConfigurationManager.Configuration.ReadPredictions;
            UpdateMute();
            if (!ConfigurationManager.Configuration.ReadPredictions)
                _service.GoogleAnalyticsHelper.PostEvent("PredictionSpeechMuted", "Feature", "Prediction");
        }

        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            // Toggles caret placement, posts the new state as an analytics parameter, and
            // repositions at once so the change is visible.
            ConfigurationManager.Configuration.ShowPredictionsAtCaret = !ConfigurationManager.Configuration.ShowPredictionsAtCaret;

            var parameters = new Dictionary<string, string>
            {
                { "lock_state", ConfigurationManager.Configuration.ShowPredictionsAtCaret.ToString() }
            };
            _service.GoogleAnalyticsHelper.PostEvent("PredictionBoxState", "Feature", "Prediction", parameters);

            UpdatePin();
            UpdatePosition();
        }

        /// <summary>
        /// Remembers where the press began so Prediction_MouseUp can reject drags that end
        /// elsewhere.
        /// </summary>
        private void Prediction_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseSender = (DependencyObject)e.Source;
        }

        /// <summary>
        /// Completes a click on a row. A press and release on different elements is ignored, as is
        /// a click on an empty row. A click on the play button reads the word. Any other click ends
        /// keyboard navigation and inserts the prediction at its absolute index.
        /// </summary>
        private void Prediction_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_mouseSender != e.Source)
            {
                return;
            }

            var prediction = (DockPanel)sender;
            var predictionBorder = (Border)prediction.Parent;

            // Ignore clicks in empty predictions
            var index = GetPredictionIndex(prediction);
            if (index == -1) return;

            // Play
            var playButton = prediction.FindDescendantsByTag("PlayPredictionButton");
            bool readPrediction = playButton.Any((b) => { return b == e.Source || b.IsAncestorOf(e.Source); });
            if (readPrediction)
            {
                ReadPrediction(prediction);
                return;
            }

            // Word
            var type = GetPredictionType(prediction.Tag);
            _service.NavigatingPredictions = false;
            _selectedPrediction = null;

            _service.InsertPrediction(_currentPredictions.PredictionResult, type, index, false);
        }

        /// <summary>
        /// Hover highlights the row. Leaving restores its colours.
        /// </summary>
        private void Prediction_MouseEnter(object sender, MouseEventArgs e)
        {
            var prediction = (DockPanel)sender;
            HighlightPrediction(prediction);
        }

        private void Prediction_MouseLeave(object sender, MouseEventArgs e)
        {
            var prediction = (DockPanel)sender;
            RestorePredictionColor(prediction);
        }

        /// <summary>
        /// Pagers use OriginalSource, the innermost element, so the arrow glyph inside a button can
        /// be recognised.
        /// </summary>
        private void Pagers_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _mouseSender = (DependencyObject)e.OriginalSource;
        }

        /// <summary>
        /// A release counts if it is on the pressed element or a descendant of it. The arrow hit
        /// decides the page change: previous never goes below 1, and next never goes past the page
        /// count. Any other element is ignored. Both columns are then redrawn with the current
        /// pages.
        /// </summary>
        private void Pagers_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var mouseSenderVisual = _mouseSender as Visual;
            var originalSourceVisual = e.OriginalSource as Visual;

            if (_mouseSender != e.OriginalSource)
            {
                if (mouseSenderVisual?.IsAncestorOf(e.OriginalSource as DependencyObject) != true)
                    return;
            }

            if (e.OriginalSource == PrimaryPredictionsPagerPrevious || originalSourceVisual?.IsDescendantOf(PrimaryPredictionsPagerPrevious) == true)
            {
                _currentPrimaryPredictionsPage = Math.Max(1, _currentPrimaryPredictionsPage - 1);
            }
            else if (e.OriginalSource == PrimaryPredictionsPagerNext || originalSourceVisual?.IsDescendantOf(PrimaryPredictionsPagerNext) == true)
            {
                var maxPages = (int)Math.Ceiling((double)_currentPredictions.PrimaryPredictions.Count() / _maxVisiblePredictions);
                _currentPrimaryPredictionsPage = Math.Min(maxPages, _currentPrimaryPredictionsPage + 1);
            }
            else if (e.OriginalSource == SecondaryPredictionsPagerPrevious || originalSourceVisual?.IsDescendantOf(SecondaryPredictionsPagerPrevious) == true)
            {
                _currentSecondaryPredictionsPage = Math.Max(1, _currentSecondaryPredictionsPage - 1);
            }
            else if (e.OriginalSource == SecondaryPredictionsPagerNext || originalSourceVisual?.IsDescendantOf(SecondaryPredictionsPagerNext) == true)
            {
                var maxPages = (int)Math.Ceiling((double)_currentPredictions.SecondaryPredictions.Count() / _maxVisiblePredictions);
                _currentSecondaryPredictionsPage = Math.Min(maxPages, _currentSecondaryPredictionsPage + 1);
            }
            else
            {
                return;
            }

            ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage, _currentSecondaryPredictionsPage);
        }

        /// <summary>
        /// Profile changes can enable or disable a column, so secondary visibility is reapplied on
        /// the UI thread.
        /// </summary>
        private void _service_ProfileUpdateDone(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                SetSecondaryPredictionsVisibility();
            }));
        }

        /// <summary>
        /// An inactive engine ends navigation and hides the window.
        /// </summary>
        private void _appWriterService_StateChanged(object sender, StateEventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (e.State == ENGINE_STATE.ENGINE_INACTIVE)
                {
                    _service.NavigatingPredictions = false;
                    _selectedPrediction = null;
                    Hide();
                }
            }));
        }

        /// <summary>
        /// Raised off the UI thread. Navigation is cancelled because the rows are about to change.
        /// The context flag is stored before the result is queued, so ShowPredictions sees the
        /// value that belongs to this result.
        /// </summary>
        private void _appWriterService_PredictionCompleted(object sender, PredictionEventArgs e)
        {
            _service.NavigatingPredictions = false;
            _predictionsIsContextLimited = e.IsContextLimited;
            
            lock (_showPredictionsQueue)
                _showPredictionsQueue.Add(e.Predictions);
            _showPredictionsResetEvent.Set();
        }

        /// <summary>
        /// Hook thread, so the cached _isVisible is used. A click anywhere outside both the window
        /// and the popup hides the window.
        /// </summary>
        private void _appWriterService_MouseDown(object sender, WinForms.HandledMouseEventArgs e)
        {
            if (!_isVisible)
            {
                return;
            }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (IsMouseOver == false && _limitedContextPopup.IsMouseOver == false)
                {
                    Hide();
                }
            }));
        }

        /// <summary>
        /// Clears the drag flag and repositions about 10 ms later from a worker task, so the
        /// dispatcher is free while the drag finishes.
        /// </summary>
        private void _appWriterService_MouseUp(object sender, WinForms.HandledMouseEventArgs e)
        {
            if (_isMoving)
            {
                _isMoving = false;
                Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(10);
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        UpdatePosition();
                    }));
                });
            }
        }

        private void _appWriterService_MouseWheel(object sender, WinForms.HandledMouseEventArgs e)
        {
            if (!_isVisible)
            {
                return;
            }

            // The hook needs a synchronous answer, so IsMouseOver is read with Invoke. A wheel
            // event over the window is marked handled so the application behind it does not
            // scroll.
            if (Dispatcher.Invoke(() => IsMouseOver))
            {
                // Ignore event, so user can't scroll down the application while
                // predictions are shown
                e.Handled = true;
            }

            // Pages a column with the wheel. Delta > 0 moves back a page and Delta < 0 moves
            // forward, within bounds. After each page turn scrolling stays blocked for
            // _scrollTimeout ms. Events over the number strip are ignored.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Ignore mouse scrolling when scrolling is too fast
                if (_scrollTimer == null)
                {
                    _scrollTimer = new System.Timers.Timer(_scrollTimeout);
                    _scrollTimer.AutoReset = false;
                    _scrollTimer.Elapsed += (elapsedSender, evt) => { _allowScroll = true; };
                }

                if (_allowScroll && PredictionsBorder.IsMouseOver && !PredictionNumbers.IsMouseOver)
                {
                    // Check display scale
                    double displayScale = 1;
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                        displayScale = 96 / g.DpiX;

                    // Hook coordinates are physical pixels. They are converted to WPF units to
                    // compare with the column position, which is the column's offset plus the
                    // window's Left and Top.
                    double x = e.X * displayScale;
                    double y = e.Y * displayScale;

                    var pos = PrimaryPredictions.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));

                    var clientLeft = pos.X + this.Left;
                    var clientTop = pos.Y + this.Top;

                    var clientHeight = PrimaryPredictions.ActualHeight;

                    var BorderThickness = ((Border)PrimaryPredictions.Parent).BorderThickness;
                    var secondaryLeft = BorderThickness.Right;

                    // Horizontal zones: up to the primary width minus one is the primary column.
                    // The gap up to the parent border's right thickness is ignored. After that, up
                    // to the secondary width, is the secondary column.
                    if (clientLeft <= x && clientTop <= y && y <= clientTop + clientHeight - 1)
                    {
                        _allowScroll = false;
                        _scrollTimer.Start();

                        if (x <= clientLeft + PrimaryPredictions.Width - 1)
                        {
                            if (e.Delta > 0)
                            {
                                if (_currentPrimaryPredictionsPage > 1)
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage - 1, _currentSecondaryPredictionsPage);
                                }
                            }
                            else if (e.Delta < 0)
                            {
                                if (_currentPrimaryPredictionsPage < Math.Ceiling((double)_currentPredictions.PrimaryPredictions.Count() / _maxVisiblePredictions))
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage + 1, _currentSecondaryPredictionsPage);
                                }
                            }
                        }
                        else if (x > clientLeft + PrimaryPredictions.Width - 1 && x < clientLeft + PrimaryPredictions.Width + secondaryLeft)
                        {
                            // Margin between items. Do nothing.
                        }
                        else if (x <= clientLeft + PrimaryPredictions.Width + secondaryLeft + SecondaryPredictions.Width)
                        {
                            if (e.Delta > 0)
                            {
                                if (_currentSecondaryPredictionsPage > 1)
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage, _currentSecondaryPredictionsPage - 1);
                                }
                            }
                            else if (e.Delta < 0)
                            {
                                if (_currentSecondaryPredictionsPage < Math.Ceiling((double)_currentPredictions.SecondaryPredictions.Count() / _maxVisiblePredictions))
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage, _currentSecondaryPredictionsPage + 1);
                                }
                            }
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Runs only while reading is enabled. Finds the row Border under the mouse, and when it
        /// differs from the last one, stops reading and schedules the new row's word. Moving off
        /// all rows just stops reading.
        /// </summary>
        private void _service_MouseMove(object sender, WinForms.HandledMouseEventArgs e)
        {
            if (!ConfigurationManager.Configuration.ReadPredictions)
            {
                return;
            }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Border newPrediction = null;
                foreach (var child in PrimaryPredictions.Children)
                {
                    Border border = (Border)child;
                    if (border.IsMouseOver)
                    {
                        newPrediction = border;
                        break;
                    }
                }

                foreach (var child in SecondaryPredictions.Children)
                {
                    Border border = (Border)child;
                    if (border.IsMouseOver)
                    {
                        newPrediction = border;
                        break;
                    }
                }

                if (_lastMouseOverPrediction != newPrediction)
                {
                    StopReading();
                    if (newPrediction != null)
                    {
                        ReadPredictionTimeout(newPrediction.Child as DockPanel);
                    }
                }
                _lastMouseOverPrediction = newPrediction;
            }));
        }

        /// <summary>
        /// Hook thread: decides synchronously which keys to swallow and queues every other key for
        /// the key thread. While hidden, it only resets navigation. An injected Escape, such as the
        /// one KeyUp sends with SendKeys after an Alt insertion, is ignored.
        /// </summary>
        private void _appWriterService_KeyDown(object sender, WithInjectedKeyEventArgs e)
        {
            if (!_isVisible)
            {
                _service.NavigatingPredictions = false;
                _selectedPrediction = null;
                return;
            }

            if (e.KeyCode == WinForms.Keys.Escape && e.Injected)
            {
                return;
            }

            // Handle key presses in main thread so predictions appear
            // in order
            lock (_keydownQueue)
                _keydownQueue.Add(e);
            _keydownResetEvent.Set();

            // Escape is queued for the key thread, which hides the window, and is swallowed here
            // so the application does not receive it.
            if (_ignoreKeys.Contains(e.KeyCode) && e.KeyCode == WinForms.Keys.Escape)
            {
                e.Handled = true;
                return;
            }

            // Key values 48–57 are the top-row digits and 96–105 the numpad digits. Both are
            // swallowed with Alt so the target application never receives them, unless shortcuts
            // are disabled, when the key thread ignores them.
            if (e.Alt && !e.Control && !ConfigurationManager.Configuration.IsShortcutsDisabled)
            {
                // Alt + 0..9 || Alt + Numpad0..9
                if ((e.KeyValue >= 48 && e.KeyValue <= 57) || (e.KeyValue >= 96 && e.KeyValue <= 105))
                {
                    e.Handled = true;
                    return;
                }
            }

            // While navigating, arrows, Enter and Tab are swallowed because the key thread uses
            // them to move or insert. When not navigating, only Ctrl+Up/Down are swallowed,
            // because they start navigation.
            if (_service.NavigatingPredictions)
            {
                if (e.KeyCode == WinForms.Keys.Down || e.KeyCode == WinForms.Keys.Up || 
                    e.KeyCode == WinForms.Keys.Right || e.KeyCode == WinForms.Keys.Left ||
                    e.KeyCode == WinForms.Keys.Return || e.KeyCode == WinForms.Keys.Tab)
                {
                    e.Handled = true;
                    return;
                }
            }
            else
            {
                if (e.Control && !ConfigurationManager.Configuration.IsShortcutsDisabled)
                {
                    if (e.KeyCode == WinForms.Keys.Down || e.KeyCode == WinForms.Keys.Up)
                    {
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the key thread and performs the key's effect on the UI thread. Ignored keys, and
        /// Alt or Ctrl presses while shortcuts are disabled, do nothing except Escape, which hides
        /// the window.
        /// </summary>
        private void _keydownHandler(WithInjectedKeyEventArgs e)
        {
            this.Dispatcher.Invoke((Action)(() =>
            {
                if (_ignoreKeys.Contains(e.KeyCode) ||
                    (e.Alt && ConfigurationManager.Configuration.IsShortcutsDisabled) ||
                    (e.Control && ConfigurationManager.Configuration.IsShortcutsDisabled))
                {
                    if (e.KeyCode == WinForms.Keys.Escape)
                    {
                        e.Handled = true;

                        _service.NavigatingPredictions = false;
                        _selectedPrediction = null;
                        Hide();
                    }
                    return;
                }

                // Counts rows currently shown in each column, used to bound Alt+digit selection
                // and Left/Right moves.
                var visiblePrimaryCount = PrimaryPredictions.Children.ToList().Count(item => item.IsVisible);
                var visibleSecondaryCount = SecondaryPredictions.Children.ToList().Count(item => item.IsVisible);

                if (e.Alt && !e.Control)
                {
                    // Alt + 0..9 || Alt + Numpad0..9
                    if ((e.KeyValue >= 48 && e.KeyValue <= 57) || (e.KeyValue >= 96 && e.KeyValue <= 105))
                    {
                        e.Handled = true;
                        // Maps the key to a 0-based row. Key 49 ('1') gives 0 and key 57 ('9')
                        // gives 8. Key 48 ('0') gives -1, which becomes 9. Numpad keys map the
                        // same way from 97 and 96.
                        var number = e.KeyValue < 80 ? e.KeyValue - 49 : e.KeyValue - 97;
                        if (number == -1)
                        {
                            number = 9;
                        }

                        var prevSelectedPrediction = _selectedPrediction;

                        if (_selectedPrediction != null)
                        {
                            var type = (string)_selectedPrediction.Tag == "PrimaryPrediction" ? InternalPredictionType.Primary : InternalPredictionType.Secondary;
                            var index = type == InternalPredictionType.Primary ?
                                PrimaryPredictions.Children.IndexOf((Border)_selectedPrediction.Parent) :
                                SecondaryPredictions.Children.IndexOf((Border)_selectedPrediction.Parent);

                            // Pressing the digit of the already selected row again switches to the
                            // same row in the other column, if that column has it. Example: Alt+1
                            // then 1 moves from primary row 0 to secondary row 0.
                            if (number == index)
                            {
                                // Allow switch predictions
                                if (type == InternalPredictionType.Primary && visibleSecondaryCount > number)
                                {
                                    _altInserting = true;
                                    _service.NavigatingPredictions = true;
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[number]).Child;
                                }
                                else if (type == InternalPredictionType.Secondary && visiblePrimaryCount > number)
                                {
                                    _altInserting = true;
                                    _service.NavigatingPredictions = true;
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[number]).Child;
                                }
                            }

                            if (prevSelectedPrediction != _selectedPrediction)
                            {
                                RestorePredictionColor(prevSelectedPrediction);
                                HighlightPrediction(_selectedPrediction);
                                if (ConfigurationManager.Configuration.ReadPredictions)
                                {
                                    StopReading();
                                    ReadPredictionTimeout(_selectedPrediction);
                                }
                            }
                        }

                        // If no switch happened, the digit selects that row in the primary column,
                        // or in the secondary column when the primary is shorter. Selecting starts
                        // Alt insertion: the word goes in on left-Alt release.
                        if (_selectedPrediction == prevSelectedPrediction)
                        {
                            if (visiblePrimaryCount > number)
                            {
                                _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[number]).Child;
                            }
                            else if (visibleSecondaryCount > number)
                            {
                                _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[number]).Child;
                            }

                            if (_selectedPrediction != null)
                            {
                                _altInserting = true;
                                _service.NavigatingPredictions = true;
                                if (prevSelectedPrediction != null)
                                {
                                    RestorePredictionColor(prevSelectedPrediction);
                                }
                                HighlightPrediction(_selectedPrediction);
                                if (ConfigurationManager.Configuration.ReadPredictions)
                                {
                                    StopReading();
                                    ReadPredictionTimeout(_selectedPrediction);
                                }
                            }
                        }
                        return;
                    }
                }

                // Keyboard navigation over a selected row. predictionIndex is absolute and
                // elementsIndex is the slot on the page.
                if (_service.NavigatingPredictions && _selectedPrediction != null)
                {
                    var previousSelectedPrediction = _selectedPrediction;

                    var type = (string)_selectedPrediction.Tag == "PrimaryPrediction" ? InternalPredictionType.Primary : InternalPredictionType.Secondary;
                    var predictionIndex = GetPredictionIndex(_selectedPrediction);
                    var elementsIndex = type == InternalPredictionType.Primary ?
                        PrimaryPredictions.Children.IndexOf((Border)_selectedPrediction.Parent) :
                        SecondaryPredictions.Children.IndexOf((Border)_selectedPrediction.Parent);

                    if (e.KeyCode == WinForms.Keys.Down)
                    {
                        e.Handled = true;
                        if (type == InternalPredictionType.Primary)
                        {
                            // Down moves only if a later prediction exists. From the last slot it
                            // turns the page and selects slot 0. Example: 15 predictions, page 1,
                            // slot 9: 14 > 9, so page 2 is shown and item 10 is selected.
                            if (_currentPredictions.PrimaryPredictions.Count() - 1 > predictionIndex)
                            {
                                if (elementsIndex < PrimaryPredictions.Children.Count - 1)
                                {
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[elementsIndex + 1]).Child;
                                }
                                else
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage + 1, _currentSecondaryPredictionsPage);
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[0]).Child;
                                }
                            }
                        }
                        else
                        {
                            if (_currentPredictions.SecondaryPredictions.Count() - 1 > predictionIndex)
                            {
                                if (elementsIndex < SecondaryPredictions.Children.Count - 1)
                                {
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[elementsIndex + 1]).Child;
                                }
                                else
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage, _currentSecondaryPredictionsPage + 1);
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[0]).Child;
                                }
                            }
                        }
                    }
                    else if (e.KeyCode == WinForms.Keys.Up)
                    {
                        e.Handled = true;
                        // Up moves only above item 0. From slot 0 it goes back a page and selects
                        // the last slot, which is full because every earlier page holds all its
                        // rows.
                        if (predictionIndex > 0)
                        {
                            if (type == InternalPredictionType.Primary)
                            {
                                if (elementsIndex > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[elementsIndex - 1]).Child;
                                }
                                else
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage - 1, _currentSecondaryPredictionsPage);
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[_maxVisiblePredictions - 1]).Child;
                                }
                            }
                            else
                            {
                                if (elementsIndex > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[elementsIndex - 1]).Child;
                                }
                                else
                                {
                                    ShowPredictions(_currentPredictions, _currentPrimaryPredictionsPage, _currentSecondaryPredictionsPage - 1);
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[_maxVisiblePredictions - 1]).Child;
                                }
                            }
                        }
                    }
                    else if (e.KeyCode == WinForms.Keys.Right)
                    {
                        e.Handled = true;
                        // Right moves from primary to the same slot in the secondary column,
                        // clamped to its last visible row. Example: primary slot 7 with 4
                        // secondary rows selects slot 3. Left does the same in reverse.
                        if (type == InternalPredictionType.Primary && visibleSecondaryCount > 0)
                        {
                            if (elementsIndex < visibleSecondaryCount)
                            {
                                _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[elementsIndex]).Child;
                            }
                            else
                            {
                                _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[visibleSecondaryCount - 1]).Child;
                            }
                        }
                    }
                    else if (e.KeyCode == WinForms.Keys.Left)
                    {
                        e.Handled = true;
                        if (type == InternalPredictionType.Secondary && _currentPredictions.PrimaryPredictions.Count > 0)
                        {
                            if (elementsIndex < visiblePrimaryCount)
                            {
                                _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[elementsIndex]).Child;
                            }
                            else
                            {
                                _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[visiblePrimaryCount - 1]).Child;
                            }
                        }
                    }
                    else if (e.KeyCode == WinForms.Keys.Return || e.KeyCode == WinForms.Keys.Tab)
                    {
                        // Enter or Tab inserts the selected prediction at its absolute index and
                        // ends navigation.
                        var predictionType = GetPredictionType(_selectedPrediction.Tag);
                        e.Handled = true;
                        _service.NavigatingPredictions = false;
                        _selectedPrediction = null;

                        _service.InsertPrediction(_currentPredictions.PredictionResult, predictionType, predictionIndex, true);
                    }
                    else
                    {
                        // Any other key ends navigation, so typing continues normally.
                        _service.NavigatingPredictions = false;
                        _selectedPrediction = null;
                    }

                    // A moved selection swaps the highlight and schedules reading. A cleared
                    // selection only restores the old row's colours.
                    if (_selectedPrediction != null && previousSelectedPrediction != _selectedPrediction)
                    {
                        RestorePredictionColor(previousSelectedPrediction);
                        HighlightPrediction(_selectedPrediction);
                        if (ConfigurationManager.Configuration.ReadPredictions)
                        {
                            StopReading();
                            ReadPredictionTimeout(_selectedPrediction);
                        }
                    }
                    else if (_selectedPrediction == null)
                    {
                        RestorePredictionColor(previousSelectedPrediction);
                    }
                }
                else
                {
                    if (e.Control)
                    {
                        // Ctrl+Down starts navigation on the first row and Ctrl+Up on the last
                        // visible row, taken from the primary column if it has predictions,
                        // otherwise from the secondary column.
                        if (e.KeyCode == WinForms.Keys.Down || e.KeyCode == WinForms.Keys.Up)
                        {
                            if (e.KeyCode == WinForms.Keys.Down)
                            {
                                if (_currentPredictions.PrimaryPredictions.Count > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[0]).Child;
                                }
                                else if (_currentPredictions.SecondaryPredictions.Count > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[0]).Child;
                                }
                            }
                            else
                            {
                                if (_currentPredictions.PrimaryPredictions.Count > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)PrimaryPredictions.Children[visiblePrimaryCount - 1]).Child;
                                }
                                else if (_currentPredictions.SecondaryPredictions.Count > 0)
                                {
                                    _selectedPrediction = (DockPanel)((Border)SecondaryPredictions.Children[visibleSecondaryCount - 1]).Child;
                                }
                            }
                            e.Handled = true;
                            _service.NavigatingPredictions = true;
                            HighlightPrediction(_selectedPrediction);
                            if (ConfigurationManager.Configuration.ReadPredictions)
                            {
                                StopReading();
                                ReadPredictionTimeout(_selectedPrediction);
                            }
                            return;
                        }
                    }

                    // Any other key while not navigating keeps the selection cleared.
                    _service.NavigatingPredictions = false;
                    _selectedPrediction = null;
                }
            }));
        }

        /// <summary>
        /// Hook thread. An injected Escape is ignored. With shortcuts disabled, Alt and Ctrl
        /// releases return here. During Alt insertion the digit's key-up is swallowed like its
        /// key-down.
        /// </summary>
        private void _appWriterService_KeyUp(object sender, WithInjectedKeyEventArgs e)
        {
            if (e.KeyCode == WinForms.Keys.Escape && e.Injected)
            {
                return;
            }

            if (ConfigurationManager.Configuration.IsShortcutsDisabled)
            {
                // If shortcuts are disabled, only alt writes a predictions when there are alt pressed
                if (e.Alt || e.Control)
                {
                    return;
                }
            }

            // alt + 1..9
            if (_altInserting && e.Alt && !e.Control)
            {
                // alt + 0..9
                if ((e.KeyValue >= 48 && e.KeyValue <= 57) || (e.KeyValue >= 96 && e.KeyValue <= 105))
                {
                    e.Handled = true;
                }
            }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Releasing left Alt after an Alt+digit selection inserts that row. The analytics
                // label uses index + 1, so absolute index 2 gives "Alt+3", or "Alt+3+3" for
                // glossary. Then an Escape key press is sent with SendKeys, which both hooks
                // ignore as injected.
                if (_altInserting && e.KeyCode == WinForms.Keys.LMenu && _selectedPrediction != null)
                {
                    var type = GetPredictionType(_selectedPrediction.Tag);

                    _altInserting = false;
                    _service.NavigatingPredictions = false;
                    var index = GetPredictionIndex(_selectedPrediction);
                    RestorePredictionColor(_selectedPrediction);
                    _selectedPrediction = null;

                    if (index != -1)
                    {
                        var visibleIndex = index + 1;

                        var shortcut = type == PredictionType.Glossary ? $"Alt+{visibleIndex}+{visibleIndex}" : $"Alt+{visibleIndex}";
                        var parameters = new Dictionary<string, string>
                        {
                            { "shortcut", shortcut }
                        };
                        _service.GoogleAnalyticsHelper.PostEvent("PredictionShortcutUsed", "Feature", "Prediction", parameters);

                        _service.InsertPrediction(_currentPredictions.PredictionResult, type, index, false);
                        WinForms.SendKeys.SendWait("{ESC}");
                    }
                }
                else
                {
                    // Any other key-up requests a reposition, so the window follows the caret as
                    // text changes.
                    _updatePositionResetEvent.Set();
                }
            }));
        }

        /// <summary>
        /// With both kinds enabled, primary rows are speech-model predictions and secondary rows
        /// are glossary entries. With a single kind, every row has that kind, whatever column it is
        /// in.
        /// </summary>
        private PredictionType GetPredictionType(object tag)
        {
            if (_service.Profile.WordPredictions && _service.Profile.GlossaryPredictions)
            {
                if ((string)tag == "PrimaryPrediction")
                {
                    return PredictionType.SpeechModel;
                }
                else
                {
                    return PredictionType.Glossary;
                }
            }
            else if (_service.Profile.GlossaryPredictions)
            {
                return PredictionType.Glossary;
            }
            else
            {
                return PredictionType.SpeechModel;
            }
        }

        #region Window event handlers

        /// <summary>
        /// The handle exists only once the window is loaded. The no-activate extended style and the
        /// message hook keep clicks from taking focus. The handle and window are registered with
        /// the service's ignore lists.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            const int GWL_EXSTYLE = -20;

            _handle = new WindowInteropHelper(this).Handle;
            var hwndSource = HwndSource.FromHwnd(_handle);

            // Prevent the window from being activated
            int extendedStyle = WinApi.GetWindowLong(_handle, GWL_EXSTYLE);
            extendedStyle = extendedStyle | WinApi.WS_EX_NOACTIVATE;
            WinApi.SetWindowLong(_handle, GWL_EXSTYLE, extendedStyle);

            hwndSource.AddHook(WndProc);

            AppWriterService.AddWindowToIgnoreList(_handle);
            AppWriterService.AddWindowToNonActivatableList(_handle);
            AppWriterService.AddWindowToMouseIgnoreList(this);

            UpdatePin();
            UpdateMute();
            SetSecondaryPredictionsVisibility();
        }

        /// <summary>
        /// Answers WM_MOUSEACTIVATE with MA_NOACTIVATE so a mouse click does not activate the
        /// window. All other messages pass through.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_MOUSEACTIVATE = 0x0021;
            const int MA_NOACTIVATE = 0x0003;

            if (msg == WM_MOUSEACTIVATE)
            {
                handled = true;
                return new IntPtr(MA_NOACTIVATE);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Caches visibility for the hook handlers. Hiding ends navigation and makes this window
        /// the popup's owner. Showing reapplies the secondary column visibility.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _isVisible = (bool)e.NewValue;
            if ((bool)e.NewValue == false)
            {
                _service.NavigatingPredictions = false;

                _limitedContextPopup.Owner = this;
                return;
            }

            SetSecondaryPredictionsVisibility();
        }

        /// <summary>
        /// Stores the bounds in physical pixels: dividing by 96 / DpiX multiplies by DpiX / 96.
        /// Example: at 144 DPI, a Left of 100 gives 150. The popup also follows while the window
        /// moves.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            var scale = 1.0;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                scale = 96 / g.DpiX;

            _rect = new Rect(Left / scale, Top / scale, ActualWidth / scale, ActualHeight / scale);

            if(_limitedContextPopup.IsVisible)
            {
                UpdateLimitedContextPopupPosition();
            }
        }

        /// <summary>
        /// Keeps _rect current after size changes, with the same pixel conversion as on a move.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var scale = 1.0;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                scale = 96 / g.DpiX;

            _rect = new Rect(Left / scale, Top / scale, ActualWidth / scale, ActualHeight / scale);
        }

        /// <summary>
        /// Stops the threads in order. The flag is set first. A null entry is queued and the event
        /// set for each queue thread, so the waiting loop wakes and breaks. The position thread,
        /// which has no queue, exits by checking the flag after its wake.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            _shuttingDown = true;
            Logger.Log($"Closing {nameof(PredictionsWindow)}.{nameof(_keyDownThread)}...");

            // Signal thread to shut down and wake
            lock (_keydownQueue)
                _keydownQueue.Add(null);
            _keydownResetEvent.Set();
            _keyDownThread.Shutdown();
            Logger.Log($"Closed {nameof(PredictionsWindow)}.{nameof(_keyDownThread)}.");

            Logger.Log($"Closing {nameof(PredictionsWindow)}.{nameof(_showPredictionsThread)}...");
            lock (_showPredictionsQueue)
                _showPredictionsQueue.Add(null);
            _showPredictionsResetEvent.Set();
            _showPredictionsThread.Shutdown();
            Logger.Log($"Closed {nameof(PredictionsWindow)}.{nameof(_showPredictionsThread)}.");

            Logger.Log($"Closing {nameof(PredictionsWindow)}.{nameof(_updatePositionThread)}...");
            _updatePositionResetEvent.Set();
            _updatePositionThread.Shutdown();
            Logger.Log($"Closed {nameof(PredictionsWindow)}.{nameof(_updatePositionThread)}.");
        }

        #endregion
    }
}
