/*
 * Keeps route segments, rendering segments and sound blobs in three paged byte stores that share
 * one temporary file manager, while the base repository holds the quad tree, names, shields and
 * segment index tables. A segment's location is packed into one int: the top bit selects the
 * rendering store, bits 16 to 30 hold the block number and the low 16 bits an offset inside that
 * block. Writers call prepareSegmentBlock, fill the block, then commitSegmentBlock; readers map an
 * ID with calcSegReadPosition and split the result with getSegmentBlock and getSegmentOffset. init
 * must run before initArrays, which may shrink the planned sizes to fit a maximum.
 */
using System;
using System.Runtime.CompilerServices;
using bambino.common.app;
using bambino.common.repository;
using bambino.common.util;

namespace bambino.repository
{
    public class PagedBinaryRepository : ABinaryRepository
    {
        // These are used in combination with the segPosition ...
        private const int MASK_IS_RENDER = unchecked((int) 0x80000000); // Highest bit
        /// <summary>
        /// Fifteen bits of block number, so block numbers from 0 to 32767 fit.
        /// </summary>
        private const int MASK_BLOCK = unchecked((int) 0x7FFF0000); // Mid bits
        /// <summary>
        /// Offset inside a block, from 0 to 65535.
        /// </summary>
        private const int MASK_SEG_INDEX = 0x0000FFFF; // Lowest bits
        private const int SHIFT_BLOCK = 16;

        public PagedByteArray m_segments;
        public PagedByteArray m_segRender;
        public PagedByteArray m_sounds;

        ITmpFileManager m_tmpFileManager;

        private int m_repositoryMaxSize;

        // So as to not touch rest of the application original sizes are preserved
        private int m_plannedSizeOfQuadTree;
        private int m_planedSizeOfSegments;
        private int m_planedNumOfSegments;
        private int m_planedSizeOfSegmentsRendering;
        private int m_planedNumOfSegmentsRendering;
        private int m_planedSizeOfNamesLookup;
        private int m_planedSizeOfNames;
        private int m_planedSizeOfShields;
        private int m_planedSizeOfSounds;

        /**
   * Constructor
   */
        public PagedBinaryRepository(ITmpFileManager tmpFileManager)
        {
            m_tmpFileManager = tmpFileManager;
            // Each store gets its own name but all share the temporary file manager, which clear()
            // resets for all of them together.
            m_segments = new PagedByteArray(500, "segment", m_tmpFileManager);
            m_segments.initGarbageCollector(10, 4, 4000);

            m_segRender = new PagedByteArray(500, "render", m_tmpFileManager);
            m_segRender.initGarbageCollector(3, 2, 2000);

            m_sounds = new PagedByteArray(256, "sound", m_tmpFileManager);
            m_sounds.initGarbageCollector(3, 1, 10000);

            // Starts the tables as BinaryRepository does; the temporary files are left alone.
            base.clear(true);
        }

        /// <summary>
        /// Only records the limits; initArrays reads them, so scaling takes effect only if this
        /// runs first.
        /// </summary>
        public override void init(int repositoryMaxSize, bool limitRepositorySize)
        {
            m_repositoryMaxSize = repositoryMaxSize;
            m_limitRepositorySize = limitRepositorySize;
        }

