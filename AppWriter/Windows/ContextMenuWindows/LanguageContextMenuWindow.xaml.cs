/*
 * Shows a popup list of language profiles, sorted by their localized names and re-sorted whenever
 * the UI culture changes. Each time the window becomes visible, or the connection status changes,
 * it shows only the languages in the user's license settings and enables those whose profile is
 * available. Clicking a language raises LanguageClicked, switches the profile on a background task
 * and hides the window. Event subscriptions made in the constructor are removed in Window_Closed,
 * which also closes the download window this window creates.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AppWriter.Xaml.Elements.Translation;
using AppWriter.Extensions;
using AppWriter.Resources;
using AppWriter.Windows.Locators;

namespace AppWriter.Windows.ContextMenuWindows
{
    /// <summary>
    /// Interaction logic for LanguageContextMenuWindow.xaml
    /// </summary>
    public partial class LanguageContextMenuWindow
    {
        private AppWriterService _service;
        private DownloadWindow _downloadWindow;
        /// <summary>
        /// Holds the exact delegate subscribed to CultureChanged so Window_Closed can unsubscribe
        /// it; an inline anonymous delegate could not be removed otherwise.
        /// </summary>
        private EventHandler _cultureChanged;

        /// <summary>
        /// Each instance has its own list, so a click raises only that window's LanguageClicked
        /// subscribers.
        /// </summary>
        private EventHandlerList Events = new EventHandlerList();
        /// <summary>
        /// Static key shared by all instances, which is harmless because each instance looks it up
        /// in its own Events list.
        /// </summary>
        private static readonly object EventLanguageClicked = new object();

        public Thickness BorderMargin
        {
            get { return Border.Margin; }
            set { Border.Margin = value; }
        }

        public LanguageContextMenuWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
            _service.LoggedOut += _service_LoggedOut;
            _service.InternetConnectionStatusChanged += _service_InternetConnectionStatusChanged;
            _downloadWindow = new DownloadWindow(_service);

            foreach (var c in LanguageList.Children)
            {
                ((Xaml.Elements.ContextMenuItem)c).ApplyTemplate();
            }

            // Queues the re-sort on this window's dispatcher so LanguageList is rebuilt on the
            // thread that owns it.
            TranslationManager.Current.CultureChanged += _cultureChanged = delegate
                                                             {
                                                                 Dispatcher.BeginInvoke(new Action(SortLanguages));
                                                             };

            SortLanguages();
        }

        private void SortLanguages()
        {
            // Each Tag is a culture code whose hyphens become underscores to form the resource
            // key, so "en-US" looks up "en_US". The list is materialized before Clear so the items
            // survive the clear and can be added back. ResourceManager.GetString returns null for
            // a missing key, and OrderBy places such items first.
            var children = LanguageList.Children
                .ToList()
                .OrderBy(c => Translations.ResourceManager.GetString(((string)((FrameworkElement)c).Tag).Replace("-", "_")))
                .ToList();

            LanguageList.Children.Clear();

            foreach (var child in children)
            {
                LanguageList.Children.Add(child);
            }
        }

        private void UpdateWindow()
        {
            // While logged out the items keep their last state and DownloadLanguages is left
            // unchanged.
            if (!_service.IsLoggedIn)
            {
                return;
            }

            foreach (Xaml.Elements.ContextMenuItem menuItem in LanguageList.Children)
            {
                // Unlicensed languages are hidden and disabled; licensed ones are shown, but
                // enabled only when their profile is available.
                if (!_service.UserInfo.AWLicenseInfo.Settings.Languages.Contains(menuItem.Tag.ToString()))
                {
                    menuItem.Visibility = Visibility.Collapsed;
                    menuItem.IsEnabled = false;
                }
                else
                {
                    menuItem.Visibility = Visibility.Visible;
                    menuItem.IsEnabled = _service.IsProfileAvailable(menuItem.Tag.ToString());
                }
            }

            DownloadLanguages.IsEnabled = _service.HasInternetConnection;
        }

        private void _service_LoggedOut(object sender, LoggedOutEventArgs e)
        {
            _downloadWindow.Dispatcher.Invoke(_downloadWindow.Hide);
        }

        private void _service_InternetConnectionStatusChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(UpdateWindow));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _downloadWindow.Owner = Owner;
            // The window handle exists only after the window is created, so it is registered here
            // rather than in the constructor.
            AppWriterService.AddWindowToIgnoreList((new WindowInteropHelper(this)).Handle);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            _service.LoggedOut -= _service_LoggedOut;
            _service.InternetConnectionStatusChanged -= _service_InternetConnectionStatusChanged;
            TranslationManager.Current.CultureChanged -= _cultureChanged;
            _downloadWindow.Close();
        }

        private void Window_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if ((bool) e.NewValue)
            {
                // Refreshes on every show so the list reflects the current license and profile
                // availability.
                Dispatcher.Invoke(UpdateWindow);
            }
        }

        private void OnLanguageClicked()
        {
            ((EventHandler<EventArgs>) Events[EventLanguageClicked])?.Invoke(this, null);
        }

        public event EventHandler<EventArgs> LanguageClicked
        {
            add => Events.AddHandler(EventLanguageClicked, value);
            remove => Events.RemoveHandler(EventLanguageClicked, value);
        }

        private void DownloadLanguages_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _downloadWindow.Show();
        }

        private void ContextMenuItem_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnLanguageClicked();
            var language = ((Xaml.Elements.ContextMenuItem) sender).Tag.ToString();
            // The language is read from the sender first, then ChangeProfile runs on a thread-pool
            // task so the UI thread is not blocked, and the window hides without waiting for it.
            System.Threading.Tasks.Task.Factory.StartNew(() => { _service.ChangeProfile(language); });
            Hide();
        }
    }
}
