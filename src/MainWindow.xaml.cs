using System;
using System.Windows;

namespace GalteTia.Desktop.App
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Loaded += OnMainWindowLoaded;
        }

        /// <summary>
        /// Deferred to ApplicationIdle so it runs after layout and rendering have finished.
        /// </summary>
        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    WindowState = WindowState.Normal;
                    ShowInTaskbar = true;
                    Activate();

                    // Briefly setting Topmost brings the window in front of others without leaving
                    // it pinned on top.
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
    }
}
