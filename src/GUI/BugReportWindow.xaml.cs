using System;
using System.Windows;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Shows an exception and lets the user go on or quit. It must be shown with ShowDialog:
    /// Continue returns true and Quit returns false, and callers exit on false.
    /// </summary>
    public partial class BugReportWindow : Window
    {
        public BugReportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call before ShowDialog. ToString gives the type, message, inner exceptions and stack
        /// trace.
        /// </summary>
        public void InitBugReport(Exception ex)
        {
            this.txtException.Text = ex.ToString();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult also closes the dialog.
            this.DialogResult = true;
        }

        private void BtnQuit_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
