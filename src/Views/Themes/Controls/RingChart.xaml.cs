/*
 * Draws a directory tree as nested ring wedges and animates moves between levels. RingChartLoad or
 * GotoRoot loads nodes, and BuildFENSAVEXNode walks them through OnAccessNode, which colours each
 * node, shapes its Path and adds it to chartGrid and list. A left click fades out unrelated
 * wedges; when that fade ends, storyboard_Completed records a HistoryInfo and either expands into
 * the clicked node or collapses the centre into its parent. Both moves play ten geometry keyframes
 * per node; collapses then rebuild in Collapseboard_Completed and fade wedges back in. BackStep
 * and ForwardStep replay backStack and forwardStack through the same moves.
 */
using FENSAVEX.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace FENSAVEX.Views.Themes.Controls
{
    public partial class RingChart : UserControl
    {
        // Registering for an Event

        // Make a routed event
        public static readonly RoutedEvent SelectedNodeChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedNodeChanged", RoutingStrategy.Bubble, typeof(RoutedEventArgs), typeof(RingChart));

        // Provide CLR accessors for the event
        public event RoutedEventHandler SelectedNodeChanged
        {
            // The event bubbles up from this control after every BuildFENSAVEXNode call, and after
            // a left or right click on any wedge not at level 0; handlers read SelectedNode.
            add { AddHandler(SelectedNodeChangedEvent, value); }
            remove { RemoveHandler(SelectedNodeChangedEvent, value); }
        }

        /// <summary>
        /// Centre node before a collapse; after the rebuild, Collapseboard_Completed and
        /// RingChartFadeIn look it up again by ID in the rebuilt list.
        /// </summary>
        private FENSAVEXNode oldNode = null;

        /// <summary>
        /// Path given to RingChartLoad at level 0; GotoRoot reloads the chart from it.
        /// </summary>
        private string rootPathStr = "";
        private FENSAVEXNode selectedNode = null;
        private List<Color> colorList;
        /// <summary>
        /// Palette position for first-ring directories; it is reset to 0 by each build and advanced
        /// in GetColor.
        /// </summary>
        private int colorIndex = 0;
        /// <summary>
        /// Nodes of the current chart in the order OnAccessNode received them; the code treats
        /// list[0] as the centre node.
        /// </summary>
        public FENSAVEXNodeList list = new FENSAVEXNodeList();
        private Hashtable colorHashTable = new Hashtable();
        /// <summary>
        /// Depth passed to FENSAVEXNode.Load and AccessNode on every load and walk.
        /// </summary>
        private int maxLevel = 5;
        /// <summary>
        /// Level last given to RingChartLoad; a resize rebuilds with it.
        /// </summary>
        private int currentLevel;
        private float radius;
        private Path selectedPath = null;
        private string currentPath;
        /// <summary>
        /// Filled by SaveStartAngel with, for each node ID, the angle opposite the middle of that
        /// node's wedge.
        /// </summary>
        private Hashtable angelTable = new Hashtable();
        private Point centerPoint;
        /// <summary>
        /// Level of the current centre node; GetColor measures ring depth from it and ExpandChart
        /// counts changed levels from it.
        /// </summary>
        private int rootLevel;
        private float oldRootStartAngle = 0;
        /// <summary>
        /// Set by CollapseChart and overwritten in Collapseboard_Completed as the rotation to apply
        /// after rebuilding.
        /// </summary>
        private float parentStartAngel = 0;
        private float endAngle = 0;
        /// <summary>
        /// Both stacks hold HistoryInfo items. Each back or forward move pops from one and pushes
        /// onto the other, a new click clears forwardStack, and GotoRoot clears both.
        /// </summary>
        public Stack<HistoryInfo> backStack = new Stack<HistoryInfo>();
        public Stack<HistoryInfo> forwardStack = new Stack<HistoryInfo>();
        public Stack<int> rootLevelStack = new Stack<int>();
        /// <summary>
        /// Invoked with null sender and arguments at the end of GotoRoot.
        /// </summary>
        public System.EventHandler OnGotoRoot = null;
        public System.EventHandler OnDuplicateShow = null;
        public System.EventHandler OnSummaryInfo = null;

        public RingChart()
        {
            InitializeComponent();
            // The palette must be loaded before any build, since GetColor indexes into it.
            this.colorList = FENSAVEXDrawing.LoadColor();
        }

        public void RebuildColorList()
        {
            // Takes effect on the next build, when GetColor reads the new palette; wedges already
            // drawn keep their colours.
            colorList = FENSAVEXDrawing.LoadColor();
        }

        /// <summary>
        /// Load FENSAVEX Data from data base
        /// </summary>
        /// <param name="currentLevel"></param>
        /// <param name="rootPath"></param>
        public void RingChartLoad(int currentLevel, string rootPath)
        {
            // rootPathStr is only replaced when loading the top level, so a deeper load keeps the
            // path GotoRoot returns to.
            if (currentLevel == 0)
                this.rootPathStr = rootPath;
            var nodeLoaded = FENSAVEXNode.Load(rootPath, currentLevel, this.maxLevel);
            this.currentLevel = currentLevel;
            // SelectedNode is set even when the load returns null, so a later resize sees null and
            // skips rebuilding.
            this.SelectedNode = nodeLoaded;
            FENSAVEXNode.currentPath = rootPath;
            if (nodeLoaded == null)
                return;
            this.BuildFENSAVEXNode(nodeLoaded, rootLevel);
        }

        /// <summary>
        /// Access FENSAVEXNode and Build Chart
        /// </summary>
        /// <param name="node"></param>
        /// <param name="currentLevel"></param>
        public void BuildFENSAVEXNode(FENSAVEXNode node, int currentLevel)
        {
            // Paths of the previous build are removed from chartGrid, since each build adds new
            // ones.
            foreach (FENSAVEXNode itemToHide in list)
                if (itemToHide.NodePath != null)
                    this.chartGrid.Children.Remove(itemToHide.NodePath);

            this.list.Clear();
            // Removing before adding keeps OnAccessNode attached once when the same node object is
            // built again, so its nodes are not added twice.
            node.AccessNodeEvent -= new FENSAVEXNode.AccessNodeDelegate(OnAccessNode);
            node.AccessNodeEvent += new FENSAVEXNode.AccessNodeDelegate(OnAccessNode);
            // Each AccessNodeEvent raised during this walk runs OnAccessNode, which fills list and
            // chartGrid.
            node.AccessNode(node, currentLevel, this.maxLevel);
            this.SelectedNode = node;
            this.RaiseEvent(new RoutedEventArgs(SelectedNodeChangedEvent, this));
            this.colorIndex = 0;
            // Directories get a trailing backslash in currentPath; files, and paths already ending
            // in one, are stored as they are.
            if (node.IsFile || node.FullPath.EndsWith(@"\"))
                FENSAVEXNode.currentPath = node.FullPath;
            else
                FENSAVEXNode.currentPath = node.FullPath + @"\";
            // The centre total is taken from list[0], so the walk must have added at least one
            // node.
            rootTextBlock.Text = FENSAVEXHelper.GetSizeString(this.list[0].Size);
        }

        /// <summary>
        /// Call back function
        /// </summary>
        /// <param name="node"></param>
        private void OnAccessNode(FENSAVEXNode node)
        {
            // A node flagged as root updates rootLevel before its own colour is chosen; GetColor
            // measures ring depth from this value.
            if (node.IsRoot)
                this.rootLevel = node.Level;
            GetColor(node);
            // Radius unit and centre come from the control's current size; for example, a control
            // 700 px high gives a radius of 50. This is why a resize rebuilds the chart.
            radius = (float)(this.ActualHeight / 14.0);
            centerPoint = new Point(this.ActualWidth / 2.0, this.ActualHeight / 2.0);
            node.Init(radius, centerPoint, rootLevel);
            node.NodePath.Data = node.GetPath();
            // Tag links the shape back to its node, which the mouse handlers read from the sender.
            node.NodePath.Tag = node;
            // A GUID in N format can begin with a digit, which a WPF Name may not, hence the
            // underscore prefix.
            node.NodePath.Name = "_" + Guid.NewGuid().ToString("N");
            node.NodePath.MouseEnter += NodePath_MouseEnter;
            node.NodePath.MouseLeftButtonDown += NodePath_MouseLeftButtonDown;
            node.NodePath.MouseRightButtonDown += new MouseButtonEventHandler(NodePath_MouseRightButtonDown);
            node.NodePath.Stroke = new SolidColorBrush(node.BorderColor);
            node.NodePath.StrokeThickness = 1;
            node.NodePath.SnapsToDevicePixels = true;
            node.NodePath.Fill = node.Color2;

            node.NodePath.ToolTip = BuildNodeTooltip(node);
            this.chartGrid.Children.Add(node.NodePath);
            this.list.Add(node);
        }

        public FENSAVEXNode SelectedNode
        {
            get { return selectedNode; }
            set { selectedNode = value; }
        }

        /// <summary>
        /// Marks a wedge as selected without navigating. The previous selection gets its plain
        /// Color fill back and loses its shadow. Unless the clicked wedge is the level 0 centre,
        /// the clicked wedge is then filled light blue with a white glow and the event is raised.
        /// SelectedNode must already be set.
        /// </summary>
        private void NodePath_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            FENSAVEXNode node = (FENSAVEXNode)((Path)sender).Tag;

            this.SelectedNode.NodePath.Fill = new SolidColorBrush(this.SelectedNode.Color);
            this.SelectedNode.NodePath.Effect = null;

            // A click on the level 0 centre clears the old highlight but leaves SelectedNode
            // unchanged and raises nothing.
            if (node.Level == 0)
                return;

            this.SelectedNode = node;
            this.selectedPath = new Path();
            node.NodePath.Fill = new SolidColorBrush(Color.FromArgb(0xff, 0x4d, 0xc4, 0xff));
            DropShadowEffect effect = new DropShadowEffect();
            effect.Color = Color.FromRgb(0xff, 0xff, 0xff);
            effect.BlurRadius = 20;
            node.NodePath.Effect = effect;
            this.selectedPath.Fill = new SolidColorBrush(Color.FromArgb(0xff, 0x4d, 0xc4, 0xff));

            this.RaiseEvent(new RoutedEventArgs(SelectedNodeChangedEvent, this));
        }

        /// <summary>
        /// For each node in a duplicate group whose IsDuplicateChange reports a change, drops it
        /// from the group and recomputes its colour, so GetColor no longer picks the duplicate
        /// colour for it.
        /// </summary>
        public void HandleDuplicateChange()
        {
            foreach (FENSAVEXNode node in list)
                if (node.groupId != -1)
                {
                    if (node.IsDuplicateChange(node))
                    {
                        node.groupId = -1;
                        this.GetColor(node);
                    }
                }
        }

        /// <summary>
        /// Returns to the top-level path. It rebuilds the filter table when a filter other than the
        /// placeholder is selected, then reloads and redraws without the shape animation. It resets
        /// rootLevel, empties both history stacks, refreshes the main window buttons and raises
        /// OnGotoRoot. A null load leaves the chart and history as they were.
        /// </summary>
        public void GotoRoot()
        {
            if ( FENSAVEXNode.currentFilter.filterName != Localize.GetStr( "Filter_SelectFilter" ) )
            {
                // The duplicates filter builds with argument 1, and every other selected filter
                // with 0.
                if ( FENSAVEXNode.currentFilter.filterName != Localize.GetStr( "Filter_Duplicates" ) )
                    FENSAVEXNode.BuildTempTable( 0 );
                else
                    FENSAVEXNode.BuildTempTable( 1 );
            }
            
            FENSAVEXNode root = FENSAVEXNode.Load(rootPathStr, 0, maxLevel);
            if (root == null)
                return;
            this.BuildFENSAVEXNode(root, 0);
            this.RootFadeIn();
            this.rootLevel = 0;
            this.backStack.Clear();
            this.forwardStack.Clear();
            MainWindow mainWindow = (Application.Current.MainWindow as MainWindow);
            if (mainWindow != null)
                mainWindow.CheckBackForwardButtons();
            if (this.OnGotoRoot != null)
                this.OnGotoRoot(null, null);
        }

        /// <summary>
        /// Undoes one navigation step. When the centre is deeper than the saved root,
        /// BackCollapseChart animates outwards by the level difference; a centre at level 4 and a
        /// saved root at level 2 collapse two levels. Otherwise the saved root must be in the
        /// current chart and is expanded into. If its ID is no longer found, an error is shown and
        /// the chart returns to the top.
        /// </summary>
        public void BackStep()
        {
            if (backStack.Count > 0)
            {
                HistoryInfo historyItem = backStack.Pop();
                // The item moves to forwardStack before drawing, so ForwardStep can redo it.
                forwardStack.Push(historyItem);
                FENSAVEXNode historyRoot = historyItem.RootNode;
                float historyStart = historyItem.startAngel;
                if (list[0].Level > historyRoot.Level)
                {
                    this.BackCollapseChart(this.list[0], this.list[0].Level - historyRoot.Level, historyRoot, historyStart);
                    return;
                }
                // find history root in current chart
                FENSAVEXNode nodeInNow = this.list.Find(historyRoot.ID);
                if (nodeInNow != null)
                {
                    this.ExpandChart(nodeInNow);
                }
                else
                {
                    MessageBox.Show(Localize.GetStr("RingChart_NodeBeDeletedErr"),
                        Localize.GetStr("Err"), MessageBoxButton.OK, MessageBoxImage.Stop);
                    GotoRoot();
                }
            }
        }

        /// <summary>
        /// Redoes one step. The target is the saved root, except when the saved root sits at the
        /// centre's level; then the clicked node is used. After an undone expand, that is the
        /// deeper node to expand into; after an undone collapse, it is the centre itself, so the
        /// centre collapses again. A deleted target sends the chart back to the top.
        /// </summary>
        public void ForwardStep()
        {
            if (forwardStack.Count > 0)
            {
                HistoryInfo historyItem = forwardStack.Pop();
                FENSAVEXNode historyRoot = historyItem.RootNode;
                if (historyItem.RootNode.Level == list[0].Level)
                    historyRoot = historyItem.ClickNode;
                backStack.Push(historyItem);

                if (historyRoot.IsDeleted())
                {
                    FENSAVEXDrawing.ErrMsg(Localize.GetStr("RingChart_NodeBeDeletedErr"));
                    this.GotoRoot();
                    return;
                }
                if (list[0].Level < historyRoot.Level)
                {
                    this.ExpandChart(historyRoot);
                    return;
                }
                this.CollapseChart(list[0]);
            }
        }

        /// <summary>
        /// Get the tooltip of the path
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private ToolTip BuildNodeTooltip(FENSAVEXNode node)
        {
            // The tooltip shows the name in bold, the full path and the size string on a
            // semi-transparent black background (alpha 150).
            ToolTip tooltip = new ToolTip();
            tooltip.Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
            tooltip.Foreground = new SolidColorBrush(Color.FromRgb(0x37, 0x8e, 0xc0));
            StackPanel content = new StackPanel();
            tooltip.BorderBrush = new SolidColorBrush(Color.FromRgb(0x37, 0x8e, 0xc0));
            TextBlock line1 = new TextBlock();
            line1.FontWeight = System.Windows.FontWeights.Bold;
            line1.FontSize += 2;
            line1.Text = node.Name;
            TextBlock line2 = new TextBlock();
            line2.Text = node.FullPath;
            TextBlock line3 = new TextBlock();
            line3.Text = node.SizeStr;
            content.Children.Add(line1);
            content.Children.Add(line2);
            content.Children.Add(line3);
            tooltip.Content = content;
            return tooltip;
        }

        /// <summary>
        /// collapse chart when back
        /// </summary>
        /// <param name="node"></param>
        /// <param name="changeLevel"></param>
        /// <param name="parentNode"></param>
        /// <param name="childStartAngel"></param>
        public void BackCollapseChart(FENSAVEXNode node, int changeLevel, FENSAVEXNode parentNode, float childStartAngel)
        {
            // Animates the current centre shrinking back into its wedge of the saved root; nothing
            // happens when the centre is already at level 0.
            if (node.Level == 0)
                return;
            oldNode = node;
            this.rootLevel = parentNode.Level;
            // This local shadows the field of the same name; the field keeps its value here.
            float oldRootStartAngle = childStartAngel;
            // Wedge the old centre will occupy in the saved root; a size of 250 in a root of 1000
            // gives 90 degrees.
            float oldRootSweepAngle = node.Size * 360.0f / parentNode.Size;
            // The saved root is reloaded from its path, so SelectedNode and the later rebuild use
            // a freshly loaded tree rather than the saved object.
            parentNode = FENSAVEXNode.Load(parentNode.FullPath, parentNode.Level, this.maxLevel);

            Storyboard backboard = new Storyboard();

            this.SelectedNode = parentNode;
            backboard.Completed += new EventHandler(Collapseboard_Completed);

            // With a saved start of 30 and a sweep of 90, the centre's start becomes (30 + 45 +
            // 180) % 360 = 255.
            list[0].StartAngle = (oldRootStartAngle + oldRootSweepAngle / 2.0f + 180) % 360;
            // The 360 − sweep degrees to close are split into ten steps; with a 90 degree sweep,
            // each step is 27 degrees.
            float changeAngle = (360.0f - oldRootSweepAngle) / 10.0f;
            float theChangeAngle = 360.0f;


            for (int i = 0; i < 10; i++)
            {
                // Each step's share of the angle still open, truncated to an integer: 27 of 360
                // gives 7, then 27 of 333 gives 8, and so on.
                int percent = (int)(changeAngle * 100 / theChangeAngle);
                list.Collapse(changeLevel, percent, 10.0f);

                theChangeAngle -= changeAngle; // recaculate first node open angle

                foreach (FENSAVEXNode item in list)
                {
                    // Every node gets one keyframe animation per step, holding its shape after
                    // this step's Collapse.
                    ObjectAnimationUsingKeyFrames keyframe = BuildAnimation(item, i);
                    backboard.Children.Add(keyframe);
                }
            }

            // Read by Collapseboard_Completed to turn the rebuilt chart to where the animation
            // ended.
            this.endAngle = list[0].StartAngle;
            this.BeginStoryboard(backboard);
        }

        /// <summary>
        /// Takes a node out of the chart. It hides the wedge, detaches the node from its parent,
        /// subtracts its size from every ancestor, and hides and detaches descendants found in
        /// list. All of them are then dropped from list. node.Parent must not be null.
        /// </summary>
        public void RemoveNode(FENSAVEXNode node)
        {
            FENSAVEXNode parent = node.Parent;
            node.NodePath.Visibility = Visibility.Collapsed;
            parent.Children.Remove(node);

            // Ancestor totals shrink by the node size; removing 100 from a parent of 500 and a
            // grandparent of 1000 leaves 400 and 900.
            for (; parent != null; parent = parent.Parent) // remove upper levels, too
                parent.Size -= node.Size;
            // Descendants are recognised by a deeper level and a path containing this node's path
            // plus a separator.
            foreach (FENSAVEXNode remainItem in list)
                if (remainItem.Level > node.Level && remainItem.FullPath.Contains(node.FullPath + @"\")) // remove other sub nodes, too
                {
                    remainItem.ID = -1; // mark the attr, so that the node will be deleted below
                    if (remainItem.Parent != null)
                    {
                        remainItem.NodePath.Visibility = Visibility.Collapsed;
                        remainItem.Parent.Children.Remove(remainItem);
                    }
                }
            node.ID = -1; // mark the attr, so that the node will be deleted below
            // IDs of -1 mark everything removed, so one RemoveAll pass clears them without
            // changing list while it is being enumerated.
            list.RemoveAll(ShouldRemoveIt);

            // The centre label is refreshed from the reduced size of list[0].
            rootTextBlock.Text = FENSAVEXHelper.GetSizeString(this.list[0].Size);
        }

        private bool ShouldRemoveIt(FENSAVEXNode node)
        {
            return node.ID == -1;
        }

        /// <summary>
        /// Sets node.Color, node.BKColor and, on deeper rings, node.BorderColor. The centre and
        /// first ring take palette colours with alpha 200, each non-root directory advancing the
        /// palette so siblings differ. Files use fixed file-type colours, and the root uses its own
        /// colour. Deeper nodes start from their parent's colour and are lightened, with a darker
        /// border derived from the lightened colour.
        /// </summary>
        private void GetColor(FENSAVEXNode node)
        {
            if (node.Level - rootLevel <= 1)
            {
                // An empty palette would make this modulo throw DivideByZeroException; with eight
                // colours, the ninth directory reuses the first.
                node.Color = colorList[colorIndex % colorList.Count];
                if (node.IsFile)
                {
                    node.Color = FENSAVEXDrawing.GetColor("ordinal");
                    if (node.IsImageFile())
                        node.Color = FENSAVEXDrawing.GetColor("image");
                    // The duplicate colour is only used when Integrate.IsPro is set and the node
                    // is still in a duplicate group.
                    if (Integrate.IsPro)
                        if (node.groupId != -1)
                            node.Color = FENSAVEXDrawing.GetColor("duplicate");
                }
                else
                {
                    // Files and the root do not advance the palette, so only directories move to a
                    // new colour.
                    if (!node.IsRoot)
                        colorIndex++;
                }
                byte alpha = 200;
                if (node.IsRoot)
                    node.Color = FENSAVEXDrawing.GetColor("root");
                node.Color = Color.FromArgb(alpha, node.Color.R, node.Color.G, node.Color.B);
            }
            else
            {
                // Reads the parent's colour, so the parent must be coloured before its children.
                node.Color = node.Parent.Color;
                if (node.IsFile)
                {
                    node.Color = FENSAVEXDrawing.GetColor("ordinal");
                    if (node.IsImageFile())
                        node.Color = FENSAVEXDrawing.GetColor("image");
                    if (Integrate.IsPro)
                        if (node.groupId != -1)
                            node.Color = FENSAVEXDrawing.GetColor("duplicate");
                }

                // Converted to System.Drawing colours because ControlPaint works on those; alpha
                // is dropped here and set to 0xff below.
                System.Drawing.Color parentColor = System.Drawing.Color.FromArgb(node.Color.R, node.Color.G, node.Color.B);
                System.Drawing.Color lightColor = System.Windows.Forms.ControlPaint.Light(parentColor);
                System.Drawing.Color borderColor = System.Windows.Forms.ControlPaint.Dark(lightColor);
                node.Color = Color.FromArgb(0xff, lightColor.R, lightColor.G, lightColor.B);
                node.BorderColor = Color.FromArgb(0xff, borderColor.R, borderColor.G, borderColor.B);
            }
            node.BKColor = node.Color;
        }

        private void NodePath_MouseEnter(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starts navigation. A click on the level 0 centre is ignored; otherwise the fade-out
        /// begins, and its completion performs the expand or collapse.
        /// </summary>
        private void NodePath_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            FENSAVEXNode node = (FENSAVEXNode)((Path)sender).Tag;
            if (node.Level == 0)
                return;
            this.SelectedNode = node;
            this.RingChartFadeOut();
            this.RaiseEvent(new RoutedEventArgs(SelectedNodeChangedEvent, this));
        }

        /// <summary>
        /// Fades every wedge except the selected node and those under its path to transparent over
        /// one second, and the centre label over 0.1 s; storyboard_Completed then navigates.
        /// SelectedNode must be set.
        /// </summary>
        public void RingChartFadeOut()
        {

            Storyboard storyboard = new Storyboard();
            foreach (FENSAVEXNode item in list)
            {
                if (item != this.SelectedNode && !item.FullPath.Contains(SelectedNode.FullPath + @"\"))
                {
                    DoubleAnimation animation = new DoubleAnimation();
                    animation.Duration = new Duration(TimeSpan.Parse("0:0:1"));
                    animation.From = 1;
                    animation.To = 0;
                    Storyboard.SetTarget(animation, item.NodePath);
                    Storyboard.SetTargetProperty(animation, new PropertyPath(Path.OpacityProperty));
                    storyboard.Children.Add(animation);
                }
            }

            DoubleAnimation rootAnimation = new DoubleAnimation();
            rootAnimation.Duration = new Duration(TimeSpan.Parse("0:0:0.1"));
            rootAnimation.From = 1;
            rootAnimation.To = 0;
            Storyboard.SetTarget(rootAnimation, this.rootTextBlock);
            Storyboard.SetTargetProperty(rootAnimation, new PropertyPath(TextBlock.OpacityProperty));
            storyboard.Children.Add(rootAnimation);

            storyboard.Completed += new EventHandler(storyboard_Completed);
            storyboard.Begin();
        }

        /// <summary>
        /// A new step clears forwardStack and records the current centre list[0] with the selected
        /// node. It then collapses to the parent if the selection is the centre (IsRoot), or
        /// expands into it otherwise.
        /// </summary>
        private void storyboard_Completed(object sender, EventArgs e)
        {
            this.forwardStack.Clear();
            HistoryInfo currentItem = new HistoryInfo(this.list[0], this.SelectedNode);
            this.backStack.Push(currentItem);
            if (this.SelectedNode.IsRoot)
                this.CollapseChart(this.SelectedNode);
            else
                this.ExpandChart(this.SelectedNode);
        }

        /// <summary>
        /// Animates the centre shrinking into its wedge of the parent. It loads the parent one
        /// level up and finds the centre among its children by path; if missing, it redraws the
        /// parent directly. Otherwise ten Collapse steps close the 360 − sweep gap, the last also
        /// turning the chart through RotateChart, and Collapseboard_Completed rebuilds around the
        /// parent.
        /// </summary>
        private void CollapseChart(FENSAVEXNode node)
        {
            oldNode = node;
            // The top level has no parent to collapse into.
            if (node.Level == 0)
                return;
            int changeLevels = 1;
            oldRootStartAngle = node.StartAngle;
            FENSAVEXNode parent = FENSAVEXNode.Load(FENSAVEXNode.GetParentPath(node.FullPath), node.Level - 1, this.maxLevel);
            parent.SweepAngle = 360;
            this.rootLevel = parent.Level;
            node = parent.Children.Find(node.FullPath);
            if (node == null)
            {
                BuildFENSAVEXNode(parent, this.rootLevel);
                return;
            }
            float nodeSweepAngle = 0;
            // A parent of size 0 leaves the sweep at 0, so the full 360 degrees close over the ten
            // steps.
            if (parent.Size != 0)
                nodeSweepAngle = node.Size * 360.0F / parent.Size;
            float theChangeAngle = (360.0f - nodeSweepAngle) / 10.0f;
            float currChangeAngle = 360.0f;
            list[0].StartAngle = oldRootStartAngle;
            Storyboard storyboard = new Storyboard();
            for (int i = 0; i < 10; i++)
            {
                // Unlike BackCollapseChart, this share stays a float. With a 120 degree sweep the
                // steps are 24 degrees, giving 24 of 360 = 6.67 percent, then 24 of 336 = 7.14.
                float percent = theChangeAngle * 100 / currChangeAngle;
                list.Collapse(changeLevels, percent, 10);
                currChangeAngle -= theChangeAngle;

                // Rotation is applied before the last keyframes are taken, so only the final frame
                // shows the turn.
                if (i == 9)
                    RotateChart(parent, node);

                foreach (FENSAVEXNode item in list)
                {
                    //change path shape
                    ObjectAnimationUsingKeyFrames keyframe = BuildAnimation(item, i);
                    storyboard.Children.Add(keyframe);
                }
            }
            this.SelectedNode = parent;
            storyboard.Completed += new EventHandler(Collapseboard_Completed);
            oldRootStartAngle = oldRootStartAngle % 360;
            this.parentStartAngel = list[0].StartAngle - oldRootStartAngle;
            this.endAngle = list[0].StartAngle;
            this.BeginStoryboard(storyboard);
            node = list.Find(node.ID);
        }

        /// <summary>
        /// expand chart when click
        /// </summary>
        /// <param name="node"></param>
        private void ExpandChart(FENSAVEXNode node)
        {
            // The node becomes the new centre. The old wedge is remembered, the tree is reloaded
            // and rebuilt around the node, then first collapsed down and opened over ten Expand
            // steps. With rootLevel 1 and a node at level 3, two levels change.
            int changeLevels = node.Level - rootLevel;
            var theChangeAngle = (360.0f - node.SweepAngle) / 10.0f;
            float parentSweepAngle = node.SweepAngle;
            float parentStartAngle = node.StartAngle;
            // Sweep and start were read beforehand because node is replaced here by the reloaded
            // object.
            node = FENSAVEXNode.Load(node.FullPath, node.Level, this.maxLevel);
            this.BuildFENSAVEXNode(node, node.Level);
            // The new centre faces away from the old wedge's middle: a start of 30 and a sweep of
            // 60 give (30 + 30 + 180) % 360 = 240.
            node.StartAngle = (parentStartAngle + parentSweepAngle / 2.0f + 180) % 360;
            // Shrinks by (360 − sweep) as a percent of 360, which is 83.3 for a 60 degree wedge,
            // so the first frame starts near the old wedge size.
            list.Collapse(changeLevels, ((360.0f - parentSweepAngle)) * 100 / 360, 100);
            this.rootLevel = node.Level;
            Storyboard storyboard = new Storyboard();
            for (int i = 0; i < 10; i++)
            {
                // node.SweepAngle is read each pass, after the previous Expand call, so each share
                // is taken against the angle at that point.
                float percent = theChangeAngle * 100 / node.SweepAngle;
                list.Expand(changeLevels, percent, -10);
                foreach (FENSAVEXNode item in list)
                {
                    //change path shape
                    ObjectAnimationUsingKeyFrames keyframe = BuildAnimation(item, i);
                    storyboard.Children.Add(keyframe);
                }
            }

            // The centre label fades in from 0.5 s, once the 0.5 s shape keyframes are done.
            storyboard.Children.Add(RootFadeIn());
            this.BeginStoryboard(storyboard);
            node.IsRoot = true;
            this.SelectedNode = node;
            SaveStartAngel();
        }

        private void SaveStartAngel()
        {
            angelTable.Clear();
            // Hashtable.Add throws ArgumentException if two nodes in list share an ID.
            foreach (FENSAVEXNode item in list)
                angelTable.Add(item.ID, (item.StartAngle + item.SweepAngle / 2.0f + 180) % 360);

        }

        /// <summary>
        /// Only when the parent's ParentID is 0, rotates list by the difference between
        /// currentNode's GetStartAngle and the centre's start angle.
        /// </summary>
        private void RotateChart(FENSAVEXNode parentNode, FENSAVEXNode currentNode)
        {
            if (parentNode.ParentID == 0)
            {
                float deltaAngle = currentNode.GetStartAngle() - list[0].StartAngle;
                // Wraps the difference into −180..180 so the shorter way round is taken: 350
                // becomes −10, and −200 becomes 160.
                if (Math.Abs(deltaAngle) > 180)
                    if (deltaAngle > 0) deltaAngle -= 360;
                    else deltaAngle += 360;
                // Differences of 5 degrees or less are not applied; larger ones are applied as ten
                // equal Rotate calls adding up to the full difference.
                if (Math.Abs(deltaAngle) > 5)
                {
                    deltaAngle /= 10;
                    for (int i = 0; i < 10; i++)
                    {
                        //rotate chart
                        list.Rotate(deltaAngle);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one step of a shape animation: a 0.5 s animation that sets the node's Path.Data
        /// to the geometry GetPath returns now, at step × 10 percent. Step 0 lands at 0 s and step
        /// 9 at 0.45 s, so the ten per node play in order within one storyboard.
        /// </summary>
        private ObjectAnimationUsingKeyFrames BuildAnimation(FENSAVEXNode item, int step)
        {
            ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
            animation.Duration = new Duration(TimeSpan.Parse("0:0:0.5"));
            Storyboard.SetTarget(animation, item.NodePath);
            Storyboard.SetTargetProperty(animation, new PropertyPath(Path.DataProperty));
            DiscreteObjectKeyFrame keyframe = new DiscreteObjectKeyFrame(item.GetPath(), KeyTime.FromPercent(0.1 * step));
            animation.KeyFrames.Add(keyframe);
            return animation;
        }

        // the method called when collapseboard completed
        private void Collapseboard_Completed(object sender, EventArgs e)
        {
            // Rebuilds around the new centre once the shape animation ends; rootLevel was already
            // set by the caller.
            BuildFENSAVEXNode(this.SelectedNode, rootLevel);
            if (this.oldNode == null)
                return;
            this.oldNode = this.list.Find(this.oldNode.ID);
            if (this.oldNode == null)
                return;
            // Every wedge except the old centre and those under its path is made transparent,
            // ready for RingChartFadeIn to animate it back.
            foreach (FENSAVEXNode item in this.list)
                if (item != oldNode)
                    if (oldNode != null)
                        if (!item.FullPath.Contains(oldNode.FullPath + @"\"))
                            item.NodePath.Opacity = 0;

            this.RingChartFadeIn();
            this.rootTextBlock.Opacity = 1;
            // Turns the rebuilt chart by the gap between where the animation ended and where the
            // old centre now starts; 200 − 150 gives 50 degrees. This is skipped when the old
            // centre's ParentID is 0.
            this.parentStartAngel = this.endAngle - this.oldNode.StartAngle;
            if (this.oldNode.ParentID != 0)
                list.Rotate(this.parentStartAngel % 360);
            // The new centre is flagged as root, so a later click on it collapses rather than
            // expands.
            selectedNode.IsRoot = true;
            this.currentPath = selectedNode.FullPath;
        }

        /// <summary>
        /// Returns, without starting it, a 0.1 s fade-in of the centre label that begins 0.5 s
        /// after its storyboard starts; callers add it to a storyboard.
        /// </summary>
        private DoubleAnimation RootFadeIn()
        {
            DoubleAnimation rootAnimation = new DoubleAnimation();
            rootAnimation.BeginTime = TimeSpan.Parse("0:0:0.5");
            rootAnimation.Duration = new Duration(TimeSpan.Parse("0:0:0.1"));
            rootAnimation.From = 0;
            rootAnimation.To = 1;
            Storyboard.SetTarget(rootAnimation, this.rootTextBlock);
            Storyboard.SetTargetProperty(rootAnimation, new PropertyPath(TextBlock.OpacityProperty));
            return rootAnimation;
        }

        private void RingChartFadeIn()
        {
            Storyboard storyboard = new Storyboard();
            // Nothing fades in when there is no old centre or it is absent from the rebuilt list.
            if (this.oldNode == null)
                return;
            this.oldNode = this.list.Find(this.oldNode.ID);
            if (this.oldNode == null)
                return;
            foreach (FENSAVEXNode item in this.list)
            {
                if (item != oldNode)
                {
                    // Items under the old centre's path are not faded in; they keep their
                    // opacity. The trailing backslash keeps a sibling "ab" from matching "a".
                    if (!item.FullPath.Contains(this.oldNode.FullPath + @"\"))
                    {
                        DoubleAnimation animation = new DoubleAnimation();
                        animation.Duration = new Duration(TimeSpan.Parse("0:0:1"));
                        animation.From = 0;
                        animation.To = 1;
                        Storyboard.SetTarget(animation, item.NodePath);
                        Storyboard.SetTargetProperty(animation, new PropertyPath(Path.OpacityProperty));
                        storyboard.Children.Add(animation);
                    }
                }
            }

            storyboard.Children.Add(this.RootFadeIn());
            this.BeginStoryboard(storyboard);
            // Opacity is also set directly; while the storyboard runs, the animated value takes
            // precedence over this local value.
            this.rootTextBlock.Opacity = 1;
        }

        /// <summary>
        /// Geometry depends on ActualWidth and ActualHeight, so each size change redraws the
        /// current selection at currentLevel.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.SelectedNode != null)
                BuildFENSAVEXNode(this.SelectedNode, this.currentLevel);
        }
    }
}
