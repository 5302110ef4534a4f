/*
 * Shows one row for each licensed language that OfflineContentManager accepts, with a progress bar
 * and a single button whose action depends on that language's offline status. The rows are rebuilt
 * each time the window becomes visible. After that, UpdateWindow refreshes them whenever the
 * offline content manager or the connection status raises an event, and both events are posted to
 * the UI thread. A click reads the status once and then adds, cancels or removes the dictionaries
 * and downloadable voices on a worker task. Closing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AppWriter.OfflineContent;
using AppWriter.Resources;
using LanguageItemStatus = AppWriter.OfflineContent.OfflineContentManager.LanguageItemStatus;

namespace AppWriter.Windows.Locators
{
    /// <summary>
    /// The licensed languages that can be had offline: each one's dictionaries and voices are
    /// downloaded, cancelled or removed together, with the progress of its download.
    /// </summary>
    public partial class DownloadWindow : Window
    {
        private readonly AppWriterService _service;
        /// <summary>
        /// Each tuple holds the language code, its progress bar and its button; CreateRows fills
        /// the list and UpdateWindow reads it.
        /// </summary>
        private readonly List<Tuple<string, ProgressBar, Button>> _rows = new List<Tuple<string, ProgressBar, Button>>();

        public DownloadWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
            // Raised on worker threads, as each chunk arrives.
            AppWriterService.OfflineContentManager.OnOfflineContentUpdated += (sender, e) => Dispatcher.BeginInvoke(new Action(UpdateWindow));
            // Without an internet connection the Download buttons are disabled, so a change of
            // connection must refresh them.
            _service.InternetConnectionStatusChanged += (sender, e) => Dispatcher.BeginInvoke(new Action(UpdateWindow));
        }

        /// <summary>
        /// Clears both the panel and _rows before rebuilding, so a language that is no longer
        /// licensed or valid disappears, and then fills the new rows at once.
        /// </summary>
        private void CreateRows()
        {
            Languages.Children.Clear();
            _rows.Clear();
            foreach (var language in _service.UserInfo.AWLicenseInfo.Settings.Languages.Where(OfflineContentManager.IsValidLanguage))
            {
                var button = new Button { Tag = language, Width = 90, Margin = new Thickness(8, 0, 0, 0) };
                button.Click += LanguageButton_Click;
                var progress = new ProgressBar { Width = 120, Height = 12, Margin = new Thickness(8, 0, 0, 0) };
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                // In a DockPanel the button, added first, takes the right edge, the progress bar
                // sits to its left, and the last child (the name) fills the rest.
                DockPanel.SetDock(button, Dock.Right);
                DockPanel.SetDock(progress, Dock.Right);
                row.Children.Add(button);
                row.Children.Add(progress);
                // Resource keys use underscores, so "en-GB" is looked up as "en_GB"; if no such
                // resource exists, the code itself is shown.
                row.Children.Add(new TextBlock { Text = Translations.ResourceManager.GetString(language.Replace("-", "_")) ?? language, VerticalAlignment = VerticalAlignment.Center });
                Languages.Children.Add(row);
                _rows.Add(Tuple.Create(language, progress, button));
            }
            UpdateWindow();
        }

        private void UpdateWindow()
        {
            // Updates that arrive while the window is hidden are dropped; the next show rebuilds
            // and refreshes every row.
            if (!IsVisible)
                return;

            foreach (var row in _rows)
            {
                var status = AppWriterService.OfflineContentManager.GetLanguageStatus(row.Item1);
                // Hidden rather than Collapsed keeps the row's width fixed while no download is
                // running.
                row.Item2.Visibility = status == LanguageItemStatus.Downloading || status == LanguageItemStatus.Unzipping ? Visibility.Visible : Visibility.Hidden;
                // A negative progress value shows as an empty bar.
                row.Item2.Value = Math.Max(0, AppWriterService.OfflineContentManager.GetLanguageDownloadProgress(row.Item1));
                // Online shows Download, Offline shows Remove, and any other status, such as
                // Downloading, shows Cancel.
                row.Item3.Content = status == LanguageItemStatus.Online ? "Download" : status == LanguageItemStatus.Offline ? "Remove" : "Cancel";
                // Disabled while unzipping; Download is also disabled offline, but Cancel and
                // Remove stay usable.
                row.Item3.IsEnabled = status != LanguageItemStatus.Unzipping && (status != LanguageItemStatus.Online || _service.HasInternetConnection);
            }
        }

        private void LanguageButton_Click(object sender, RoutedEventArgs e)
        {
            var language = (string)((Button)sender).Tag;
            var manager = AppWriterService.OfflineContentManager;
            // The action is chosen from this status as read at click time, even if it changes
            // before the task runs.
            var status = manager.GetLanguageStatus(language);
            // Only voices for this locale that can be downloaded take part, identified by name for
            // the manager's calls.
            var voices = Globals.GetVoicesByLocale(language).Where(v => v.IsDownloadable).Select(v => v.Name).ToList();
            ((Button)sender).IsEnabled = false;

            // Removing deletes folders, so all three run off the UI thread.
            Task.Factory.StartNew(() =>
            {
                // A language's general dictionary, its dictionary and its voices are always
                // handled together, in this order.
                if (status == LanguageItemStatus.Online)
                {
                    manager.AddGeneralDictionaryDownload(language);
                    manager.AddDictionaryDownload(language);
                    voices.ForEach(manager.AddVoiceDownload);
                }
                else if (status == LanguageItemStatus.Downloading)
                {
                    manager.CancelGeneralDictionaryDownload(language);
                    manager.CancelDictionaryDownload(language);
                    voices.ForEach(manager.CancelVoiceDownload);
                }
                else
                {
                    manager.RemoveOfflineGeneralDictionary(language);
                    manager.RemoveOfflineDictionary(language);
                    voices.ForEach(manager.RemoveOfflineVoice);
                }
                // UpdateWindow sets IsEnabled again from the new status, which undoes the
                // disabling done before the task started.
                Dispatcher.BeginInvoke(new Action(UpdateWindow));
            });
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                CreateRows();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The language menu shows this window again; it ends with the program.
            e.Cancel = true;
            Hide();
        }
    }
}
