using System.Windows;
using FENSAVEX.ViewModels;

namespace FENSAVEX.GUI
{
    /// <summary>
    /// Lists the custom filters, over FilterConfigViewModel. Edit passes this window to the view
    /// model, which uses it as the owner of the edit form.
    /// </summary>
    public partial class FilterConfigDialog : Window
    {
        private FilterConfigViewModel filterConfigViewModel;

        public FilterConfigDialog()
        {
            InitializeComponent();
            this.filterConfigViewModel = new FilterConfigViewModel();
            this.DataContext = this.filterConfigViewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.filterConfigViewModel.OnLoadCommand.Execute(null);
        }
    }
}
