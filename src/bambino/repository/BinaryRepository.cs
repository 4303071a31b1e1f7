using System;
using System.Runtime.CompilerServices;
using bambino.common;
using bambino.common.util;
using bambino.common.repository;

namespace bambino.repository {

	/// <inheritdoc/>
	public class BinaryRepository : ABinaryRepository {

		/// <summary>
		/// Segment storage as pages; this class keeps a single page at index 0 and reads page 255
		/// as the rendering buffer.
		/// </summary>
		public sbyte[][] m_segments;
		public sbyte[] m_segmentsRendering;
		public sbyte[][] m_soundBLOB;

		private int m_repositoryMaxSize;               // maximal size of the repository
  
		// values on planned surface and with which the tables were allocated
		private int m_plannedSizeOfQuadTree;       // maximal size of the QT table
		private int m_planedSizeOfSegments;             // total size of all segments (uncompressed)
		private int m_planedNumOfSegments;              // Number of segments (without rendering segments)
		private int m_planedSizeOfSegmentsRendering;    // total size of name rendering segments
		private int m_planedNumOfSegmentsRendering;     // Number of rendering segments
		private int m_planedSizeOfNamesLookup;          // size of lookup table for names (uncompressed)
		private int m_planedSizeOfNames;                // total size of lookup table for names  
		private int m_planedSizeOfShields;              // total size ofcompressed shield data
		private int m_planedSizeOfSounds;               // total size of compressed sound data

		/// <inheritdoc/>
		public BinaryRepository()
		{
			// Starts every table at length zero so the length checks in initArrays always allocate
			// on first use.
			clear(true);
		}
		
		/// <inheritdoc/>
		public override void init(int repositoryMaxSize, bool limitRepositorySize)
		{
			this.m_repositoryMaxSize = repositoryMaxSize;
            this.m_limitRepositorySize = limitRepositorySize;
		}

