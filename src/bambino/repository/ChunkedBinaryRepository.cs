using System;
using bambino.common.repository;

namespace bambino.repository {

	/// <summary>
	/// Extends ABinaryRepository by implementing data paging to avoid (on Silverlight)
	/// or minimize (on Java) data corruption when reading/writing data arrays exceeding 2G size each.
	/// Thus we maintain 2 kinds of offsets: a global offset within the entire repository
	/// and a local offset within current data page. Both GO and LO are kept in 24 bits
	/// while the most significant byte of the 32 bit offset integer represent the repository page. 
	/// </summary>

	public class ChunkedBinaryRepository : BinaryRepository {
		
		/// <summary>
		/// Bytes used in each page, which is also the write cursor within it; this can be less than
		/// the page length.
		/// </summary>
		private int[] m_segPagesSizes;  //total number of bytes keeping segments per page array
		private int MAX_PAGE_SIZE = 100 * 1024; // (Default) should be no greater than maximal buffer size.
		private int m_maxPageSize;        // (Actual)

		/// <summary>
		/// Extends ABinaryRepository by implementing data paging to avoid (on Silverlight)
		/// or minimize (on Java) data corruption when reading/writing data arrays exceeding 2G size each.
		/// Thus we maintain 2 kinds of offsets: a global offset within the entire repository
		/// and a local offset within current data page. Both GO and LO are kept in 24 bits
		/// while the most significant byte of the 32 bit offset integer represent the repository page. 
		/// </summary>
		/// <param name="pageSize"></param>
		public ChunkedBinaryRepository(int pageSize)
			: base()  {
				// Caps the page size at the 100 KB default; smaller requests are kept.
				if (pageSize < MAX_PAGE_SIZE) {
					m_maxPageSize = pageSize;
				} else {
					m_maxPageSize = MAX_PAGE_SIZE;
				}
		}
		
		/// <inheritdoc/>
		public override void clear(bool initTables) {
			base.clear(initTables);
			if (initTables) {
				m_segPagesSizes = new int[0];
			}
		}

		/// <inheritdoc/>
		public override void initArrays(int sizeOfQuadTree, int sizeOfSegments, int numOfSegments,
				int sizeOfRenderingSegments, int numOfRenderingSegments, int sizeOfNamesLookup, int sizeOfNames, int sizeOfShields, int sizeOfSounds, 
				int numberOfTrafficEvents, int numberOfSpeedCamEvents, int numberOfSounds) {

			base.initArrays(sizeOfQuadTree, sizeOfSegments, numOfSegments,
				sizeOfRenderingSegments, numOfRenderingSegments, sizeOfNamesLookup, sizeOfNames, sizeOfShields, sizeOfSounds, 
				numberOfTrafficEvents, numberOfSpeedCamEvents, numberOfSounds);

			// Uses the size rounded up by the base class rather than the requested size. The base
			// page 0 is replaced by the pages below.
			sizeOfSegments = this.m_actualSizeOfSegments;
			// Ceiling division. Example: 250000 bytes at 102400 per page gives 3 pages.
			int numberOfPages = ((sizeOfSegments + this.m_maxPageSize - 1) / this.m_maxPageSize);
			this.m_segments = new sbyte[numberOfPages][];
			this.m_segPagesSizes = new int[numberOfPages];
			// 9000 is the average element size the last page is padded by per page.
			initDataPages(sizeOfSegments, 9000, m_segments, m_segPagesSizes);
		}

		private void initDataPages(int dataSize, int evrgElementSize, sbyte [][] dataPages, int[] pagesSize) {
			int numberOfPages = pagesSize.Length;
			int pageSize = 0;
			for (int i = 0; i < pagesSize.Length; i++) {
				// Fills full pages first; the last page gets the remainder.
				pageSize = (m_maxPageSize < dataSize) ? m_maxPageSize : dataSize;
				dataSize -= pageSize;
				if (i == numberOfPages - 1) {
					// Pads the last page so records that do not fit the end of earlier pages and
					// move forward still have room, capped at the page limit. Example: 3 pages, a
					// remainder of 45200, padding 27000, gives a last page of 72200.
					int rem = evrgElementSize * numberOfPages;
					pageSize += rem;
					if (pageSize > m_maxPageSize) {
						pageSize = m_maxPageSize;
					}
				}
				dataPages[i] = new sbyte[pageSize];
			}
		}