        public override void initArrays(int sizeOfQuadTree, int sizeOfSegments, int numOfSegments,
            int sizeOfRenderingSegments, int numOfRenderingSegments, int sizeOfNamesLookup, int sizeOfNames,
            int sizeOfShields, int sizeOfSounds, int numberOfTrafficEvents, int numberOfSpeedCamEvents,
            int numberOfSounds)
        {

            // The unscaled inputs are kept so copyFrom can replay initArrays with exactly the same
            // arguments and get the same scaling.
            m_plannedSizeOfQuadTree = sizeOfQuadTree;
            m_planedSizeOfSegments = sizeOfSegments;
            m_planedNumOfSegments = numOfSegments;
            m_planedSizeOfSegmentsRendering = sizeOfRenderingSegments;
            m_planedNumOfSegmentsRendering = numOfRenderingSegments;
            m_planedSizeOfNamesLookup = sizeOfNamesLookup;
            m_planedSizeOfNames = sizeOfNames;
            m_planedSizeOfShields = sizeOfShields;
            m_planedSizeOfSounds = sizeOfSounds;

            if (m_limitRepositorySize)
            {
                // Each segment and rendering index entry is counted as 4 bytes, matching the int
                // index arrays.
                int totalSize = sizeOfQuadTree + (4 * numOfSegments) + sizeOfSegments + (4 * numOfRenderingSegments)
                                + sizeOfRenderingSegments + sizeOfNamesLookup + sizeOfNames + sizeOfShields +
                                sizeOfSounds;

                if (totalSize > m_repositoryMaxSize)
                {
                    // Each share is in thousandths of the total and rounded up by one when
                    // nonzero, so no nonzero table scales to zero; e.g. quad tree 200000 of total
                    // 1000000 gives 200, then 201, and with a maximum of 500000 the scaled size is
                    // 500000*201/1000 = 100500.
                    int ratioQuad = sizeOfQuadTree*1000/totalSize;
                    ratioQuad = ratioQuad > 0 ? (ratioQuad + 1) : 0;

                    int ratioNumSeg = 4*numOfSegments*1000/totalSize;
                    ratioNumSeg = ratioNumSeg > 0 ? (ratioNumSeg + 1) : 0;

                    int ratioNumRender = 4*numOfRenderingSegments*1000/totalSize;
                    ratioNumRender = ratioNumRender > 0 ? (ratioNumRender + 1) : 0;

                    int ratioSegRender = sizeOfRenderingSegments*1000/totalSize;
                    ratioSegRender = ratioSegRender > 0 ? (ratioSegRender + 1) : 0;

                    int ratioSizeNames = sizeOfNames*1000/totalSize;
                    ratioSizeNames = ratioSizeNames > 0 ? (ratioSizeNames + 1) : 0;

                    int ratioNamesLookup = sizeOfNamesLookup*1000/totalSize;
                    ratioNamesLookup = ratioNamesLookup > 0 ? (ratioNamesLookup + 1) : 0;

                    int ratioSizeShields = sizeOfShields*1000/totalSize;
                    ratioSizeShields = ratioSizeShields > 0 ? (ratioSizeShields + 1) : 0;

                    // The sounds share is not rounded up.
                    int ratioSounds = sizeOfSounds*1000/totalSize;

                    int scaledSizeOfQuadTree = (m_repositoryMaxSize*ratioQuad)/1000;
                    // Index shares are byte counts, so dividing by 4 turns them back into entry
                    // counts.
                    numOfSegments = (m_repositoryMaxSize*ratioNumSeg)/1000/4;
                    numOfRenderingSegments = (m_repositoryMaxSize*ratioNumRender)/1000/4;
                    sizeOfRenderingSegments = (m_repositoryMaxSize*ratioSegRender)/1000;
                    sizeOfNames = (m_repositoryMaxSize*ratioSizeNames)/1000;
                    sizeOfNamesLookup = (m_repositoryMaxSize*ratioNamesLookup)/1000;
                    sizeOfShields = (m_repositoryMaxSize*ratioSizeShields)/1000;
                    sizeOfSounds = (m_repositoryMaxSize*ratioSounds)/1000;

                    // Segment data gets whatever remains of the maximum, so the scaled parts add
                    // up exactly to it and absorb the extra from the rounded-up shares.
                    sizeOfSegments = m_repositoryMaxSize - scaledSizeOfQuadTree - (4*numOfSegments) - (4*numOfRenderingSegments)
                                     - sizeOfRenderingSegments - sizeOfNames - sizeOfNamesLookup - sizeOfShields -
                                     sizeOfSounds;
                    sizeOfQuadTree = scaledSizeOfQuadTree;
                }
            }

            // The quad tree
            m_quadTree.alloc(sizeOfQuadTree);

            // Allocate segment storage
            m_actualSizeOfSegments = sizeOfSegments + 1;
            m_actualSizeOfSegmentsRender = sizeOfRenderingSegments;

            // Allocate the index for segments, we need to allocate one more and set the
            // array of -1 out of bounds values
            if (m_segmentIndex.Length <= numOfSegments)
            {
                // Index arrays only grow and are one entry longer than the count, so IDs up to
                // numOfSegments are valid; every entry is then reset to -1 so no position from
                // earlier data survives.
                m_segmentIndex = new int[numOfSegments + 1];
            }
            for (int i = 0; i < m_segmentIndex.Length; i ++)
            {
                m_segmentIndex[i] = -1;
            }

            if (m_segmentIndexRendering.Length < numOfRenderingSegments)
            {
                m_segmentIndexRendering = new int[numOfRenderingSegments + 1];
            }
            for (int i = 0; i < m_segmentIndexRendering.Length; i ++)
            {
                m_segmentIndexRendering[i] = -1;
            }

            // The names
            if (m_namesLookup.Length < sizeOfNamesLookup)
            {
                // Name and shield buffers are reused when big enough and never shrink.
                m_namesLookup = new sbyte[sizeOfNamesLookup + 1];
            }

            if (m_names.Length < sizeOfNames)
            {
                m_names = new sbyte[sizeOfNames + 1];
            }

            // The shields
            if (m_shieldsData.Length < sizeOfShields)
            {
                m_shieldsData = new sbyte[sizeOfShields + 1];
            }

            // The sounds
            m_maxSizeOfSounds = sizeOfSounds + 1;

            // The traffic data
            resetTrafficTable(numberOfTrafficEvents);
            resetSpeedCamTable(numberOfSpeedCamEvents);
        }

