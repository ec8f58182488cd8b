using System.Reflection;
using System.Windows;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Shows the main window's title and the version of this assembly.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            this.txtTitle.Text = Application.Current.MainWindow.Title;
            this.txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
