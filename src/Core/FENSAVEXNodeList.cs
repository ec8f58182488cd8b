/*
 * Holds FENSAVEXNode items in descending size order and finds them by full path, by id or by mouse
 * hover. It applies expand, collapse and rotate steps to every node, rebuilding each NodePath's
 * geometry after each change. It derives a node's start and sweep angles from its share of the
 * parent's size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;

namespace FENSAVEX.Core {
	/// <summary>
	/// FENSAVEXNode列表
	/// </summary>
	public class FENSAVEXNodeList : List<FENSAVEXNode> {
		private Path listPath;
		/// <summary>
		/// Orders larger sizes first, e.g. 50 before 30.
		/// </summary>
		public int MyCompareFunc(FENSAVEXNode p1, FENSAVEXNode p2) {
			if (p1.Size == p2.Size)
				return 0;
			else if (p1.Size > p2.Size)
				return -1;
			else
				return 1;
		}

		public Path ListPath {
			get { return listPath; }
			set { listPath = value; }
		}

		public FENSAVEXNode Find(string path) {
			for (int i = 0; i < this.Count; i++) {
				if (this[i].FullPath == path)
					return this[i];
			}
			return null;
		}

		public FENSAVEXNode Find(int id) {
			for (int i = 0; i < this.Count; i++) {
				if (this[i].ID == id)
					return this[i];
			}
			return null;
		}

		/// <summary>
		/// The binary search leaves high at the last index whose size is strictly greater than the
		/// new node's, and the empty loop ends with i equal to high. The node therefore goes in at
		/// high + 1, ahead of any equal sizes. Example: sizes 50,30,30,10 and a new 30 give high 0,
		/// so it is inserted at index 1.
		/// </summary>
		public void AddBySort(FENSAVEXNode node) {
			if (this.Count == 0) {
				this.Insert(0, node);
				return;
			}
			long size = node.Size;
			int low = 0, high = this.Count - 1;
			while (low <= high) {
				int mid = (low + high) / 2;
				if (size < this[mid].Size)
					low = mid + 1;
				else
					high = mid - 1;
			}
			int i;
			for (i = this.Count - 1; i > high; i--) {
			}
			this.Insert(i + 1, node);
		}

		public void Sort() {
			this.Sort(MyCompareFunc);
		}

		/// <summary>
		/// pt is not read; the match comes from WPF's IsMouseDirectlyOver on each node's path.
		/// </summary>
		public FENSAVEXNode GetNodeAt(Point pt) {
			for (int i = 0; i < this.Count; i++) {
				if (this[i].NodePath.IsMouseDirectlyOver)
					return this[i];
			}
			return null;
		}

		public void Expand(int changeLevel, float percent,float radiusPercent) {
			foreach (FENSAVEXNode node in this) {
				node.OffSet(node.GetStep(changeLevel, radiusPercent));
				node.Expand(percent);
				node.NodePath.Data = node.GetPath();
			}
		}

		public void Collapse(int changeLevel, float percent,float radiusPercent) {
			foreach (FENSAVEXNode node in this) {
				node.OffSet(node.GetStep(changeLevel, radiusPercent));
				node.Collapse(percent);
				node.NodePath.Data = node.GetPath();
			}
		}

		public void Rotate(float angel) {
			foreach (FENSAVEXNode node in this) {
				node.StartAngle += angel;
				node.NodePath.Data = node.GetPath();
			}
		}

		/// <summary>
		/// Offset equals the sizes before the node times the parent's sweep over the parent's size.
		/// Example: 250 of 1000 over a 360 sweep gives 90. A node not in the list gives 0.
		/// </summary>
		public float CaculateStartAngel(FENSAVEXNode node) {
			float sweep = 0;
			long sumSize = 0;
			for (int i = 0; i < this.Count; i++) {
				if (this[i] == node) {
					sweep = sumSize * node.Parent.SweepAngle / node.Parent.Size;
					break;
				}
				sumSize += this[i].Size;
			}
			return sweep;
		}

		/// <summary>
		/// A root node takes the full circle; any other node takes its size share of the parent's
		/// sweep.
		/// </summary>
		public float CaculateSweepAngel(FENSAVEXNode node) {
			if (node.Parent == null) {
				return 360;
			} else {
				return node.Size * node.Parent.SweepAngle / node.Parent.Size;
			}
		}
	}
}
