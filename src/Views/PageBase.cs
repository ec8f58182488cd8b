using System.Windows.Controls;

namespace FENSAVEX.Views
{
    /// <summary>
    /// Base of the pages shown in the main window's frame. MainWindow.Navigation sets
    /// ParentWindow by reflection after it creates the page.
    /// </summary>
    public class PageBase : Page
    {
        public MainWindow ParentWindow { get; set; }
    }
}
