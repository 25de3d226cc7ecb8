/*
 * Code-behind that only loads the about page's XAML.
 */
using System.Windows.Controls;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class AboutAppView : UserControl
    {
        public AboutAppView()
        {
            InitializeComponent();
        }
    }
}
