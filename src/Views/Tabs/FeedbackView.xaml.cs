/*
 * Turns a click on a rating toggle button into the main view model's FeedbackRating, read from the
 * button's Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using GalteTia.Desktop.App.ViewModels;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class FeedbackView : System.Windows.Controls.UserControl
    {
        public FeedbackView()
        {
            InitializeComponent();
        }

        private void RatingButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton button)
            {
                return;
            }

            if (DataContext is MainViewModel vm)
            {
                const int Min = 1;
                const int Max = 5;
                // Example: a Tag of "7" is clamped to 5 and "0" to 1; a missing or non-numeric Tag
                // leaves the rating unchanged.
                if (int.TryParse(button.Tag?.ToString(), out var selected))
                {
                    vm.FeedbackRating = Math.Clamp(selected, Min, Max);
                }
            }
        }
    }
}