		/// <inheritdoc/>
		public override void copyFrom(IRepository repository) {
			// The base copy allocates fresh pages through this class's initArrays before the page
			// contents are copied.
			base.copyFrom(repository);

			ChunkedBinaryRepository src = (ChunkedBinaryRepository)repository;
			for (int i = 0; i < src.m_segments.Length; i++) {
				System.Array.Copy(src.m_segments[i], 0, this.m_segments[i], 0, src.m_segments[i].Length);
			}
			System.Array.Copy(src.m_segPagesSizes, 0, this.m_segPagesSizes, 0, src.m_segPagesSizes.Length);
		}

		// returns readPosition
		/// <inheritdoc/>
		public override int calcSegReadPosition(int segID) {
			int offsetData = base.calcSegReadPosition(segID);
			// Rendering positions already carry page 255 and are not remapped.
			if(segID < m_renderSegmentMinID) {            
				return calcReadPosition(offsetData,this.m_segments, this.m_segPagesSizes);
			} else {
				return offsetData;
			}
		}

		/// <summary>
		/// Determines the segments storage page based on byte count offset
		/// </summary>
		/// <param name="offset">Segments total offset in bytes from the beginning of the segments array</param>
		/// <param name="dataPages"></param>
		/// <param name="dataPageSizes"></param>
		/// <returns>Readable position containing the storage page id and offset within that page</returns>
		private int calcReadPosition(int offset, sbyte[][] dataPages, int[] dataPageSizes)
		{
			int readPosition = -1;
			int tmpPage = -1;
			int calcOffset = 0;
			for (int i = 0; i < dataPages.Length; i++) {
				calcOffset += dataPageSizes[i];
				// Picks the first page whose cumulative used size is past the offset. Example:
				// used sizes 100 and 80 with offset 130 give page 1 and local offset 30.
				if (offset < calcOffset) {
					tmpPage = i;
					break;
				}
			}
			// -1 from the base lookup and offsets beyond all used data both return -1.
			if (tmpPage >=0 && offset >= 0) {
				readPosition = (tmpPage << 24) | (offset - (calcOffset - dataPageSizes[tmpPage])) & 0x00FFFFFF;
			} else {
				readPosition = -1;
			}
			return readPosition;
		}

		/// <summary>
		/// A navigation block goes to the page position that calcSegWritePosition reserves for it;
		/// map blocks keep the base behaviour.
		/// </summary>
		public override int prepareSegmentBlock(bool isRendering, int segOffset, int segSize) {
			if (isRendering) {
				return base.prepareSegmentBlock(isRendering, segOffset, segSize);
			}
			return calcSegWritePosition(segOffset, segSize, true);
		}

		// returns writePosition
		/// <summary>
		/// Calculates position starting from the offset of the segment within the segment block.
		/// </summary>
		/// <param name="segOffset">The offset of the segment.</param>
		/// <param name="segSize">The size of the segment.</param>
		/// <param name="updatePageSize">Whether the used size of the page is increased by the segment size</param>
		/// <returns></returns>
		public virtual int calcSegWritePosition(int segOffset, int segSize, bool updatePageSize) {
			return calcWritePosition(m_segments, m_segPagesSizes, segOffset, segSize, updatePageSize);
		}
		
		/// <summary>
		/// Calculates position starting from the offset of the segment within the segment block.
		/// </summary>
		/// <param name="Offset">The offset of the data</param>
		private int calcWritePosition(sbyte[][] dataPages, int[] dataPageSizes, int Offset, int size, bool updatePageSize) {
			int tmpPage = -1;
			// An empty first page means no data has been written yet, so writing starts there.
			if (dataPageSizes[0] == 0) {
				tmpPage = 0;
			} else {
				// Only the last non-empty page is tried; if the record does not fit there, the
				// next page is used, and if there is none, -1 is returned.
				for(int I=dataPages.Length-1; I>=0; I--) {
					if (dataPageSizes[I] > 0) {
						if (size <= dataPages[I].Length - dataPageSizes[I]) {
							tmpPage = I;
							break;
						} else if (I < dataPages.Length - 1) { 
							tmpPage = I + 1;
						}
						break;
					}
				}
			}

			int writePosition = -1;
			if (tmpPage >= 0) {
				writePosition = tmpPage << 24 | dataPageSizes[tmpPage] & 0x00FFFFFF;
				if (updatePageSize) {
					// Reserves the space so the next call appends after this record.
					dataPageSizes[tmpPage] +=  size;
				}
			} else {
				writePosition = -1;
			}
			return writePosition;
		}
	}
}
