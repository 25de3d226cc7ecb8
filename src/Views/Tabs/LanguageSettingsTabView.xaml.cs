/*
 * Code-behind that only loads the language settings page's XAML.
 */
using System.Windows.Controls;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class LanguageSettingsTabView : UserControl
    {
        public LanguageSettingsTabView()
        {
            InitializeComponent();
        }
    }
}
