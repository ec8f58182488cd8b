using System;
using System.Windows;
using FENSAVEX.ViewModels;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Add or edit form for one custom filter, over CustomFilterViewModel. The view model closes
    /// the form after a successful save.
    /// </summary>
    public partial class CustomFilterForm : Window
    {
        private CustomFilterViewModel customFilterViewModel;

        /// <summary>
        /// isAdd true adds a new filter and filterName is unused; false edits the filter named
        /// filterName.
        /// </summary>
        public CustomFilterForm(bool isAdd, string filterName)
        {
            InitializeComponent();
            this.customFilterViewModel = new CustomFilterViewModel(isAdd, filterName);
            // Set before the form is shown, since Save calls CloseAction without a null check.
            this.customFilterViewModel.CloseAction = new Action(this.Close);
            this.DataContext = this.customFilterViewModel;
        }

        public void SetTitle(string title)
        {
            this.Title = title;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the fields: blank when adding, the stored name and extensions when editing.
            this.customFilterViewModel.OnLoadCommand.Execute(null);
        }
    }
}
