using System;
using System.Runtime.InteropServices;
using System.Text;

namespace bambino.common.util {

	/// <summary>
	/// Reads the string form of the route data: a u16 big-endian byte count, then that many bytes
	/// of UTF-8.
	/// </summary>
	public static class TextUtil {

		/// <summary>
		/// The bytes that the string at offset takes, its count included.
		/// </summary>
		public static int calcComplexUtfLen(sbyte[] data, int offset) {
			return 2 + (((data[offset] & 0xFF) << 8) | (data[offset + 1] & 0xFF));
		}

		/// <summary>
		/// The characters of the string at offset, cut to maxChars when that is above 0, and
		/// trimmed of white space at both ends when trim is true.
		/// </summary>
		public static char[] getComplexUtf(sbyte[] data, int offset, int maxChars, bool trim) {
			ReadOnlySpan<sbyte> utf = new ReadOnlySpan<sbyte>(data, offset + 2, calcComplexUtfLen(data, offset) - 2);
			string text = Encoding.UTF8.GetString(MemoryMarshal.AsBytes(utf));
			if (maxChars > 0 && text.Length > maxChars) {
				text = text.Substring(0, maxChars);
			}
			if (trim) {
				text = text.Trim();
			}
			return text.ToCharArray();
		}
	}
}
