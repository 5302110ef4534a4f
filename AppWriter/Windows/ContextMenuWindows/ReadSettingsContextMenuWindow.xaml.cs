/*
 * Implements a settings menu for reading aloud, with a speed slider, a voice list, a highlight
 * type choice and on/off items for stopping after a sentence, math, Latin and the screen reader.
 * Each user action is passed to ProfileWorkHandler.PerformProfileWork to change the profile
 * through the service, and then UpdateWindow redraws every control from _service.Profile. Slider
 * moves are debounced by a one-shot timer that converts the speed into a prosody rate for the
 * current voice. Profile, connection, culture and offline-content events all end in UpdateWindow
 * on the window's dispatcher. Bare Left and Right keys reported by the service step the slider.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Timers;
using AppWriter.Xaml.Elements.Translation;
using System.Windows.Forms;
using AppWriter.Xaml.Elements;
using AppWriter.Resources;
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using AppWriter.Core;


namespace AppWriter.Windows.ContextMenuWindows
{
    /// <summary>
    /// Interaction logic for ReadSettingsContextMenuWindow.xaml
    /// </summary>
    public partial class ReadSettingsContextMenuWindow : Window
    {
        /// <summary>
        /// Source of the profile, the NLP conversions, license settings and events; every setting
        /// this window reads or writes goes through it.
        /// </summary>
        AppWriterService _service;
        /// <summary>
        /// Debounce timer for the slider: only the value present 500 ms after the last change is
        /// turned into a prosody rate and saved.
        /// </summary>
        System.Timers.Timer _prosodyRateTimer;
        /// <summary>
        /// Set while UpdateWindow moves the slider, so that no speed choice is reported.
        /// </summary>
        bool _refreshingSlider;


        #region Properties


        /// <summary>
        /// Passes through to the Border element's Margin, so callers can offset the visible frame
        /// without reaching into the template.
        /// </summary>
        public Thickness BorderMargin
        {
            get { return Border.Margin; }
            set { Border.Margin = value; }
        }


        #endregion


        /// <summary>
        /// Builds the voice items, sets up the timer and subscribes to service, culture and
        /// offline-content events; the controls show nothing useful until the first UpdateWindow
        /// call.
        /// </summary>
        public ReadSettingsContextMenuWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
            
            // This must happen explitely before an addition to these elements might occur
            Slider.ApplyTemplate();
            StopAfterSentence.ApplyTemplate();
            ScreenReader.ApplyTemplate();
            
            // Items are created here but left with default state; UpdateWindow later decides their
            // visibility, enabled state and check mark.
            SetVoiceList();

            // AutoReset false makes the timer fire once for each Start instead of repeating.
            _prosodyRateTimer = new System.Timers.Timer(500) { AutoReset = false };
            _prosodyRateTimer.Elapsed += new ElapsedEventHandler((sender, e) =>
            {
                // Elapsed runs on a thread-pool thread, so the slider value is read through the
                // dispatcher.
                var readSpeed = Dispatcher.Invoke(new Func<double>(() => { return Slider.Value; }));

                // The value is truncated to int and converted for the profile's current voice; a
                // slider at 3.7 is passed as 3.
                var prosodyRate = _service.NlpManager.ReadSpeedToProsodyRate(_service.Profile.ReaderVoice, (int)readSpeed);
                ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.SetProsodyRate(prosodyRate); }), this);
            });

            // Voice labels, including the translated online-only suffix, are fixed when items are
            // built, so a culture change rebuilds them; UpdateWindow then restores the check marks
            // and visibility the new items lack.
            TranslationManager.Current.CultureChanged += new EventHandler((sender, e) =>
            {
                Dispatcher.BeginInvoke(new Action(() => {
                    SetVoiceList();
                    UpdateWindow();
                }));
            });

            _service.ProfileChanged += _service_ProfileChanged;
            _service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
            _service.KeyDown += _service_KeyDown;

            // Offline content update should trigger redisplay of function availability based on content availability
            AppWriterService.OfflineContentManager.OnOfflineContentUpdated += OfflineContentManager_OnOfflineContentUpdated;
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the raising thread until the window has been redrawn.
        /// </summary>
        private void OfflineContentManager_OnOfflineContentUpdated(object sender, EventArgs e)
        {
            Dispatcher.Invoke(UpdateWindow);
        }

        /// <summary>
        /// Creates one item per entry in Globals.Voices and names it with voice.Name, the key that
        /// UpdateWindow and Voice_PreviewMouseLeftButtonUp use to match items to voices.
        /// </summary>
        void SetVoiceList()
        {
            // Remove old children
            Voices.Children.Clear();

            // Add new children
            foreach (var voice in Globals.Voices)
            {
                // Voices that are not downloadable get a lowercased online-only note after their
                // display name.
                var voiceItem = new ContextMenuItem()
                {
                    Name = voice.Name,
                    MenuItemContent = voice.DisplayName + (!voice.IsDownloadable ? " (" + Translations.Online_only.ToLower() + ")" : "")
                };
                voiceItem.PreviewMouseLeftButtonUp += Voice_PreviewMouseLeftButtonUp;

                Voices.Children.Add(voiceItem);

                // This must happen explitely before an addition to these elements might occur
                voiceItem.ApplyTemplate();
            }
        }


        #region AppWriterService event delegates


        /// <summary>
        /// Waits on a background task so the polling loop does not hold up the thread that raised
        /// the event, then queues the redraw without waiting for it.
        /// </summary>
        private void _service_ProfileChanged(object sender, EventArgs e)
        {
            Task.Factory.StartNew(new Action(() =>
            {
                // Wait for the profile work to finish in case the selected voice would cause unexpected features to be available for one instance. 
                while (ProfileWorkHandler.profileWorkRunning)
                    Thread.Sleep(50);

                Dispatcher.BeginInvoke(new Action(() => { UpdateWindow(); }));
            }));
        }

        /// <summary>
        /// Voice items depend on HasInternetConnection for their enabled state, so a connection
        /// change needs the same deferred redraw.
        /// </summary>
        void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
        {
            Task.Factory.StartNew(new Action(() =>
            {
                // Wait for the profile work to finish in case the selected voice would cause unexpected features to be available for one instance. 
                while (ProfileWorkHandler.profileWorkRunning)
                    Thread.Sleep(50);

                Dispatcher.BeginInvoke(new Action(() => { UpdateWindow(); }));
            }));
        }

        /// <summary>
        /// Reacts only to Left or Right with no Ctrl, Alt or Shift, and only while the service
        /// reads from a window or this window is visible; IsVisible is read through the dispatcher
        /// so it is taken on the window's thread.
        /// </summary>
        private void _service_KeyDown(object sender, WithInjectedKeyEventArgs e)
        {
            if ((e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) && !e.Control && !e.Alt && !e.Shift && (_service.IsReadingFromWindow || Dispatcher.Invoke(() => IsVisible)))
            {
                // Left and Right are swallowed only while shortcuts are enabled; disabled, they
                // pass through to the application.
                e.Handled = !ConfigurationManager.Configuration.IsShortcutsDisabled;

                if (ConfigurationManager.Configuration.IsShortcutsDisabled)
                    return;
                
                // Direction follows FlowDirection: in right-to-left layout Left raises the value.
                // With Value 5 and TickFrequency 1, Left in left-to-right gives 4, while at
                // Minimum nothing changes; each step raises Slider_ValueChanged and restarts the
                // timer.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (Slider.Value > Slider.Minimum && ((e.KeyCode == Keys.Left && FlowDirection == System.Windows.FlowDirection.LeftToRight) ||
                        (e.KeyCode == Keys.Right && FlowDirection == System.Windows.FlowDirection.RightToLeft)))
                        Slider.Value -= Slider.TickFrequency;
                    else if (Slider.Value < Slider.Maximum && ((e.KeyCode == Keys.Right && FlowDirection == System.Windows.FlowDirection.LeftToRight) ||
                        (e.KeyCode == Keys.Left && FlowDirection == System.Windows.FlowDirection.RightToLeft)))
                        Slider.Value += Slider.TickFrequency;
                }));
            }
        }


        #endregion


        #region General functions


        /// <summary>
        /// Must run on the window's thread. When the user is not logged in it returns at once and
        /// leaves every control as it was. Each setting control is enabled only when the profile
        /// named in the configuration is available.
        /// </summary>
        void UpdateWindow()
        {
            if (!_service.IsLoggedIn)
                return;

            // Slider
            Slider.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            if (Slider.IsEnabled)
            {
                // Converts the stored prosody rate back into a read speed for the current voice,
                // the reverse of the timer's conversion.
                var readSpeed = _service.NlpManager.ProsodyRateToReadSpeed(_service.Profile.ReaderVoice, _service.Profile.ProsodyRate);
                // Setting Value here raises Slider_ValueChanged, which restarts the prosody-rate
                // timer; the analytics event is left out, as the user chose nothing.
                _refreshingSlider = true;
                Slider.Value = readSpeed;
                _refreshingSlider = false;
                // SliderText is set after the value so the label shows the converted speed.
                Slider.SliderText = readSpeed.ToString();
            }

            // Stop after sentence
            StopAfterSentence.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            // Shows Checked only when the setting is on and the item is enabled, so an unavailable
            // profile shows every toggle as Default.
            StopAfterSentence.IconState = _service.Profile.ReadStopAfterSentence && StopAfterSentence.IsEnabled ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;

            // Highlight strategy
            HighlightStrategyNone.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            HighlightStrategyNone.IsChecked = _service.Profile.HighlightType == HighlightType.None;
            HighlightStrategyWord.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            HighlightStrategyWord.IsChecked = _service.Profile.HighlightType == HighlightType.Word;
            HighlightStrategySentence.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            HighlightStrategySentence.IsChecked = _service.Profile.HighlightType == HighlightType.Sentence;
            // The label starts as none and is replaced for Word or Sentence; any other
            // HighlightType keeps the none text.
            HighlightStrategyLabel.Content = Translations.Highlight_none;
            if (_service.Profile.HighlightType == HighlightType.Word) HighlightStrategyLabel.Content = Translations.Highlight_word;
            else if (_service.Profile.HighlightType == HighlightType.Sentence) HighlightStrategyLabel.Content = Translations.Highlight_sentence;

            // Math and Latin detection
            var readMath = Globals.ReadMathLanguages.Contains(ConfigurationManager.Configuration.ProfileName);
            // Math and Latin items are shown only for profile names listed in these globals; the
            // separator appears when either is shown.
            var readLatin = Globals.ReadLatinLanguages.Contains(ConfigurationManager.Configuration.ProfileName);

            PronunciationSeparator.Visibility = readMath || readLatin ? Visibility.Visible : Visibility.Collapsed;

            ReadMath.Visibility = readMath ? Visibility.Visible : Visibility.Collapsed;
            ReadMath.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            ReadMath.IconState = _service.Profile.ReadMath && ReadMath.IsEnabled ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;

            ReadLatin.Visibility = readLatin ? Visibility.Visible : Visibility.Collapsed;
            ReadLatin.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            ReadLatin.IconState = _service.Profile.ReadLatin && ReadLatin.IsEnabled ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;

            // Screen reader
            ScreenReader.IsEnabled = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            ScreenReader.IconState = _service.Profile.ScreenReader && ScreenReader.IsEnabled ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;

            // Voices menu
            // Determine all available voices and update the UI accordingly 
            var availableVoices = Globals.GetVoicesByLocale(ConfigurationManager.Configuration.ProfileName);
            foreach (var voiceItem in Voices.Children)
            {
                var voice = availableVoices.FirstOrDefault(v => v.Name == ((ContextMenuItem)voiceItem).Name);

                // Skip null voices to avoid exception
                if (voice != null)
                {
                    // Only show voices that can be used with the license's service restrictions
                    if (!_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly || voice.IsDownloadable)
                    {
                        // A voice counts as downloaded when its name is in the offline content
                        // manager's voice list.
                        var isDownloaded = AppWriterService.OfflineContentManager.OfflineVoices.Contains(voice.Name);

                        var item = (ContextMenuItem)voiceItem;
                        item.Visibility = Visibility.Visible;
                        item.IconState = _service.Profile.ReaderVoice.Equals(voice.Name) ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;
                        // Enabled when downloaded, or when online and the license allows non-local
                        // services. A downloadable voice not yet downloaded, with no connection,
                        // is disabled and shows the download tooltip.
                        item.IsEnabled = isDownloaded || (_service.HasInternetConnection && !_service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly);
                        item.ToolTip = item.IsEnabled ? null : Translations.Download_language_to_enable_voice;

                        continue;
                    }
                }

                ((ContextMenuItem)voiceItem).Visibility = Visibility.Collapsed;
            }

            // Set container visibility based on voice availability
            VoicesSeparator.Visibility = _service.UserInfo.AWLicenseInfo.Settings.LocalServicesOnly && !availableVoices.Any(v => v.IsDownloadable) ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion


        #region Events


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists once the window has loaded, so registration happens here
            // rather than in the constructor.
            AppWriterService.AddWindowToIgnoreList(new WindowInteropHelper(this).Handle);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Posted on every value change the user makes, including each keyboard step.
            if (!_refreshingSlider)
                _service.GoogleAnalyticsHelper.PostEvent("ReadingSpeedSelected", "Settings", "NA");
            // The label is refreshed at once, while saving waits for the timer.
            Slider.SliderText = Slider.Value.ToString();

            // Stop then Start restarts the full 500 ms countdown, so quick successive changes lead
            // to a single save.
            _prosodyRateTimer.Stop();
            _prosodyRateTimer.Start();
        }

        private void StopAfterSentence_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The toggle runs inside PerformProfileWork, and the redraw is marshalled to the
            // window's thread through Dispatcher.Invoke wherever the action runs.
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.ToggleReadStopAfterSentence(); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void ReadMath_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same pattern as the stop-after-sentence toggle, for math reading.
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.ToggleReadMath(); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void ReadLatin_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same pattern as the stop-after-sentence toggle, for Latin reading.
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.ToggleReadLatin(); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void Voice_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var source = (ContextMenuItem)sender;
            var voiceName = source.Name;

            // Clicking the voice already in use does nothing.
            if (voiceName == _service.Profile.ReaderVoice)
                return;

            // The rate is worked out for the new voice from the current slider value, so the shown
            // speed carries over to the new voice; the voice is set before the rate.
            var prosodyRate = _service.NlpManager.ReadSpeedToProsodyRate(voiceName, (int)Slider.Value);
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.SetReaderVoice(voiceName); _service.SetProsodyRate(prosodyRate); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void HighlightStrategyNone_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Choosing the type already set does nothing; otherwise the profile is changed and the
            // window redrawn.
            if (_service.Profile.HighlightType == HighlightType.None)
                return;
            
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.SetHighlightType(HighlightType.None); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void HighlightStrategyWord_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same guard as for None, for word highlighting.
            if (_service.Profile.HighlightType == HighlightType.Word)
                return;
            
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.SetHighlightType(HighlightType.Word); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void HighlightStrategySentence_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Same guard as for None, for sentence highlighting.
            if (_service.Profile.HighlightType == HighlightType.Sentence)
                return;
            
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.SetHighlightType(HighlightType.Sentence); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }

        private void ScreenReader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike the highlight handlers, this toggle has no guard and flips the screen reader
            // setting on every click.
            ProfileWorkHandler.PerformProfileWork(new Action(() => { _service.ToggleScreenReader(); Dispatcher.Invoke(new Action(() => { UpdateWindow(); })); }), this);
        }


        #endregion
    }
}
