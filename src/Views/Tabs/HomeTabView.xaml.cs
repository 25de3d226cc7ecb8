/*
 * Opens and closes the home menu popup: the menu button toggles it, and choosing any menu item
 * closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class HomeTabView : UserControl
    {
        public HomeTabView()
        {
            InitializeComponent();
        }

        private void OnHomeMenuClick(object sender, RoutedEventArgs e)
        {
            if (HomeMenuPopup == null)
            {
                return;
            }

            // Toggling means a second click on the menu button closes a popup that is already
            // open.
            HomeMenuPopup.IsOpen = !HomeMenuPopup.IsOpen;
        }

        private void OnHomeMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (HomeMenuPopup != null)
            {
                HomeMenuPopup.IsOpen = false;
            }
        }
    }
}