		/// <inheritdoc/>
		public override void initArrays(int sizeOfQuadTree, int sizeOfSegments, int numOfSegments,
                int sizeOfRenderingSegments, int numOfRenderingSegments, int sizeOfNamesLookup, int sizeOfNames, int sizeOfShields, int sizeOfSounds, 
                int numberOfTrafficEvents, int numberOfSpeedCamEvents, int numberOfSounds)
		{
			m_plannedSizeOfQuadTree = sizeOfQuadTree;
			m_planedSizeOfSegments = sizeOfSegments;
			m_planedNumOfSegments = numOfSegments;
			m_planedSizeOfSegmentsRendering = sizeOfRenderingSegments;
			m_planedNumOfSegmentsRendering = numOfRenderingSegments;
			m_planedSizeOfNamesLookup = sizeOfNamesLookup;
			m_planedSizeOfNames = sizeOfNames;			
			m_planedSizeOfShields = sizeOfShields;
			m_planedSizeOfSounds = sizeOfSounds;

          // When the limit is off, the tables are sized exactly as requested and the budget is
          // ignored.
          if (m_limitRepositorySize)
          {
              // Each segment costs 4 bytes of index plus its data, hence the 4 * counts. Example:
              // QT 100, 10 segments, 500 bytes of segments and nothing else gives 100 + 40 + 500 =
              // 640.
              int relativeSize = sizeOfQuadTree + 4 * numOfSegments + sizeOfSegments + 4 * numOfRenderingSegments + sizeOfRenderingSegments + sizeOfNamesLookup + sizeOfNames + sizeOfShields + sizeOfSounds;

              // if the requested to allocate table size is greater than last allowed then use relative  
              // share of each of the storage tables
              if (relativeSize > m_repositoryMaxSize)
              {
                  // calculate share of each table out of the entire table size
                  int percentageSizeOfQuadTree = sizeOfQuadTree * 1000 / relativeSize;
                  // Adding one per mille to a nonzero share rounds up, so a small table whose
                  // share truncates to a low value is never starved; zero shares stay zero.
                  percentageSizeOfQuadTree = percentageSizeOfQuadTree > 0 ? percentageSizeOfQuadTree + 1 : 0;
                  int percentageNumOfSegments = (numOfSegments * 4) * 1000 / relativeSize;
                  percentageNumOfSegments = percentageNumOfSegments > 0 ? percentageNumOfSegments + 1 : 0;
                  int percentageNumOfRenderingSegments = (numOfRenderingSegments * 4) * 1000 / relativeSize;
                  percentageNumOfRenderingSegments = percentageNumOfRenderingSegments > 0 ? percentageNumOfRenderingSegments + 1 : 0;
                  int percentageSizeOfRenderingSegments = sizeOfRenderingSegments * 1000 / relativeSize;
                  percentageSizeOfRenderingSegments = percentageSizeOfRenderingSegments > 0 ? percentageSizeOfRenderingSegments + 1 : 0;
                  int percentageSizeOfNames = sizeOfNames * 1000 / relativeSize;
                  percentageSizeOfNames = percentageSizeOfNames > 0 ? percentageSizeOfNames + 1 : 0;
                  int percentageSizeOfNamesLookup = sizeOfNamesLookup * 1000 / relativeSize;
                  percentageSizeOfNamesLookup = percentageSizeOfNamesLookup > 0 ? percentageSizeOfNamesLookup + 1 : 0;
                  int percentageSizeOfShields = sizeOfShields * 1000 / relativeSize;
                  percentageSizeOfShields = percentageSizeOfShields > 0 ? percentageSizeOfShields + 1 : 0;
                  // Sounds get no round-up, unlike the other shares.
                  int percentageSizeOfSounds = sizeOfSounds * 1000 / relativeSize;

                  // calculate the allowed and final sizes of the tables
                  int maxSizeQT = m_repositoryMaxSize * percentageSizeOfQuadTree / 1000;
                  // Dividing by 4 turns the index byte budget back into a count. Example: budget
                  // 320 and share 63 give 320 * 63 / 1000 / 4 = 5 segments.
                  numOfSegments = m_repositoryMaxSize * percentageNumOfSegments / 1000 / 4;
                  numOfRenderingSegments = m_repositoryMaxSize * percentageNumOfRenderingSegments / 1000 / 4;
                  sizeOfRenderingSegments = m_repositoryMaxSize * percentageSizeOfRenderingSegments / 1000;
                  sizeOfNames = m_repositoryMaxSize * percentageSizeOfNames / 1000;
                  sizeOfNamesLookup = m_repositoryMaxSize * percentageSizeOfNamesLookup / 1000;
                  sizeOfShields = m_repositoryMaxSize * percentageSizeOfShields / 1000;
                  sizeOfSounds = m_repositoryMaxSize * percentageSizeOfSounds / 1000;

                  // If there are numeric rounding errors then they will be resolved by adding the difference
                  // to the main segments table size. This check is not really necessary as the table size is
                  // used only as a generous limit and not as the exact table size.
                  sizeOfSegments = m_repositoryMaxSize - maxSizeQT - 4 * numOfSegments - 4 * numOfRenderingSegments - sizeOfRenderingSegments - sizeOfNames - sizeOfNamesLookup - sizeOfShields - sizeOfSounds;
                  sizeOfQuadTree = maxSizeQT;

              }
          }

			// The quad tree gets its capped share when the budget applies.
			m_quadTree.alloc(sizeOfQuadTree);

			// there are all kinds of out of range testing during getNextSegment
			// make sure that following is true by allocating enough for the worst case
			// only the new table with the offsets need to be to exact size
			this.m_actualSizeOfSegments = sizeOfSegments + 1;
			// Buffers only ever grow; a smaller request reuses the existing array, so stale bytes
			// past the new size may remain.
			if(m_segments.Length == 0 || m_segments[0].Length < sizeOfSegments) {
				m_segments = RectangularArrays.ReturnRectangularSbyteArray(1, this.m_actualSizeOfSegments);
			}
	
			if(m_segmentIndex.Length <= numOfSegments) {
				// The extra slot lets segment IDs run from 1 to numOfSegments inclusive.
				m_segmentIndex = new int[numOfSegments + 1];
			}
			// Clears the whole array, including any slots left from an earlier larger allocation,
			// so -1 always means not loaded.
			for(int i = 0; i < m_segmentIndex.Length; i++)
				m_segmentIndex[i] = -1;

			// Allocate memory for and reset index to rendering segments
			if(m_segmentIndexRendering.Length < numOfRenderingSegments) {
				m_segmentIndexRendering = new int[numOfRenderingSegments + 1];
			}
            for (int j = 0; j < m_segmentIndexRendering.Length; j++)
				m_segmentIndexRendering[j] = -1;

			// Allocate memory for rendering segments
			m_actualSizeOfSegmentsRender = sizeOfRenderingSegments;
			if(m_segmentsRendering.Length < m_actualSizeOfSegmentsRender) {
				m_segmentsRendering = new sbyte[m_actualSizeOfSegmentsRender];
			}

			// Allocate memory for name lookup
			if(m_namesLookup.Length < sizeOfNamesLookup) {
				m_namesLookup = new sbyte[sizeOfNamesLookup + 1];
			}

			// Allocate memory for name blocks
			if(m_names.Length < sizeOfNames) {
				m_names = new sbyte[sizeOfNames + 1];
			}

			// Allocate memory for shields
			if(m_shieldsData.Length < sizeOfShields) {
				m_shieldsData = new sbyte[sizeOfShields + 1];
			}

			// Allocate memory for sounds
			m_soundBLOB = new sbyte[numberOfSounds][];
			m_maxSizeOfSounds = sizeOfSounds + 1;

			// Event tables are sized from the counts passed in, not from the planned sizes.
			resetTrafficTable(numberOfTrafficEvents);
			resetSpeedCamTable(numberOfSpeedCamEvents);
		}