        /// <summary>
        /// Holds this instance's lock for the whole copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override void copyFrom(IRepository repository)
        {
            // The cast throws if the source is not a PagedBinaryRepository.
            PagedBinaryRepository rep = (PagedBinaryRepository) repository;
            // Sizes tables from the source's planned values and this instance's own limits; the
            // Array.Copy calls below throw if that makes the index arrays shorter than the
            // source's.
            initArrays(rep.m_plannedSizeOfQuadTree, rep.m_planedSizeOfSegments, rep.m_planedNumOfSegments,
                rep.m_planedSizeOfSegmentsRendering, rep.m_planedNumOfSegmentsRendering, rep.m_planedSizeOfNamesLookup,
                rep.m_planedSizeOfNames, rep.m_planedSizeOfShields, rep.m_planedSizeOfSounds,
                rep.m_trafficEventsTable.Length, rep.m_speedCamEventsTable.Length, rep.m_sounds.getNumBlocks());
            base.copyFrom(repository);

            m_segments.copyFrom(rep.m_segments);
            m_segRender.copyFrom(rep.m_segRender);
            m_sounds.copyFrom(rep.m_sounds);

            Array.Copy(rep.m_segmentIndex, 0, m_segmentIndex, 0, rep.m_segmentIndex.Length);
            Array.Copy(rep.m_segmentIndexRendering, 0, m_segmentIndexRendering, 0, rep.m_segmentIndexRendering.Length);
        }

        /// <summary>
        /// Returns a packed position, or -1 when there is no route data, the ID is out of range, or
        /// its entry is unset. A negative ID is looked up as its absolute value; e.g. with
        /// m_renderSegmentMinID 1000, ID -1005 becomes 1005 and reads rendering index 5.
        /// </summary>
        public override int calcSegReadPosition(int segID)
        {
            int segPosition = -1;
            DevUtil.ASSERT(segID != 0);

            if ((m_hasRouteData) && (segID != 0))
            {
                if (segID < 0)
                {
                    segID = -segID;
                }

                if (segID < m_renderSegmentMinID)
                {
                    // Normal segment
                    if ((segID < m_segmentIndex.Length) && (m_segmentIndex[segID] != -1))
                    {
                        segPosition = m_segmentIndex[segID];
                    }
                }
                else
                {
                    // Rendering segment
                    int index = (segID - m_renderSegmentMinID);
                    if ((index < m_segmentIndexRendering.Length) && (m_segmentIndexRendering[index] != -1))
                    {
                        segPosition = m_segmentIndexRendering[index];
                    }
                }
            }

            return segPosition;
        }

        public override sbyte[] getSegmentBlock(int segPosition)
        {
            sbyte[] result = null;

            // E.g. 0x80030010 is a rendering segment in block 3 at offset 16.
            int block = (segPosition & PagedBinaryRepository.MASK_BLOCK) >> PagedBinaryRepository.SHIFT_BLOCK;

            if ((segPosition & PagedBinaryRepository.MASK_IS_RENDER) == 0)
            {
                result = m_segments.getBlock(block);
            }
            else
            {
                result = m_segRender.getBlock(block);
            }

            DevUtil.ASSERT(result != null);

            // Every segment read also runs the collectors of all three stores.
            m_segments.runGC();
            m_segRender.runGC();
            m_sounds.runGC();

            return result;
        }

        public override int getSegmentOffset(int readPosition)
        {
            return readPosition & PagedBinaryRepository.MASK_SEG_INDEX;
        }

