/*
 * Builds the sunburst-style disk usage chart from scan results kept in a SQLite "folder" table,
 * and edits those rows when items are deleted. Load reads one subtree (a level window above a size
 * floor, optionally narrowed by the static currentFilter through the tempFolder table) into linked
 * FENSAVEXNode objects and keeps the root in saveRoot. Init, Expand, Collapse and OffSet turn each
 * node's size share into a ring sector, and GetPath turns that sector into WPF geometry. All nodes
 * share the static DBAccess connection and filter state, so BuildTempTable must be rerun whenever
 * the filter or the table changes before Load or the counters read tempFolder.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;

namespace FENSAVEX.Core
{

	public class FENSAVEXNode
	{
		public int ID;
		public Color Color;
		public int ParentID;
        /// <summary>
        /// Filter shared by every static query here; when it is null or IsEmpty, sizes come
        /// straight from the folder table and tempFolder is ignored.
        /// </summary>
        public static FileFilter currentFilter;
        public static FileFilter lastFilter;
        public static ScanHistoryManager HistoryManager;
        /// <summary>
        /// 区分 类别更改 文件树是否需要刷新
        /// </summary>
        public static FENSAVEXNode oldRoot;

        /// <summary>
        /// Root returned by the last Load, including the placeholder from GetEmptyNode; GetFileFlag
        /// reads its FullPath.
        /// </summary>
        public static FENSAVEXNode saveRoot;

        /// <summary>
        /// 扫描对象根目录
        /// </summary>
        public static string RootPath;

		string fullPath;
        /// <summary>
        /// 文件名
        /// </summary>
		public string Name;
        /// <summary>
        /// 文件夹大小
        /// </summary>
		public long Size;
        /// <summary>
        /// 文件类型
        /// </summary>
        public bool IsFile;
		/// <summary>
		/// Set on the first child of every node that AccessNode visits.
		/// </summary>
		public bool IsMax;
		public bool IsRoot;
		public System.Windows.Shapes.Path NodePath;
		public FENSAVEXNode Parent;
		public int Level;
		public bool HasChildren;

		public float StartAngle;
		public float SweepAngle;
		public float InRadius;
		/// <summary>
		/// Holds 24 only until Init recomputes it from the level and ring thickness.
		/// </summary>
		public float OutRadius = 24f;
		public Point CenterPoint;
		public Color BorderColor;
		public Color BKColor;

		public bool Selected;
		/// <summary>
		/// Ring thickness in pixels, set by Init; GetStep scales it and OffSet uses it as the
		/// lowest outer radius.
		/// </summary>
		float radius;
		public static string currentPath;

		public string FullPath {
			get {
				return fullPath;
			}
			set {
				fullPath = value;
			}
		}

		/// <summary>
		/// One connection shared by all nodes; BuildTempTable and GetSearchResult create it if it
		/// is still null.
		/// </summary>
		static DatabaseAccess dbAccess;

        //判断节点是否处在 蜂巢的最外层
        public bool IsOutside = false;

        public float Radius {
			get {
				return radius;
			}
			set {
				radius = value;
			}
		}

        /// <summary>
        /// -1 for an item outside any duplicate group; the duplicates filter selects rows whose
        /// groupId is not -1.
        /// </summary>
        public int groupId = -1;

        public delegate void AccessNodeDelegate(FENSAVEXNode node);

		/// <summary>
		/// Raised by AccessNode for each node within its level window.
		/// </summary>
		public event AccessNodeDelegate AccessNodeEvent;
        /// <summary>
        /// 由redraw直接调用
        /// </summary>
        public FENSAVEXNodeList Children = new FENSAVEXNodeList();

		public static DatabaseAccess DBAccess {
			get {
				return dbAccess;
			}
			set {
				dbAccess = value;
			}
		}

		/// <summary>
		/// Radial shift for an animation step, e.g. changeLevel 2, radius 24, percent 50 gives
		/// 2*24*50/100 = 24.
		/// </summary>
		public float GetStep(
			int changeLevel,
			float percent)
		{
			return (float)changeLevel * radius * percent / 100.00f;
		}

		/// <summary>
		/// Moves both ring edges outward (or inward for a negative step) but never lets InRadius
		/// fall below 0 or OutRadius below one ring thickness.
		/// </summary>
		public void OffSet(float step)
		{
			InRadius += step;
			if (InRadius < 0.0f) {
				InRadius = 0.0f;
			}
			OutRadius += step;
			if (OutRadius < radius) {
				OutRadius = radius;
			}
		}

		/// <summary>
		/// The node's share of its parent's arc, in proportion to size: with parent sweep 360 and
		/// size 1000, a child of size 250 gets 90 degrees. The root gets the full circle, and a
		/// parent of size 0 gives 0 to avoid dividing by zero.
		/// </summary>
		public float GetSweepAngle()
		{
			float sweepAngle;
			if (Parent == null) {
				sweepAngle = 360.0f;
			} else if (Parent.Size == 0) {
				sweepAngle = 0.0f;
			} else {
				sweepAngle = (float)Size * Parent.SweepAngle
					/ (float)Parent.Size;
			}
			return sweepAngle;
		}

		/// <summary>
		/// Offsets from the parent's StartAngle by the space its earlier siblings take, so the
		/// parent's angles must be set before the child's.
		/// </summary>
		public float GetStartAngle()
		{
			float startAngle;
			if (Parent == null) {
				startAngle = 0.0f;
			} else {
				startAngle = Parent.Children.CaculateStartAngel(this)
					+ Parent.StartAngle;
			}
			return startAngle;
		}

		public string Name2 {
			get {
                return Name;
			}
		}

		public Brush Color2 {
			get {
				return new SolidColorBrush(Color);
			}
		}
        
		public string SizeStr {
			get {
				return FENSAVEXHelper.GetSizeString(Size);
			}
		}

        //记录node显示的最大层数
        public int nodeMaxLevel = 5;

        /// <summary>
        /// Places the node on ring number Level - rootLevel: with Level 3, rootLevel 1 and r 24 the
        /// ring runs from 48 to 72. Parents must be initialised before children because the angles
        /// come from the parent. Nodes at depth nodeMaxLevel or deeper are flagged IsOutside and
        /// stop there.
        /// </summary>
        public void Init(
			float r,
			Point centerPoint,
			int rootLevel)
		{
			radius = r;
			InRadius = (float)(Level - rootLevel) * radius;
			OutRadius = (float)(Level - rootLevel + 1) * radius;

			CenterPoint = centerPoint;
			SweepAngle = GetSweepAngle();
			StartAngle = GetStartAngle();
			NodePath = new System.Windows.Shapes.Path();
			if (Level - rootLevel >= nodeMaxLevel) {//使得重绘比较快
				IsOutside = true;
				return;
			}
			IsOutside = false;
		}

		/// <summary>
		/// Returns the node's ring sector as geometry, plus a thin outer band for folders that have
		/// content at the outer edge of the chart.
		/// </summary>
		public Geometry GetPath()
		{
			System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
			GeometryGroup pathGeoGroup = new GeometryGroup();
			GeometryGroup geo;
			EllipseGeometry outEllipse, inEllipse;
			// A near-full sweep (359.5 degrees or more) or a ring starting at the centre is drawn
			// as two concentric circles. GeometryGroup fills by the even-odd rule, so this gives a
			// full ring or disc whatever SweepAngle holds.
			if (SweepAngle + 0.5f >= 360.0 || InRadius <= 0.01) {
				geo = new GeometryGroup();
				inEllipse = new EllipseGeometry(CenterPoint, InRadius, InRadius);
				outEllipse = new EllipseGeometry(CenterPoint, OutRadius, OutRadius);
				geo.Children.Add(inEllipse);
				geo.Children.Add(outEllipse);
				path.Data = geo;
				return geo;
			}

			// Node
			PathFigure pathFigure = new PathFigure();
			PathFigure filePathFig = new PathFigure();

            //InRadius 内圆 旋转半径 OutRadius 外圆 旋转半径
            //center点不变，在 InRadius 半径上作 icenter1, icenter2 点对应 StartAngle， StartAngle + SweepAngle
            //在 OutRadius 半径上作 ocenter1, ocenter2 点 对应角度 StartAngle， StartAngle + SweepAngle
            //以iCenter1 为起点，终点是 iCenter2 顺时针（逆时针）画弧线，边长为 InRadius 半径，角度为 SweepAngle 且 半径为 InRadiue
            //连接 iCenter2 和 oCenter2，形成第一条边
            //以 oCenter2 为起点，回到 oCenter1 逆时针（顺时针） 画弧线，角度与 icenter1--icenter2 形成的弧同特性，半径为OutRadius
            //连接 oCenter1 与 iCenter1 形成封闭第四条边
            //至此，形成一个圆环
            Point iCenter1 = GetArcStartPoint(InRadius, StartAngle);
            Point iCenter2 = GetArcStartPoint(InRadius, StartAngle + SweepAngle);
            Point oCenter1 = GetArcStartPoint(OutRadius, StartAngle);
            Point oCenter2 = GetArcStartPoint(OutRadius, StartAngle + SweepAngle);

            Size outArcSize = new Size(OutRadius, OutRadius);
            pathFigure.StartPoint = iCenter1;
            // Angles run from the +X axis, and WPF's Y axis points down, so increasing angles turn
            // clockwise on screen. The path goes clockwise along the inner arc, out along one
            // edge, counterclockwise back along the outer arc, then closes. isLargeArc is set from
            // 180 degrees so that wide sectors take the long way round.
            ArcSegment innerArc = new ArcSegment(
                iCenter2, new Size(InRadius, InRadius),
                0, SweepAngle >= 180, SweepDirection.Clockwise, true);
            LineSegment line1 = new LineSegment(oCenter2, true);
            ArcSegment outterArc = new ArcSegment(
                oCenter1, outArcSize, 0, SweepAngle >= 180, SweepDirection.Counterclockwise, true);
            LineSegment line2 = new LineSegment(iCenter1, true);
			pathFigure.Segments.Add(innerArc);
			pathFigure.Segments.Add(line1);
			pathFigure.Segments.Add(outterArc);
			pathFigure.Segments.Add(line2);

			// File Node
            //以 OutRadius + 5 为半径形成弧线， 两个点为 fCenter1, fCenter2, 两点对应的角度是 StartAngle ， StartAngle + SweepAngle
            //同时 以 OutRadius + 10 为半径形成 弧线， 两个点为 fCenter3, fCenter4, 两点对应的角度是 StartAngle， StartAngle + SweepAngle
            //形成最外圈的 封闭形状
			if (!IsFile && Size > 0 && IsOutside) {

				// The band lies 5 to 10 pixels beyond OutRadius over the same angles, and is built
				// only for non-empty folders flagged IsOutside.
				Point fCenter1 = GetArcStartPoint(OutRadius + 5, StartAngle);
				Point fCenter2 = GetArcStartPoint(
					OutRadius + 5, StartAngle + SweepAngle);

				Point fCenter3 = GetArcStartPoint(OutRadius + 10, StartAngle);
				Point fCenter4 = GetArcStartPoint(
					OutRadius + 10, StartAngle + SweepAngle);

				Size fileSize1 = new Size(OutRadius + 5, OutRadius + 5);
				Size fileSize2 = new Size(OutRadius + 10, OutRadius + 10);

				filePathFig.StartPoint = fCenter1;
				ArcSegment fileInner = new ArcSegment(
                    fCenter2, fileSize1, 0, SweepAngle >= 180, SweepDirection.Clockwise, true);
				LineSegment fileLine1 = new LineSegment(fCenter4, true);
				ArcSegment fileOutter = new ArcSegment(
                    fCenter3, fileSize2, 0, SweepAngle >= 180, SweepDirection.Counterclockwise, true);
				LineSegment fileLine2 = new LineSegment(fCenter1, true);

				filePathFig.Segments.Add(fileInner);
				filePathFig.Segments.Add(fileLine1);
				filePathFig.Segments.Add(fileOutter);
				filePathFig.Segments.Add(fileLine2);
			}

            //向 pathgeogname PathGeometry 图形 添加pathfigure
			PathGeometry pathGeoname = new PathGeometry();
			pathGeoname.Figures.Add(pathFigure);
			pathGeoGroup.Children.Add(pathGeoname);

            //向 filegeoname pathGeometry 添加 filepathfigure
			PathGeometry fileGeoname = new PathGeometry();
			// When no band was built, filePathFig has no segments, so this geometry adds nothing
			// visible.
			fileGeoname.Figures.Add(filePathFig);
			pathGeoGroup.Children.Add(fileGeoname);

			return pathGeoGroup;
		}

        /// <summary>
        /// 根据一个角度计算圆的坐标
        /// </summary>
        /// <param name="radius"></param>
        /// <param name="angel"></param>
        /// <returns></returns>
		private Point GetArcStartPoint(double radius, double angel)
		{
			Point point = new Point();
			// Converts degrees to radians. With centre (0,0), radius 10 and angle 90, the point is
			// (0,10), which is below the centre on screen.
			double x = angel * Math.PI / 180;
			point.X = CenterPoint.X + radius * Math.Cos(x);
			point.Y = CenterPoint.Y + radius * Math.Sin(x);
			return point;
		}

		/// <summary>
		/// 功能，由于path会以/结束，所以需要把\去掉
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string getPath(string path)
		{
			// Strips a single trailing backslash, so "C:\" becomes "C:"; other strings come back
			// unchanged.
			string fullPath = path;
			if (fullPath.EndsWith("\\")) {
				fullPath = fullPath.Remove(fullPath.Length - 1);
			}
			return fullPath;
		}

		/// <summary>
		/// Widens the node by percent of its current sweep. A non-root node takes both its angles
		/// from its parent's child list instead. The root grows about its middle: with sweep 100
		/// and percent 10 it gains 10 degrees and its start moves back 5. The result is capped at
		/// 360.
		/// </summary>
		public void Expand(float percent)
		{
			float endAngle = SweepAngle * percent / 100.00f;
			if (!IsRoot) {
				StartAngle = Parent.Children.CaculateStartAngel(this)
					+ Parent.StartAngle;
				SweepAngle = Parent.Children.CaculateSweepAngel(this);
			} else {
				StartAngle -= endAngle / 2.0f;
				SweepAngle += endAngle;
			}
			if (SweepAngle > 360) {
				SweepAngle = 360.0f;
			}
		}

		/// <summary>
		/// The reverse of Expand. The sweep always shrinks by percent of itself, a non-root start
		/// is recomputed from the parent's list, and the root's start moves forward by half the
		/// loss so it shrinks about its middle. The sweep stops at 0.
		/// </summary>
		public void Collapse(float percent)
		{
			float endAngle = SweepAngle * percent / 100.0f;
			if (!IsRoot) {
				StartAngle = Parent.Children.CaculateStartAngel(this)
					+ Parent.StartAngle;
			} else {
				StartAngle += endAngle / 2.0f;
			}
			SweepAngle -= endAngle;
			if (SweepAngle < 0) {
				SweepAngle = 0.0f;
			}
		}

		/// <summary>
        /// 两个fullpath字符串 处理，拿到 父节点
        /// </summary>
        /// <returns></returns>
		public string GetParentPath()
		{
			// Drops the last backslash-separated segment and any empty segments, so "C:\a\b" gives
			// "C:\a" and "C:\" gives "C:". A leading "\\" on a network path is lost here; the
			// static overload keeps it.
			string[] parentstr = FullPath.Split('\\');
			string pp = "";
			for (int i = 0; i < parentstr.Length - 1; i++) {
				if (parentstr[i] != "") {//防止出现\\的问题
					pp += parentstr[i];
                    pp += "\\";
				}
			}
			if (pp.EndsWith("\\"))
            {
                pp = pp.Remove(pp.Length - 1);
            }
            
			return pp;
		}

		/// <summary>
		/// Same as the instance version, but puts back a leading "\\": "\\srv\share\f" splits into
		/// "", "", "srv", "share" and "f", which rejoins to "srv\share" and becomes "\\srv\share".
		/// </summary>
		public static string GetParentPath(string fullPath)
		{
			string[] parentstr = fullPath.Split('\\');
			string pp = "";
			for (int i = 0; i < parentstr.Length - 1; i++) {
                if (parentstr[i] != "") {//防止出现\\的问题
					pp += parentstr[i];
                    pp += "\\";
				}
			}
			if (pp.EndsWith("\\")) {
				pp = pp.Remove(pp.Length - 1);
            }

            if (fullPath.StartsWith("\\\\"))
            {
                pp = "\\\\" + pp;
            }

			return pp;
		}

		/// <summary>
		/// Walks the whole subtree depth first. The event fires only for nodes whose Level is at
		/// most currentLevel + maxLevel, but the walk still goes down into deeper children.
		/// </summary>
		public void AccessNode(
			FENSAVEXNode node,
			int currentLevel,
			int maxLevel)
		{
			long preMax = 0;
			if (AccessNodeEvent != null) {
				if (node.Level <= currentLevel + maxLevel) {
					AccessNodeEvent(node);
				}
			}
			for (int i = 0; i < node.Children.Count; i++) {
				//便于最先挪动时候的问题，下一次正真计算的时候由于前一个需要移动，所以在radius
				//为最大，但是在redraw的时候会被清空
				node.Children[0].IsMax = true;
				preMax = preMax < node.Children[i].Size ? node.Children[i].Size : preMax;
				AccessNode(node.Children[i], currentLevel, maxLevel);
			}
		}

        /// <summary>
        /// 判断当前文件是否为图片类型的文件
        /// </summary>
        /// <returns></returns>
		public bool IsImageFile()
		{
            //取出当前文件/文件夹 的扩展名
			string subffix = System.IO.Path.GetExtension(Name);
            // Compares in lower case, so ".JPG" matches; a name with no extension yields "" and
            // returns false.
            subffix = subffix.ToLower();
			if (subffix == ".bmp" ||
				subffix == ".jpg" ||
				subffix == ".gif" ||
				subffix == ".png" ||
				subffix == ".jpeg") {
				return true;
			}
			return false;
		}

		/// <summary>
		/// fullPath arrives already quoted for SQL. Without a filter, the result is the stored
		/// folderSize. With a filter, -1 means the path is neither a file nor a folder in
		/// tempFolder. A folder's size is then the sum of its tempFolder rows, since BuildTempTable
		/// can store several rows per folder. The returned value is the size divided by 180 with
		/// integer division, e.g. 18000 gives 100, and Load uses it as the size floor.
		/// </summary>
		private static long GetRootSize(DatabaseAccess db, string fullPath)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder("");

            if (currentFilter == null)
            {
                sb.Append("select folderSize from folder where path = ");
                sb.AppendFormat(" '{0}'", fullPath);
            }
            else if (currentFilter.IsEmpty())
			{
				sb.Append("select folderSize from folder where path = ");
				sb.AppendFormat(" '{0}'", fullPath);
			}
			else
			{
				// Only checks that such a row exists; the reader is disposed on both paths before
				// going on.
				SQLiteDataReader reader_test =
					DBAccess.GetData("select folderId from folder where path = '" + fullPath + "'and (folderId in (select folderId from tempFolder) or isFile=1)");
				if (reader_test.HasRows)
				{
					reader_test.Dispose();
				}
				else
				{
					reader_test.Dispose();
					return -1;
				}
				long isFile = 0;
				try
				{
					isFile = (long)DBAccess.GetScalar("select isFile from folder where path = '" + fullPath + "'");
                    //如果是文件夹
                    if (isFile == 0)
					{
						// A folder's filtered size is summed over all its tempFolder rows.
						sb.Append("select sum(a.folderSize) from tempFolder a,folder b where a.folderId=b.folderId and b.path = '" + fullPath + "'");
					}
                    //如果是文件，直接求取结果
					else
					{
						sb.Append("select folderSize from folder where path = '" + fullPath + "'");
					}
				}
				catch (Exception e)
				{
					LogWriter.Instance.WriteToLog("get isfile error , fullpath {0}", fullPath);
					throw e;
				}
			}

			long size = 0;
			try
			{
				size = (long)DBAccess.GetScalar(sb.ToString());
			}
			catch (Exception e)
			{
				LogWriter.Instance.WriteToLog("Get root size return null, sql:{0}", sb.ToString());
				long fileTotal = (long)DBAccess.GetScalar("select count(*) from folder ");
				LogWriter.Instance.WriteToLog("Total file count {0}",fileTotal);
				throw e;
			}
			return size / 180;
		}

		/// <summary>
		/// 从数据库加载节点信息
		/// </summary>
		/// <param name="fullPath"></param>
		/// <param name="currentLevel"></param>
		/// <param name="maxLevel"></param>
		/// <returns></returns>
		public static FENSAVEXNode Load(
			string fullPath,
			int currentLevel,
			int maxLevel)
		{
            // Reads the subtree under fullPath. It keeps rows whose levels fall within maxLevel of
            // currentLevel and whose size is at least the GetRootSize floor. Rows are linked by
            // ParentID, and the node whose path equals fullPath is returned. If no row has exactly
            // that path, it returns null.
            StringBuilder sb;
            FENSAVEXNode root = null;
			FENSAVEXNode node;
			Hashtable map = new Hashtable();
			string path = fullPath;

			// A bare drive such as "C:" becomes "C:\", which is used both for equality and for the
			// LIKE prefix.
			if (fullPath.EndsWith(":"))
			{
				fullPath += "\\";
				path = fullPath;
            }
            else if (Directory.Exists(fullPath)&& !fullPath.EndsWith("\\"))
            {
                // The trailing backslash on the prefix keeps "C:\a" from matching siblings such as
                // "C:\ab\..." in the LIKE test, while the exact path test still picks up the
                // folder itself.
                path = fullPath + "\\";
            }
			long rootSize = GetRootSize(dbAccess, DatabaseAccess.QuoteString(fullPath));

            //构造SQL字符串，查出 满足条件的记录
            sb = new System.Text.StringBuilder("select * from folder where level>= ");
			sb.AppendFormat("{0}", currentLevel);
			sb.AppendFormat(" and level <= {0}", maxLevel + currentLevel);
			sb.AppendFormat(" and folderSize >={0} ", rootSize);//文件夹大小
			sb.AppendFormat(" and path>='{0}'", DatabaseAccess.QuoteString(fullPath));

            sb.AppendFormat(" and ( path like '{0}%'  or  path='{1}')", DatabaseAccess.QuoteString(path), DatabaseAccess.QuoteString(fullPath));
            if (currentFilter != null && !currentFilter.IsEmpty())
			{
				// A filtered root with no matching content becomes a size-0 placeholder, which is
				// also stored in saveRoot.
				if (rootSize == -1)
				{
					return saveRoot = GetEmptyNode(fullPath);
				}
                // Under a filter, a row is kept if its folder has filtered size at or above the
                // floor, or if it is itself a matching item (duplicate group member or extension
                // match) of that size.
                if (currentFilter.filterName == Localize.GetStr("Filter_Duplicates"))
				{
					sb.AppendFormat(" and (folderId in (select folderId from tempFolder where folderSize >= {0}) or {1} and folderSize >= {2})"
						,rootSize," groupId<>-1 ",rootSize);
				}
				else{
					sb.AppendFormat(" and (folderId in (select folderId from tempFolder where folderSize >= {0}) or {1} and folderSize >= {2})"
						,rootSize
						, currentFilter.FormExtensionSql(currentFilter,true)
						, rootSize);
				}
			}
            //按照大小降序不有利于后面的排序显示 
			sb.Append(" order by  folderSize desc");

            //读取sql中的内容

			SQLiteDataReader reader = dbAccess.GetData(sb.ToString());

			bool pathExist = false;
            //bug 读取文本时候 会占用文本的输出流 在取出数据时要close掉 进程占用问题
			if (reader != null) {
				while (reader.Read()) {

                    //读一行记录，对node 中的字段赋值
					node = new FENSAVEXNode();
					node.ID = Convert.ToInt32(reader["folderId"]);
					node.FullPath = Convert.ToString(reader["path"]);
					node.Name = Convert.ToString(reader["folderName"]);
					node.Size = Convert.ToInt64(reader["folderSize"]);
					node.ParentID = Convert.ToInt32(reader["parentId"]);
					node.Level = Convert.ToInt32(reader["level"]);
					node.IsFile = Convert.ToBoolean(reader["isFile"]);
					node.groupId = Convert.ToInt32(reader["groupId"]);
					node.nodeMaxLevel = maxLevel;
					// Checked once, on the first row: if fullPath is an existing file, the loop
					// stops after that row so the file alone is loaded.
					if (map.Count == 0)
					{
						pathExist = File.Exists(fullPath);
                    }
					// Under a filter, a folder shows only its filtered total from tempFolder, or 0
					// when it has none.
					if (!node.IsFile && currentFilter != null && !currentFilter.IsEmpty())
					{
						object obj = DBAccess.GetScalar("select sum(folderSize) from tempFolder where folderId=" + node.ID.ToString() + " group by folderId");
						if (obj == null)
							node.Size = 0;
						else
						{
							node.Size = (long)obj;
						}
                    }
                    //把 一条函数记录 加入到 map 哈希对象中
					map.Add(node.ID, node);

					if (pathExist)
					{
						break;
					}
				}
				reader.Dispose();
			}
			//对 取出的每条记录 构成 父子关系
			foreach (FENSAVEXNode n in map.Values)
			{

				// Map order does not matter here: the root is found by exact path, and every other
				// node is attached to its parent looked up by ID.
				if (n.FullPath == fullPath) {
					node = null;
					root = n;
					root.IsRoot = true;
				}else {
                    //通过 parentid 在 n.parentid 对象节点 添加 孩子节点
					node = (FENSAVEXNode)map[n.ParentID];
					if (node != null) {
						FENSAVEXNodeList list = node.Children;
						list.AddBySort(n);
						node.HasChildren = true;
						n.Parent = node;
					}

				}
			}
            //使得节点信息根据 size 大小 进行 具体的排序
            SortChildNodes(root);
			saveRoot = root;
			return root;
		}

		/// <summary>
		/// 获取一个node 节点信息，正常情况下如果数据库里没有 显示的文件夹信息但任为空
		/// 下次打开显示空信息
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static FENSAVEXNode GetEmptyNode(string path)
		{
			// Builds a root with size 0 and no children. A folder row for path must exist, because
			// the first row is read without checking whether Read succeeded.
			FENSAVEXNode root = new FENSAVEXNode();
			root.FullPath = path;
			root.Name = path;
			root.Size = 0;
			SQLiteDataReader reader =
				DBAccess.GetData("select parentId, level, folderId from folder where path = '" + DatabaseAccess.QuoteString(path) + "'");
			reader.Read();
			root.ParentID = reader.GetInt32(0);
			root.Level = reader.GetInt32(1);
			root.ID = reader.GetInt32(2);
			reader.Dispose();
			root.IsFile = false;
			root.IsRoot = true;
			return root;
		}

		private static void SortChildNodes(FENSAVEXNode node)
		{
            // Re-sorts only this node's direct children with MyCompareFunc; deeper lists keep the
            // order AddBySort gave them.
            if (node == null) {
                return ;
            }
            if (node.HasChildren) {
                node.Children.Sort(node.Children.MyCompareFunc);
            }else {
                return;
            }
        }

        /// <summary>
        /// 根据过滤条件重建临时表 tempFolder，逐层汇总各文件夹的大小
        /// </summary>
        /// <param name="type">0 按扩展名过滤，其它 按重复文件过滤</param>
        public static void BuildTempTable(int type)
        {
            // Rebuilds tempFolder inside one transaction. The first pass sums matching rows by
            // parent at counter 0. Each later pass lifts the rows of counter k to their folder's
            // parent as counter k+1. For a 10-byte match in C:\a\b this gives (b,10), then (a,10),
            // and so on up the chain. Type 0 needs a non-null currentFilter.
            if (DBAccess == null)
                DBAccess = new DatabaseAccess(false);
            string sql = "";
            DBAccess.BeginTransaction();
            sql = "delete from tempFolder";
            DBAccess.ExecuteSql(sql);
            sql = "insert into tempFolder select parentId,sum(folderSize),0 ";
            string condition = "";
            if (type == 0)
            {
                condition = currentFilter.FormExtensionSql(currentFilter, true);
            }
            else
            {
                condition = " groupId<>-1 ";
            }
            sql += " from folder where " + condition;
            sql += " group by parentId";
            DBAccess.ExecuteSql(sql);

            //逐层向上累加，直到没有新的记录插入
            int affected = -1;
            int counter = 0;
            while (affected != 0)
            {
                // Ends once a pass inserts no rows, that is, when the previous layer's folders
                // have no parent rows left to join.
                sql = "insert into tempFolder select a.parentId,sum(b.folderSize)," + (counter + 1).ToString()
                    + " from folder a, tempFolder b where a.folderId=b.folderId and b.counter=" + counter.ToString()
                    + " group by a.parentId";
                affected = DBAccess.ExecuteSql(sql);
                counter++;
            }
            DBAccess.CommitTransaction();
        }

        /// <summary>
        /// 判断是否有满足过滤器条件的记录
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static bool IsHaveCount(FileFilter filter)
        {
            // True only when the filter condition matches at least one row; a null or zero count
            // gives false.
            object obj = DBAccess.GetScalar("select count(*) from folder where " + filter.FormExtensionSql(filter, true));
            if (obj == null)
                return false;
            if ((long)obj == 0)
                return false;
            return true;
        }

        /// <summary>
        /// 取得当前根节点的 isFile 标志
        /// </summary>
        /// <returns></returns>
        public static int GetFileFlag()
        {
            // Reads isFile for saveRoot's path, giving 0 when no such row exists; saveRoot must
            // not be null.
            SQLiteDataReader reader =
                DBAccess.GetData("select isFile from folder where path = '" + DatabaseAccess.QuoteString(saveRoot.FullPath) + "'");
            reader.Read();
            int flag = 0;
            if (reader.HasRows)
            {
                flag = reader.GetInt32(0);
                reader.Dispose();
                return flag;
            }
            reader.Dispose();
            return flag;
        }

        /// <summary>
        /// 取得数据库中根目录的路径
        /// </summary>
        /// <returns></returns>
        public string GetDatabaseRootPath()
        {
            // Takes the row with folderId 1 as the scan root, which is the first id FENSAVEXScan
            // assigns.
            SQLiteDataReader reader = DBAccess.GetData("select path from folder where folderId = 1");
            reader.Read();
            string rootPath = reader.GetString(0);
            reader.Dispose();
            return rootPath;
        }

        /// <summary>
        /// 删除的时候，管理包括期望item的所有文件夹，更新读取树结构的 大小值。
        /// </summary>
        /// <param name="node"></param>
        public void UpdateParentFolder(FENSAVEXNode node)
        {
			// Subtracts the node's in-memory Size from every ancestor, following parentId until it
			// reaches 0, all in one transaction. It reads only ancestor rows, so it still works
			// after the node's own row has been deleted.
			string sql;
			string Databaseroot = GetDatabaseRootPath();
			long folderId = node.ID;
			long parentId = node.ParentID;

			DBAccess.BeginTransaction();

			while (parentId != 0)
			{
				folderId = (long)DBAccess.GetScalar("select folderId from folder where folderId = " + parentId.ToString());
				parentId = (long)DBAccess.GetScalar("select parentId from folder where folderId = " + folderId.ToString());
				sql = "update folder set folderSize = folderSize - " + node.Size.ToString() + " where folderId = " + folderId.ToString();
				DBAccess.ExecuteSql(sql); 
            }
            DBAccess.CommitTransaction();
        }
        /// <summary>
        /// 当前目录是文件夹时， 删除指定目录下所有的 子文件夹和子文件
        /// </summary>
        /// <param name="deleNode"></param>
        public void DelSubFiles(FENSAVEXNode deleNode)
		{
			// Deletes the folder's row and every row whose path starts with the folder path plus a
			// backslash. SQLite's LIKE treats the backslash literally because no ESCAPE clause is
			// given.
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("delete from folder where path = '{0}' or path like '{0}\\%'",
				DatabaseAccess.QuoteString(deleNode.FullPath));
			DBAccess.ExecuteSql(sb.ToString());
		}

        /// <summary>
        /// 1.更新父节点的文件夹大小， 2.更新 数据库中重复的文件记录，3.更新 查询中 临时表（根据过滤器有关系）
        /// </summary>
        /// <param name="deleNode"></param>
        public void ProcessDeleNode(FENSAVEXNode deleNode)
		{
			// The steps run in order: rows are removed, ancestor sizes are reduced, tempFolder is
			// rebuilt for the active filter, and then duplicate groups left with fewer than two
			// members are cleared. currentFilter must be non-null.
			StringBuilder sb = new StringBuilder();
			if (deleNode.IsFile)
			{
                //当前目标是文件
				sb.AppendFormat("delete from folder where folderId = {0}", deleNode.ID.ToString());
				DBAccess.ExecuteSql(sb.ToString());
            }
            else
            {
                DelSubFiles(deleNode);
            }

			UpdateParentFolder(deleNode);

			// Modify duplicate group id
			if (currentFilter.filterName != Localize.GetStr("Filter_SelectFilter"))
			{
				if (currentFilter.filterName != Localize.GetStr("Filter_Duplicates"))
				{
                    BuildTempTable(0);
                }
				else
				{//重复文件的时候
					BuildTempTable(1);
				}
            }
			// Deleting one copy can leave a group with a single member, so such groups are reset
			// to groupId -1 and an empty hashCode.
			DBAccess.BeginTransaction();
            //将单个离散的重复文件 处理掉
            sb = new StringBuilder("UPDATE folder SET groupId = -1, hashCode = '' WHERE groupId IN (SELECT groupId from folder WHERE groupId <>  -1 GROUP BY groupId HAVING count(groupId)<2)");
            DBAccess.ExecuteSql(sb.ToString());
			DBAccess.CommitTransaction();
        }

        //判断文件是否被删除
        public bool IsDeleted()
		{
			// True when no row with this node's ID is left.
			string sql = "select count(*) from folder where folderId=" + ID.ToString();
			return ((long)DBAccess.GetScalar(sql)) == 0;
		}

        //判断重复文件是否发生更新
        //先根据ID 去数据中查一遍文件是否属于额重复类型，如果有记录且为重复文件返回重复文件true
		public bool IsDuplicateChange(FENSAVEXNode node)
		{
			// True when the row is gone or its groupId is -1, meaning the node no longer belongs
			// to a duplicate group.
			string sql = "select groupId from folder where folderId = " + node.ID.ToString();
			object obj = DBAccess.GetScalar(sql);
			if (obj == null)
				return true;
			if (Convert.ToInt32(obj) == -1)
			{
				return true;
			}
			return false;
		}
        //path 指向的是folder
		/// <summary>
		/// 根据过滤器建立的folder表，计算出path下满足过滤器条件的文件个数
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static int GetFileCount(string path)
		{
			// Counts file rows strictly below path, restricted to duplicates or to the extension
			// condition. It returns 0 when DBAccess is null.
			string fileter;
			if (currentFilter.filterName == Localize.GetStr("Filter_Duplicates"))
			{
				fileter = " and groupId<>-1 ";
			}
			else
			{
				fileter = currentFilter.FormExtensionSql(currentFilter,false);
			}
			string sql = "select count(*) from folder where path like '" + DatabaseAccess.QuoteString(path) + "\\%' and isFile=1 " + fileter;
			object obj = 0;
			if (DBAccess != null)
			{
				obj = DBAccess.GetScalar(sql);
			}
			return Convert.ToInt32(obj);
		}


		// Retrieve all folders recursively from specified path
		public static int GetFolderCount(string path)
		{
			// Counts folder rows strictly below path, limited to folders in tempFolder whenever a
			// filter is chosen. A non-zero count is reported one lower, so 5 matches give 4.
			string fileter = "";
			if (currentFilter.filterName != Localize.GetStr("Filter_SelectFilter"))
			{

				fileter = " and folderId in (select folderId from tempFolder) ";

			}

			string sql = "select count(*) from folder where path like '" + DatabaseAccess.QuoteString(path) + "\\%' and isFile=0 " + fileter;
			object obj = 0;
			if (DBAccess != null)
			{
				obj = DBAccess.GetScalar(sql);
			}
			int count = Convert.ToInt32(obj);
			if (count != 0)
				return count - 1;
			return count;
		}


		/// <summary>
		/// fileName, fileSize and fileDate are spliced in as raw SQL: a quoted LIKE pattern, a
		/// comparison such as "&gt; 1000", and a full condition. Only folderPath is quoted here.
		/// </summary>
		public static List<SearchResult> GetSearchResult(
			string fileName,
			string fileSize,
			string fileDate,
			bool IsFullName,
			string originName,
			string folderPath)
		{
			// Clear buffer
			List<SearchResult> results = new List<SearchResult>();
			string sql =
				"select folderName, path, folderSize, CreateTime, ModifyTime from folder where folderName like " + fileName;
			sql += " and path like '" + DatabaseAccess.QuoteString(folderPath) + "%'";
			if (fileSize != "")
			{
				sql += "and folderSize " + fileSize;

			}

			if (fileDate != "")
			{
				sql += " and " + fileDate + " ";
			}

			sql += " and isFile=1";

			if (DBAccess == null)
				DBAccess = new DatabaseAccess(false);
			SQLiteDataReader reader = DBAccess.GetData(sql);

			if (reader != null)
			{
				while (reader.Read())
				{
                    // With IsFullName, a row is kept if its name equals originName, or if it
                    // equals originName once the extension text is removed. For example,
                    // "report.pdf" passes for originName "report".
                    if (IsFullName)
                    {
                        string fn = reader["folderName"] as string;
                        if (!fn.Equals(originName))
                        {
                            string fix = System.IO.Path.GetExtension(fn);
                            if (fix != "")
                            {
                                fn = fn.Replace(fix, "");
                            }
                            if (!originName.Equals(fn))
                            {
                                continue;
                            }
                        }
                    }

                    // Store result record
                    SearchResult result = new SearchResult();
					result.fileName = reader["folderName"] as string;
					result.path = reader["path"] as string;
					result.folderSize = (long)reader["folderSize"];
					result.mtime = reader["ModifyTime"] as string;
					// Times are parsed as invariant culture and converted to UTC. A failed parse
					// leaves dt at its default, so the ticks are 0.
					DateTime dt = new DateTime();
					DateTime.TryParse(result.mtime, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out dt);
					result.mticks = dt.Ticks;
					result.ctime = reader["CreateTime"] as string;
					DateTime.TryParse(result.ctime, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out dt);
					result.cticks = dt.Ticks;

					if (FENSAVEXNode.Type == TimeType.MODIFY)
					{
						if (FENSAVEXNode.IsInRange(result.mticks))
						{
							results.Add(result);
						}
					}
					else if (FENSAVEXNode.Type == TimeType.CREATE)
					{
						if (FENSAVEXNode.IsInRange(result.cticks))
						{
							results.Add(result);
						}
					}
					else results.Add(result);
				}
				reader.Dispose();
			}

			return results;

		}

        // Retrieve specified file folder size
        public static string GetFolderSize(string path)
		{

			// path must already be a quoted SQL literal. The size is shown in whole kilobytes with
			// a floor of 1, so 0 and 1500 bytes both give "1KB".
			string sql = "select folderSize from folder where path=" + path;
			long size = ((long)DBAccess.GetScalar(sql)) / 1024;
			if (size == 0)
				size = 1;
			return size.ToString() + "KB";


		}

		public static long GetFolderSize2(string path)
		{

			// Same lookup as GetFolderSize, but returns the raw byte count.
			string sql = "select folderSize from folder where path=" + path;
			return (long)DBAccess.GetScalar(sql);


		}

		// Retrieve specified file extension
		public static string GetExtension(string path)
		{

			// The "as string" cast gives null for a missing row or a non-text value; the time
			// getters below behave the same way.
			string sql = "select fileExtension from folder where path=" + path;
			return DBAccess.GetScalar(sql) as string;


		}

		// Retrieve specified file modified time
		public static string GetModifyTime(string path)
		{

			string sql = "select modifyTime from folder where path=" + path;
			return DBAccess.GetScalar(sql) as string;


		}


		// Retrieve specified file created time
		public static string GetCreatTime(string path)
		{

			string sql = "select createTime from folder where path=" + path;
			return DBAccess.GetScalar(sql) as string;


		}

		/// <summary>
		/// One file hit from GetSearchResult, holding each time string with its parsed UTC ticks.
		/// </summary>
		public struct SearchResult
		{
			public string fileName;
			public string path;
			public long folderSize;
			public string ctime;
			public long cticks;
			public string mtime;
			public long mticks;
		}
		/// <summary>
		/// Chooses which time GetSearchResult checks against rStart and rEnd; NOTYPE keeps every
		/// hit.
		/// </summary>
		public static TimeType Type = TimeType.NOTYPE;

		public enum TimeType
		{
			MODIFY = 0,
			CREATE = 1,
			NOTYPE = 2
		}

		public static bool InHomePage = true;
		public static Hashtable mapTable = new Hashtable();

		/// <summary>
		/// Tick bounds used by IsInRange.
		/// </summary>
		public static long rStart = 0;
		public static long rEnd = 0;

		/// <summary>
		/// Both ends are inclusive: with rStart 100 and rEnd 200, the values 100 and 200 pass and
		/// 201 fails.
		/// </summary>
		public static bool IsInRange(long ticks)
		{
			return !(ticks < rStart) && !(ticks > rEnd);
		}
	}
}
