/*
 * Fills the about window's product name and version once its XAML elements exist.
 */
using System.Reflection;
using System.Windows;

namespace SPICE3PowerCalibrator
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            tbProduct.Text = System.Windows.Forms.Application.ProductName;
            tbVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        }
    }
}
