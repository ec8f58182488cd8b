/*
 * Static drawing helpers for WinForms GDI+: filled rectangles, bordered images, inset rectangles,
 * radio dots and rounded-rectangle paths. It also parses "#RRGGBB" strings into WPF Media colors
 * and loads a color palette from color.ini in the app-data folder, falling back to six built-in
 * colors. Fonts can be created with a style fallback. HasFamily is shared static state written by
 * SetHasFamily.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
namespace FENSAVEX.Core {
	class FENSAVEXDrawing {
		public static String fontName = "Tahoma";
		/// <summary>
		/// SetHasFamily only ever sets this to true; nothing in this class sets it back to false.
		/// </summary>
		public static bool HasFamily = false;  //判断是否有所需要的字体

		public static void FillRect(Graphics g, Color color, Rectangle r) {
			SolidBrush sb = new SolidBrush(color);
			g.FillRectangle(sb, r);
			sb.Dispose();
		}

		public static void ErrMsg(string msg) {
			MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}

		/// <summary>
		/// Returns a new bitmap larger by twice borderWidth in each dimension, with the original
		/// centred on light gray. Example: 100x50 with border 3 gives 106x56. The original is not
		/// disposed.
		/// </summary>
		public static Image AppendBorder(Image original, int borderWidth) {
			Size sz = new Size(original.Width + borderWidth * 2, original.Height + borderWidth * 2);

			Bitmap b = new Bitmap(sz.Width, sz.Height);

			Graphics g = System.Drawing.Graphics.FromImage(b);

			g.Clear(Color.LightGray);

			g.DrawImage(original, new Point(borderWidth, borderWidth));
			g.Dispose();
			return b;
		}

		/// <summary>
		/// Accepts only "#RRGGBB" after trimming; any other length or a missing '#' gives White,
		/// while bad hex digits at the right length make HexToInt throw. Example: "#0A0B0C" gives
		/// RGB 10, 11, 12.
		/// </summary>
		public static System.Windows.Media.Color HexToColor(string hexString) {
			System.Windows.Media.Color color;
			byte green = 0;
			byte Blue = 0;
			hexString = hexString.Trim();
			if (hexString.StartsWith("#") && hexString.Length == 7) {
				byte red = (byte)HexToInt(hexString.Substring(1, 2));
				green = (byte)HexToInt(hexString.Substring(3, 2));
				Blue = (byte)HexToInt(hexString.Substring(5, 2));
				color = System.Windows.Media.Color.FromRgb(red, green, Blue);
			} else
				color = System.Windows.Media.Colors.White;
			return color;
		}

		public static int HexToInt(string hexString) {
			return int.Parse(hexString, NumberStyles.HexNumber, null);
		}

		/// <summary>
		/// Values above FF overflow byte and throw; the result is widened to int.
		/// </summary>
		public static int HexToByte(string hexString) {
			return byte.Parse(hexString, NumberStyles.HexNumber);
		}

		/// <summary>
		/// Insets src by each margin. Example: (10,10,100,50) with top 2, left 3, bottom 4, right 5
		/// gives (13,12,92,44). Margins larger than the size give a negative width or height.
		/// </summary>
		public static Rectangle GetPaddingRect(Rectangle src, int top, int left, int bottom, int right) {
			Rectangle tf = src;
			tf.Y = tf.Top + top;
			tf.X = tf.Left + left;
			tf.Width = tf.Width - right - left;
			tf.Height = tf.Height - top - bottom;
			return tf;
		}
		/// <summary>
		/// Shrinks the rectangle by 2 pixels on each side before filling, and leaves the caller's
		/// Graphics in antialias mode.
		/// </summary>
		public static void DrawRadioButton(Graphics g, Rectangle r, Color baseColor) {
			g.SmoothingMode = SmoothingMode.AntiAlias;
			baseColor = ControlPaint.Light(baseColor);
			r.Offset(2, 2);
			r.Width -= 4;
			r.Height -= 4;
			SolidBrush sb = new SolidBrush(baseColor);
			g.FillEllipse(sb, r);
			sb.Dispose();
		}
		/// <summary>
		/// Adds only the four corner arcs; CloseAllFigures draws the straight edges between them.
		/// </summary>
		public static GraphicsPath GetRoundedRectPath(Rectangle rect, int diameter) {
			GraphicsPath roundedRect = new GraphicsPath();
			roundedRect.AddArc(rect.X, rect.Y, diameter, diameter, 180, 90);
			roundedRect.AddArc(rect.X + rect.Width - diameter, rect.Y, diameter, diameter, 270, 90);
			roundedRect.AddArc(rect.X + rect.Width - diameter, rect.Y + rect.Height - diameter, diameter, diameter, 0, 90);
			roundedRect.AddArc(rect.X, rect.Y + rect.Height - diameter, diameter, diameter, 90, 90);
			roundedRect.CloseAllFigures();
			return roundedRect;
		}
		/// <summary>
		/// Builds the outline clockwise from the top edge, alternating straight edges with corner
		/// arcs of diameter radius * 2.
		/// </summary>
		public static GraphicsPath GetRoundRect(Rectangle rect, float radius) {
			GraphicsPath gp = new GraphicsPath();
			float nLeft = rect.X;
			float nTop = rect.Y;
			float nWidth = rect.Width;
			float nHeight = rect.Height;
			gp.AddLine(nLeft + radius, nTop, nLeft + nWidth - (radius * 2), nTop); // 上横线
			gp.AddArc(nLeft + nWidth - (radius * 2), nTop, radius * 2, radius * 2, 270, 90);
			gp.AddLine(nLeft + nWidth, nTop + radius, nLeft + nWidth, nTop + nHeight - (radius * 2)); // 右竖线
			gp.AddArc(nLeft + nWidth - (radius * 2), nTop + nHeight - (radius * 2), radius * 2, radius * 2, 0, 90);
			gp.AddLine(nLeft + nWidth - (radius * 2), nTop + nHeight, nLeft + radius, nTop + nHeight); // 下横线
			gp.AddArc(nLeft, nTop + nHeight - (radius * 2), radius * 2, radius * 2, 90, 90);
			gp.AddLine(nLeft, nTop + nHeight - (radius * 2), nLeft, nTop + radius); // 左竖线
			gp.AddArc(nLeft, nTop, radius * 2, radius * 2, 180, 90);
			gp.CloseFigure();
			return gp;
		}
		/// <summary>
		/// The six-color palette used whenever color.ini yields no count.
		/// </summary>
		static List<System.Windows.Media.Color> GetDefaultColor() {
			return new List<System.Windows.Media.Color> {  FENSAVEXDrawing.HexToColor("#FF5F00"),
															FENSAVEXDrawing.HexToColor("#1144AA"),
															FENSAVEXDrawing.HexToColor("#FFA700"),
															FENSAVEXDrawing.HexToColor("#00B25C"),
															FENSAVEXDrawing.HexToColor("#2D3C82"),
															FENSAVEXDrawing.HexToColor("#a863a8") };
		}
		/// <summary>
		/// Reads "count" from section fNum, then key1..keyN from section folder; a missing or
		/// malformed entry becomes White. Example: count 2 reads key1 and key2. A count of 0
		/// replaces the list with the defaults.
		/// </summary>
		public static List<System.Windows.Media.Color> LoadColor() {
			List<System.Windows.Media.Color> colors = new List<System.Windows.Media.Color>();
			if (!File.Exists(DatabaseAccess.GetAppDataPath() + @"\color.ini")) {
				colors = GetDefaultColor();
			}
			IniFile ini = new IniFile(DatabaseAccess.GetAppDataPath() + @"\color.ini");
			int count = ini.ReadInt("fNum", "count", 0);
			for (int i = 1; i <= count; i++) {
				System.Windows.Media.Color color;
				color = FENSAVEXDrawing.HexToColor(ini.ReadString("folder", "key" + i, ""));
				colors.Add(color);
			}
			if (count == 0) {
				colors = GetDefaultColor();
			}
			return colors;
		}
		/// <summary>
		/// Reads "key" from the given section; a missing or malformed value gives White.
		/// </summary>
		public static System.Windows.Media.Color GetColor(string section) {
			IniFile ini = new IniFile(DatabaseAccess.GetAppDataPath() + @"\color.ini");
			return HexToColor(ini.ReadString(section, "key", ""));
		}

		/// <summary>
		/// Compares names exactly against every installed font family.
		/// </summary>
		public static void SetHasFamily(string familyName) {
			foreach (FontFamily ff in FontFamily.Families) {
				if (ff.Name == familyName) {
					HasFamily = true;
				}
			}
		}
		/// <summary>
		/// If the requested style is unavailable, it tries Bold, Italic and Strikeout in turn, and
		/// Underline is used without checking. The FontFamily constructor throws if the family is
		/// not installed.
		/// </summary>
		public static Font LoadFont(string familyName, float fontSize, FontStyle style, GraphicsUnit unit) {
			FontFamily ff = new FontFamily(familyName);
			if (!ff.IsStyleAvailable(style)) {
				style = FontStyle.Bold;
				if (!ff.IsStyleAvailable(style)) {
					style = FontStyle.Italic;
					if (!ff.IsStyleAvailable(style)) {
						style = FontStyle.Strikeout;
						if (!ff.IsStyleAvailable(style)) {
							style = FontStyle.Underline;
						}
					}
				}
			}
			Font f = new Font(ff, fontSize, style, unit);
			ff.Dispose();
			return f;
		}
	}
}
