/*
 * Code-behind that only loads the privacy policy page's XAML.
 */
using System.Windows.Controls;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class PrivacyPolicyView : UserControl
    {
        public PrivacyPolicyView()
        {
            InitializeComponent();
        }
    }
}
