using System;
using System.Windows;
using FENSAVEX.ViewModels;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Settings window over the SettingViewModel that the caller puts in DataContext before
    /// ShowDialog. The view model closes the window after a successful save.
    /// </summary>
    public partial class SettingWindow : Window
    {
        public SettingWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SettingViewModel model = this.DataContext as SettingViewModel;
            // Set before any save can run, since Save calls CloseAction without a null check.
            model.CloseAction = new Action(this.Close);
            // Reads the settings and colours from their INI files into the bound models.
            model.OnLoadCommand.Execute(null);
        }
    }
}
