/*
 * Holds one step of ring-chart navigation history: the centre node at that time and the node that
 * was clicked from it.
 */
namespace FENSAVEX.Views.Themes.Controls
{
    using FENSAVEX.Core;

    public class HistoryInfo
    {
        public FENSAVEXNode RootNode;
        public float startAngel;
        public FENSAVEXNode ClickNode;

        public HistoryInfo(FENSAVEXNode root, FENSAVEXNode clicked)
        {
            this.RootNode = root;
            this.ClickNode = clicked;
            // The angle is copied now, so later rotation of the clicked node leaves this value as
            // it was.
            this.startAngel = this.ClickNode.StartAngle;
        }

        public int ChangeLevel
        {
            get
            {
                return this.RootNode.Level - this.ClickNode.Level;
            }
        }
    }
}
