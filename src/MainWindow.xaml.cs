/*
 * Brings the main window to the foreground once it has loaded, and routes password edits on the
 * security page to the matching MainViewModel property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalteTia.Desktop.App.ViewModels;

namespace GalteTia.Desktop.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnMainWindowLoaded;
        }

        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Queued at ApplicationIdle so the activation runs after loading, layout and rendering
            // have finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                    Activate();

                    // Switching Topmost on and straight off lifts the window above other windows
                    // without leaving it pinned on top.
                    Topmost = true;
                    Topmost = false;
                    Focus();
                }
                catch
                {
                    // Ignore focus restoration failures.
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// PasswordBox.Password cannot be bound, so the security page copies each box into the view
        /// model by its Tag.
        /// </summary>
        private void SecurityPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || sender is not PasswordBox passwordBox)
            {
                return;
            }

            // A missing Tag, or any value other than these three, is ignored.
            switch (passwordBox.Tag as string)
            {
                case "current":
                    vm.CurrentPassword = passwordBox.Password;
                    break;
                case "new":
                    vm.NewPassword = passwordBox.Password;
                    break;
                case "confirm":
                    vm.ConfirmPassword = passwordBox.Password;
                    break;
            }
        }
    }
}
