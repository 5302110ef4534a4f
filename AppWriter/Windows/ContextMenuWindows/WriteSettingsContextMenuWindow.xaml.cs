/*
 * Backs the write settings menu. UpdateWindow copies the current profile and configuration values
 * into the items' icons, check marks and enabled flags, and each item's click flips or sets one
 * value. Profile values are changed through ProfileWorkHandler.PerformProfileWork and redrawn on
 * the window's thread afterwards, while configuration values are flipped in place and redrawn at
 * once. The window also redraws whenever it becomes visible and when the service reports a profile
 * or connection change, which may arrive on another thread.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AppWriter.Core;
using AppWriter.GarveTec_API;
using AppWriter.Helpers;
using AppWriter.Xaml.Elements;

namespace AppWriter.Windows.ContextMenuWindows
{
    /// <summary>
    /// The write settings: the profile's predictions and typed letters (saved to the profile like
    /// the read settings) and the configuration's predictions and shortcuts.
    /// </summary>
    public partial class WriteSettingsContextMenuWindow : Window
    {
        private AppWriterService _service;

        public WriteSettingsContextMenuWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
            // Both service events lead to the same redraw.
            _service.ProfileChanged += _service_Changed;
            _service.InternetConnectionStatusChanged += _service_Changed;
        }

        private void _service_Changed(object sender, EventArgs e)
        {
            // BeginInvoke moves the redraw to the window's thread without blocking the thread that
            // raised the event.
            Dispatcher.BeginInvoke(new Action(UpdateWindow));
        }

        private static ContextMenuItemIconStates IconState(bool isChecked)
        {
            return isChecked ? ContextMenuItemIconStates.Checked : ContextMenuItemIconStates.Default;
        }

        private void UpdateWindow()
        {
            // While logged out, the menu keeps whatever it showed last.
            if (!_service.IsLoggedIn)
                return;

            // When the configured profile isn't available, the profile items are disabled and
            // shown unchecked, whatever the profile holds, while the configuration items stay
            // usable.
            var profileAvailable = _service.IsProfileAvailable(ConfigurationManager.Configuration.ProfileName);
            var profile = _service.Profile;

            WordPredictions.IsEnabled = profileAvailable;
            WordPredictions.IconState = IconState(profile.WordPredictions && profileAvailable);
            GlossaryPredictions.IsEnabled = profileAvailable;
            GlossaryPredictions.IconState = IconState(profile.GlossaryPredictions && profileAvailable);
            ReadPredictions.IconState = IconState(ConfigurationManager.Configuration.ReadPredictions);
            ShowPredictionsAtCaret.IconState = IconState(ConfigurationManager.Configuration.ShowPredictionsAtCaret);

            ReadLettersOff.IsEnabled = ReadLettersName.IsEnabled = ReadLettersSound.IsEnabled = profileAvailable;
            ReadLettersOff.IsChecked = profile.ReadLetters == ReadLettersType.Off;
            ReadLettersName.IsChecked = profile.ReadLetters == ReadLettersType.Name;
            ReadLettersSound.IsChecked = profile.ReadLetters == ReadLettersType.Sound;
            // Example: ReadLettersType.Sound shows "Read letters: sound".
            ReadLettersLabel.Content = "Read letters: " + profile.ReadLetters.ToString().ToLower();

            DisableShortcuts.IconState = IconState(ConfigurationManager.Configuration.IsShortcutsDisabled);
        }

        private void PerformProfileWork(Action work)
        {
            // The redraw is chained after the work inside the same action, and Dispatcher.Invoke
            // keeps it on the window's thread wherever the handler runs that action.
            ProfileWorkHandler.PerformProfileWork(new Action(() => { work(); Dispatcher.Invoke(new Action(UpdateWindow)); }), this);
        }

        private void SetReadLetters(ReadLettersType readLetters)
        {
            // Clicking the option that is already chosen does no profile work.
            if (_service.Profile.ReadLetters != readLetters)
                PerformProfileWork(() => _service.SetReadLetters(readLetters));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Done on Loaded, when the window's handle exists; before that, Handle is zero.
            AppWriterService.AddWindowToIgnoreList(new WindowInteropHelper(this).Handle);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Redraws each time the window is shown, so values changed while it was hidden appear.
            if ((bool)e.NewValue)
                UpdateWindow();
        }

        private void WordPredictions_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PerformProfileWork(_service.ToggleWordPredictions);
        }

        private void GlossaryPredictions_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            PerformProfileWork(_service.ToggleGlossaryPredictions);
        }

        private void ReadPredictions_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Configuration settings are flipped directly, without profile work, and the window is
            // redrawn at once.
            ConfigurationManager.Configuration.ReadPredictions = !ConfigurationManager.Configuration.ReadPredictions;
            UpdateWindow();
        }

        private void ShowPredictionsAtCaret_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfigurationManager.Configuration.ShowPredictionsAtCaret = !ConfigurationManager.Configuration.ShowPredictionsAtCaret;
            UpdateWindow();
        }

        private void ReadLettersOff_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SetReadLetters(ReadLettersType.Off);
        }

        private void ReadLettersName_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SetReadLetters(ReadLettersType.Name);
        }

        private void ReadLettersSound_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SetReadLetters(ReadLettersType.Sound);
        }

        private void DisableShortcuts_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ConfigurationManager.Configuration.IsShortcutsDisabled = !ConfigurationManager.Configuration.IsShortcutsDisabled;
            UpdateWindow();
        }
    }
}