        /// <summary>
        /// Returns a position with offset 0 in a newly allocated block, or -1 when segSize is not
        /// positive; e.g. rendering block 5 gives 0x80000000 + 0x50000 = 0x80050000, the sign bit
        /// marking rendering.
        /// </summary>
        public override int prepareSegmentBlock(bool isRender, int segOffset, int segSize)
        {
            int segPosition = -1;

            if (segSize > 0)
            {
                if (isRender)
                {
                    int block = m_segRender.allocateNewBlock(segSize);
                    segPosition = PagedBinaryRepository.MASK_IS_RENDER + (block << PagedBinaryRepository.SHIFT_BLOCK);
                }
                else
                {
                    int block = m_segments.allocateNewBlock(segSize);
                    segPosition = (block << PagedBinaryRepository.SHIFT_BLOCK);
                }
            }

            return segPosition;
        }

        public override void commitSegmentBlock(int segmentPosition)
        {
            // -1 from a failed or empty prepare is ignored, so callers can pass it through
            // unchanged.
            if (segmentPosition != -1)
            {
                if ((segmentPosition & PagedBinaryRepository.MASK_IS_RENDER) != 0)
                {
                    m_segRender.commitNewBlock(
                        ((segmentPosition & PagedBinaryRepository.MASK_BLOCK) >> PagedBinaryRepository.SHIFT_BLOCK), true);
                }
                else
                {
                    m_segments.commitNewBlock(
                        ((segmentPosition & PagedBinaryRepository.MASK_BLOCK) >> PagedBinaryRepository.SHIFT_BLOCK), true);
                }
            }
        }

        /// <summary>
        /// With initTables false only the temporary files are reset before the base clear; the
        /// constructor calls base.clear directly, so this reset is not reached during construction.
        /// </summary>
        public override void clear(bool initTables)
        {
            if (initTables)
            {
                if (m_segments != null)
                {
                    m_segments.clear();
                }
                if (m_segRender != null)
                {
                    m_segRender.clear();
                }
                if (m_sounds != null)
                {
                    m_sounds.clear();
                }
            }

            if (m_tmpFileManager != null)
            {
                m_tmpFileManager.reset();
            }

            base.clear(initTables);
        }

        /// <summary>
        /// E.g. local write position 10, global offset 1000, block offset 990 gives 20.
        /// </summary>
        public override int calcSegPosition(int globalOffset, int segBlockOffset, int localWritePosition)
        {
            return (localWritePosition + globalOffset - segBlockOffset);
        }

        public override int getNumSounds()
        {
            return m_sounds.getNumBlocks();
        }

        /// <summary>
        /// Runs the same collectors as a segment read before returning the sound block.
        /// </summary>
        public override sbyte[] getSoundBLOB(int sound)
        {
            m_segments.runGC();
            m_segRender.runGC();
            m_sounds.runGC();

            return m_sounds.getBlock(sound);
        }

        /// <summary>
        /// Returns the block buffer to fill in place, or null when the store cannot allocate.
        /// </summary>
        public override sbyte[] prepareSoundBlock(int index, int size)
        {
            int block = m_sounds.allocateNewBlock(size, index);

            if (block != -1)
            {
                return m_sounds.getBlock(block);
            }
            else
            {
                return null;
            }
        }

        public override void commitSoundBlock(int iSound, sbyte[] sound)
        {
            m_sounds.commitNewBlock(iSound, false);
        }

        /// <summary>
        /// Mark and sweep: every sound block is tagged, those referenced by the lookup are
        /// untagged, and all still tagged are deleted. The lookup is read as pairs whose second
        /// value is the sound index; e.g. numOfSoundsLookup 6 reads entries 1, 3 and 5.
        /// </summary>
        public override void freeUnusedSounds(short numOfSoundsLookup, short maxSoundIndex, short[] t_name2SoundID)
        {
            // Set all flags to true
            int numBlocks = m_sounds.getNumBlocks();
            for (int i = 0; i < numBlocks; i++)
            {
                m_sounds.setTag(i, true);
            }

            // Clear tags for those used
            for (int i = 0; i < numOfSoundsLookup; i += 2)
            {
                int iSound = t_name2SoundID[i + 1];
                // Indexes past the stored blocks are skipped so setTag is only called on existing
                // blocks.
                if (iSound < numBlocks)
                {
                    m_sounds.setTag(iSound, false);
                }
            }

            // Free the rest
            for (int i = 0; i < numBlocks; i++)
            {
                if (m_sounds.getTag(i))
                {
                    m_sounds.delete(i);
                }
            }
        }
    }
}
