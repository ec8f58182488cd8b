/*
 * Turns a byte count into readable size text through the Win32 StrFormatByteSize call.
 */
using System.Text;

namespace FENSAVEX.Core {
	class FENSAVEXHelper {
		public static string GetSizeString(long size) {
			StringBuilder strSize = new StringBuilder();
			Win32.StrFormatByteSize(size, strSize, strSize.Capacity);
			return strSize.ToString();
		}
	}
}
