using System.Windows;
using System.Windows.Controls;
using FENSAVEX.ViewModels;
using FENSAVEX.Core;

namespace FENSAVEX.Views
{
    /// <summary>
    /// DuplicatePage.xaml 的交互逻辑
    /// </summary>
    public partial class DuplicatePage : PageBase
    {
        DuplicatePageViewModel duplicatePageViewModel = new DuplicatePageViewModel();
        public DuplicatePage()
        {
            InitializeComponent();
        }
        private void PageBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Bindings on this page resolve only once it has loaded.
            this.DataContext = this.duplicatePageViewModel;

        }
        private void BtnReturn_Click(object sender, RoutedEventArgs e)
        {
            // Navigates back to the chart, reopening it at the path derived from
            // FENSAVEXNode.currentPath.
            ParentWindow.Navigation("ChartPage", FENSAVEXNode.getPath(FENSAVEXNode.currentPath));
        }        
    }
}