		/// <inheritdoc/>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public override void copyFrom(IRepository repository) {
       
			// The source must be a BinaryRepository, otherwise the cast throws
			// InvalidCastException.
			BinaryRepository source = (BinaryRepository)repository;
			// Reallocates from the source's planned (uncapped) sizes, so both repositories pass
			// through the same budget capping and end up with compatible table sizes.
			initArrays(source.m_plannedSizeOfQuadTree, source.m_planedSizeOfSegments, source.m_planedNumOfSegments,
				source.m_planedSizeOfSegmentsRendering, source.m_planedNumOfSegmentsRendering,
				source.m_planedSizeOfNamesLookup, source.m_planedSizeOfNames, source.m_planedSizeOfShields, source.m_planedSizeOfSounds,
				source.m_trafficEventsTable.Length, source.m_speedCamEventsTable.Length, source.m_soundBLOB.Length);

			base.copyFrom(repository);

			// Copies page 0 only; the destination page must be at least as long as the source page
			// or Array.Copy throws.
			System.Array.Copy(source.m_segments[0], 0, m_segments[0], 0, source.m_segments[0].Length);
			m_soundBLOB = new sbyte[source.m_soundBLOB.Length][];
			// Copies references only, so both repositories share the same sound byte arrays.
			System.Array.Copy(source.m_soundBLOB, 0, m_soundBLOB, 0, source.m_soundBLOB.Length);

			System.Array.Copy(source.m_segmentIndex, 0, m_segmentIndex, 0, source.m_segmentIndex.Length);
			System.Array.Copy(source.m_segmentIndexRendering, 0, m_segmentIndexRendering,
				0, source.m_segmentIndexRendering.Length);
			System.Array.Copy(source.m_segmentsRendering, 0, m_segmentsRendering, 0, source.m_segmentsRendering.Length);
		}

