/*
 * A WPF user control that holds a root node and can build a display list of the root's first ten
 * children plus a gray "Other" entry sized as the remainder.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FENSAVEX.Core;

namespace FENSAVEX.Views.Themes.Controls
{
    /// <summary>
    /// Interaction logic for RingFileListBox.xaml
    /// </summary>
    public partial class RingFileListBox : UserControl
    {
        public RingFileListBox()
        {
            InitializeComponent();
        }

        FENSAVEXNode rootNode;
        public FENSAVEXNode RootNode
        {
            get { return rootNode; }
            set
            {
                // Storing the node triggers no rebuild or redraw here.
                rootNode = value;
            }
        }

        private List<FENSAVEXNode> GetTopListFromRoot(FENSAVEXNode root)
        {
            List<FENSAVEXNode> displayList = new List<FENSAVEXNode>();
            // Children keep their existing order with no sorting, so the first ten are kept rather
            // than the largest.
            displayList.AddRange(root.Children);
                             
            // For example, with 14 children RemoveRange(10, 4) keeps indices 0 through 9.
            if(displayList.Count > 10)
                displayList.RemoveRange(10, displayList.Count - 10);
            
            FENSAVEXNode others = new FENSAVEXNode();
            others.Name = "Other";
            others.Color = System.Windows.Media.Colors.LightGray;
            // Other starts from the root's full size and loses each kept child's size: root 100
            // with kept children 30 and 20 gives 50.
            others.Size = root.Size;
            foreach (FENSAVEXNode node in displayList) {
                others.Size -= node.Size;
            }
            // Other is appended even when no children were dropped.
            displayList.Add(others);
            
            return displayList;
        }
    }
}
