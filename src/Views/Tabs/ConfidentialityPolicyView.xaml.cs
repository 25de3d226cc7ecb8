/*
 * Code-behind that only loads the confidentiality policy page's XAML.
 */
using System.Windows.Controls;

namespace GalteTia.Desktop.App.Views.Tabs
{
    public partial class ConfidentialityPolicyView : UserControl
    {
        public ConfidentialityPolicyView()
        {
            InitializeComponent();
        }
    }
}
