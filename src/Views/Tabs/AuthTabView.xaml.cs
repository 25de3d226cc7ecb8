/*
 * Keeps the sign-in and registration password boxes in step with MainViewModel in both directions.
 * Each edit copies a box's text into its view-model property, and each time a box becomes visible
 * its text is refilled from that property. Every handler does nothing when the data context is not
 * a MainViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using GalteTia.Desktop.App.ViewModels;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class AuthTabView : UserControl
    {
        public AuthTabView()
        {
            InitializeComponent();
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox)
            {
                vm.Password = passwordBox.Password;
            }
        }

        private void RegisterPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox)
            {
                vm.RegisterPassword = passwordBox.Password;
            }
        }

        private void RegisterConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox)
            {
                vm.RegisterPasswordConfirm = passwordBox.Password;
            }
        }

        /// <summary>
        /// Only the change to visible (NewValue true) acts; hiding a box leaves the view model
        /// untouched, and a null view-model value clears the box.
        /// </summary>
        private void LoginPasswordBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox && e.NewValue is bool visible && visible)
            {
                // Setting Password raises PasswordChanged, which writes the same value straight
                // back to vm.Password.
                passwordBox.Password = vm.Password ?? string.Empty;
            }
        }

        private void RegisterPasswordBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox && e.NewValue is bool visible && visible)
            {
                passwordBox.Password = vm.RegisterPassword ?? string.Empty;
            }
        }

        private void RegisterConfirmPasswordBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is not MainViewModel vm)
            {
                return;
            }

            if (sender is PasswordBox passwordBox && e.NewValue is bool visible && visible)
            {
                passwordBox.Password = vm.RegisterPasswordConfirm ?? string.Empty;
            }
        }
    }
}
