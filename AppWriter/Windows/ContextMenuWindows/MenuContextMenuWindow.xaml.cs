using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace AppWriter.Windows.ContextMenuWindows
{
    /// <summary>
    /// The toolbar's menu. The toolbar handles its items' clicks, but for log out, which this window hands to the service.
    /// </summary>
    public partial class MenuContextMenuWindow : Window
    {
        private AppWriterService _service;

        public MenuContextMenuWindow(AppWriterService service)
        {
            InitializeComponent();

            _service = service;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AppWriterService.AddWindowToIgnoreList(new WindowInteropHelper(this).Handle);
        }

        private void Logout_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Hide();
            _service.Logout();
        }
    }
}
