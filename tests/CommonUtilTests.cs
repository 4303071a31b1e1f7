/*
 * Checks the utilities against known values: the string form, which complexUtf builds behind an
 * ASCII prefix so that offsets matter; chunk boundaries of both chunked arrays; the branches and
 * the cap of the squared segment distance; and rounding of the integer square root.
 */
using System.Text;
using bambino.common.util;

namespace bambino.tests {

	/// <summary>
	/// The rules of the common classes that the repository's jobs rest on.
	/// </summary>
	public class CommonUtilTests {

		/// <summary>
		/// Lays out the prefix, then a big-endian u16 byte count, then the UTF-8 bytes; "xy" with "
		/// Straße Ost " gives 18 bytes, with the count 14 at offsets 2 and 3.
		/// </summary>
		private static sbyte[] complexUtf(string prefix, string text) {
			byte[] utf = Encoding.UTF8.GetBytes(text);
			byte[] data = new byte[prefix.Length + 2 + utf.Length];
			Encoding.ASCII.GetBytes(prefix).CopyTo(data, 0);
			data[prefix.Length] = (byte)(utf.Length >> 8);
			data[prefix.Length + 1] = (byte)utf.Length;
			utf.CopyTo(data, prefix.Length + 2);
			return (sbyte[])(System.Array)data;
		}

		[Fact]
		public void stringFormCountsBytesAndDecodesUtf8() {
			sbyte[] data = complexUtf("xy", "  Straße Ost ");
			// 13 characters, ß takes two bytes, plus the count
			Assert.Equal(16, TextUtil.calcComplexUtfLen(data, 2));
			Assert.Equal("  Straße Ost ", new string(TextUtil.getComplexUtf(data, 2, 0, false)));
			Assert.Equal("Straße Ost", new string(TextUtil.getComplexUtf(data, 2, 0, true)));
			// The cut to 5 characters, "  Str", happens before the trim, which leaves "Str".
			Assert.Equal("Str", new string(TextUtil.getComplexUtf(data, 2, 5, true)));
			Assert.Empty(TextUtil.getComplexUtf(complexUtf("", ""), 0, 0, true));
		}

		[Fact]
		public void chunkedByteArrayStartsZeroedAndCopiesAcrossChunks() {
			ChunkedByteArray array = new ChunkedByteArray();
			Assert.Equal(0, array.size());
			// alloc of boundary + 10 bytes spans two chunks, so the writes at boundary - 1 and
			// boundary land in different chunks.
			int boundary = ChunkedByteArray.CHUNK_SIZE;
			array.alloc(boundary + 10);
			Assert.Equal(boundary + 10, array.size());
			Assert.Equal(0, array.get(boundary + 9));
			array.set(boundary - 1, 7);
			array.set(boundary, -8);

			ChunkedByteArray copy = new ChunkedByteArray();
			copy.copyFrom(array);
			// Changing the source after the copy leaves the copy at -8, so the two arrays share no
			// chunk.
			array.set(boundary, 1);
			Assert.Equal(boundary + 10, copy.size());
			Assert.Equal(7, copy.get(boundary - 1));
			Assert.Equal(-8, copy.get(boundary));

			array.alloc(boundary + 10);
			Assert.Equal(0, array.get(boundary - 1));
		}

		[Fact]
		public void chunkedArrayKeepsNullSlotsAndGrowsToHighestSlot() {
			ChunkedArray array = new ChunkedArray(20, 5);
			Assert.Equal(20, array.capacity());
			Assert.Null(array.get(3));
			// Slot 12 lies in chunk 2 when chunks hold 5 slots, so three chunks are made; setting
			// slot 1 afterwards leaves size at 13.
			array.set(12, "c");
			array.set(1, "a");
			Assert.Equal(13, array.size());
			Assert.Equal("a", array.get(1));
			Assert.Null(array.get(7));
			Assert.Equal("c", array.get(12));
			Assert.Null(array.get(13));
			array.set(19, "z");
			Assert.Equal(20, array.size());

			// clear(false) keeps the chunks but empties them, so slot 1 stays null after slot 2 is
			// set again.
			array.clear(false);
			Assert.Equal(0, array.size());
			Assert.Null(array.get(1));
			array.set(2, "b");
			Assert.Null(array.get(1));
			Assert.Equal(3, array.size());
		}

		[Fact]
		public void distanceToSegmentStaysBetweenItsEnds() {
			Assert.Equal(9, GeomUtils.pointToLineSqrDistance(5, 3, 0, 0, 10, 0));        // inside
			Assert.Equal(25, GeomUtils.pointToLineSqrDistance(-3, 4, 0, 0, 10, 0));      // before the first end
			Assert.Equal(32, GeomUtils.pointToLineSqrDistance(14, 4, 0, 0, 10, 0));      // beyond the last end
			Assert.Equal(13, GeomUtils.pointToLineSqrDistance(3, 2, 0, 0, 0, 0));        // zero length
			// Here dot equals length, so the last end (16777215, 0) is nearest; its squared
			// distance, about 2.8e14, is capped.
			Assert.Equal(int.MaxValue, GeomUtils.pointToLineSqrDistance(0, 0, 16777215, 16777215, 16777215, 0));
			// dot is 0, so the first end gives 2^30; length is 2^48, and it holds only because it
			// is computed in doubles.
			Assert.Equal(1 << 30, GeomUtils.pointToLineSqrDistance(1 << 15, 0, 0, 0, 0, 1 << 24));
		}

		[Fact]
		public void integerSquareRootRoundsDown() {
			Assert.Equal(0, MathUtil.sqrt(0));
			Assert.Equal(2, MathUtil.sqrt(8));
			Assert.Equal(3, MathUtil.sqrt(9));
			// 46340 squared is 2147395600, and 46341 squared would exceed int.MaxValue.
			Assert.Equal(46340, MathUtil.sqrt(int.MaxValue));
		}
	}
}