		// returns readPosition or -1 if not found
		/// <inheritdoc/>
		public override int calcSegReadPosition(int segID) {
			int res = -1;
			// ID 0 is reserved; slot 0 of the index is never read.
			DevUtil.ASSERT(segID != 0);
			if (m_hasRouteData) {

				// if it's a negative segment ID then make it positive
				if(segID < 0) {
					// The sign of an ID carries no storage meaning; both directions map to the
					// same entry.
					segID = -segID;
				}

				// normal segments have relatively low ID
				if(segID < m_renderSegmentMinID) {
					if(segID > 0 && segID < this.m_segmentIndex.Length && m_segmentIndex[segID] != -1) {
						// Keeps the low 24 bits; the high byte, the page, is 0 here.
						res = m_segmentIndex[segID] & 0x00FFFFFF;
					}
				} else if(segID < (m_renderSegmentMinID + m_segmentIndexRendering.Length) && m_segmentIndexRendering[segID - m_renderSegmentMinID] != -1) {
                    // rendering segments have relatively high ID. We encode the segment position in such a way that we 
					// are able to use the same API (readPosition) to access them and the normal segments
					int msb = 255;                             // a non zero value
					int lsb = m_segmentIndexRendering[segID - m_renderSegmentMinID]; // the offset 
					// Page byte 255 marks the rendering buffer. Example: offset 0x10 gives
					// 0xFF000010, which getSegmentBlock maps back to m_segmentsRendering.
					res = (msb << 24) + (lsb & 0x00FFFFFF);	// OR the flag will msb and msb with offset
				}
			}

			return res;
		}

		/// <inheritdoc/>
		public override sbyte[] getSegmentBlock(int readPosition)
		{
			// Masking after the arithmetic shift removes the sign extension, giving 0..255 for
			// negative positions too.
			int blockID = ((readPosition & unchecked((int)0xFF000000)) >> 24) & 0x000000FF;
			// extract the segment block ID to elect for rendering or normal route segments
					
			return (blockID == 255) ? this.m_segmentsRendering : this.m_segments[blockID];
		}

		/// <inheritdoc/>
		public override int getSegmentOffset(int readPosition)
		{
			return readPosition & 0x00FFFFFF;
		}

		/// <inheritdoc/>
		public override int prepareSegmentBlock(bool isRendering, int segOffset, int segSize)
		{
			int res = -1;
			if(segSize != 0) {
				res = segOffset & 0x00FFFFFF;
				if(isRendering) {
					// 0x80000000 + 0x7f000000 is 0xFF000000, the same page-255 rendering mark that
					// calcSegReadPosition produces.
					res = unchecked((int)0x80000000 + 0x7f000000 | res);
				}
			}
			return res;
		}

		/// <inheritdoc/>
        public override void commitSegmentBlock(int segmentPosition)
        {
        }

		/// <inheritdoc/>
        public override void clear(bool initTables)
		{
			if (initTables) {
				// Zero-length tables are used instead of null, so length checks in callers stay
				// valid.
				m_segments = new sbyte[0][];
				m_segmentsRendering = new sbyte[0];
				m_soundBLOB = new sbyte[0][];
			}
			base.clear(initTables);
		}

		/// <inheritdoc/>
		public override int calcSegPosition(int globalOffset, int segBlockOffset, int localWritePosition)
		{
			// Single-page storage: the global offset is already the read position.
			return globalOffset;
		}

		/// <inheritdoc/>
		public override void freeUnusedSounds(short numOfSoundsLookup, short maxSoundIndex, short[] t_name2SoundID) {
			sbyte[][] srcSounds = m_soundBLOB;
			// Sized so that every index up to maxSoundIndex fits; sounds not named in the lookup
			// are left null and can be collected.
			sbyte[][] dstSounds = new sbyte[maxSoundIndex+1][];

			// consolidate sounds SoundID table
            for (int i = 0; i < numOfSoundsLookup; i += 2) {
                int soundIndex = t_name2SoundID[i + 1];
				// Indexes beyond the old table are left null rather than throwing.
				if (soundIndex < srcSounds.Length){
					dstSounds[soundIndex] = srcSounds[soundIndex];
				}
			}
			m_soundBLOB = dstSounds;
		}

		/// <inheritdoc/>
		public override int getNumSounds() {
			return m_soundBLOB.Length;
		}

		/// <inheritdoc/>
		public override sbyte[] getSoundBLOB(int sound) {
			return m_soundBLOB[sound];
		}

		/// <inheritdoc/>
		public override sbyte[] prepareSoundBlock(int index, int size) {
			return new sbyte[size];
		}

		/// <inheritdoc/>
		public override void commitSoundBlock(int iSound, sbyte[] sound) {
			// Throws if iSound is outside the count passed to initArrays.
			m_soundBLOB[iSound] = sound;
		}
	}
}
