/*
 * Stores a route that arrives as typed big-endian binary buffers and decodes road geometry, links,
 * traffic and speed-camera events from it on demand. putData hands each buffer to a parser. The
 * route header must come first, because it sets the scale shifts and destination links that later
 * decoding needs and calls initArrays to size storage. Segment chunks then append quad-tree bytes,
 * segment blobs, names, shields, events and sounds, while subclasses own the blob storage behind
 * the abstract block methods. clear(true) must run before parsing, since it creates the list model
 * the traffic methods lock on. Spatial queries walk the quad tree into a ClipDataQuadTree.
 */
using System;
using bambino.common.repository;
using bambino.common.util;
using com.sun.lwuit.list;
#nullable enable

namespace bambino.repository;

/// <summary>
/// Every segment read starts the same way: calcSegReadPosition turns an ID into a position, or -1
/// when the segment is absent, and getSegmentBlock and getSegmentOffset then give the byte array
/// and the start offset of that segment's record. A navigation record holds x and y (3 bytes each),
/// an info byte, a 2-byte names offset, a 2-byte point count, delta points, optional z-levels and
/// then two direction blocks. A render record has no names offset and packs two visual-type bits
/// into the point count.
/// </summary>
public abstract class ABinaryRepository : IRepository
{
    private const bool PRINT_DEBUG_INFO = false;

    /// <summary>
    /// These are passed as the isRender argument of prepareSegmentBlock, so true selects the render
    /// blob and false the navigation blob.
    /// </summary>
    public const bool SEG_TYPE_RENDER = true;
    public const bool SEG_TYPE_NAVIGATION = false;
    /// <summary>
    /// Marks an empty slot in m_segmentIndex and m_vPolyIndexing for the getLast*ID scans, and
    /// tells getSound that a name has no sound.
    /// </summary>
    public const int INVALID_OFFSET = -1;

    /// <summary>
    /// These are bits of the optional additional-info byte in a name record, read by fillSegNames.
    /// A set AI_SHIELD bit means a 2-byte shield offset follows, and a set AI_SUFFIX bit means a
    /// one-byte suffix follows.
    /// </summary>
    private const int AI_SHIELD = 0x01;
    private const int AI_SUFFIX = 0x02;

    /// <summary>
    /// These are bits of the per-segment flag word that addSegmentToClip writes when
    /// clip.m_fillFlags is 1. The low nibble holds the road type, 0x10 and 0x20 say whether the
    /// first or last point lies inside the query box, and 0x40 and 0x80 mark visual types 4 and 5
    /// or 6. fillLink tests the same 0x40 and 0x80 bits against the high byte of a render segment's
    /// point count.
    /// </summary>
    public const int CLIP_MASK_ROAD_TYPE = 0x0F;
    public const int CLIP_MASK_FIRST_POINT_IN = 0x10;
    public const int CLIP_MASK_LAST_POINT_IN = 0x20;
    public const int CLIP_MASK_VT_ROUNDABOUT = 0x40;
    public const int CLIP_MASK_VT_CONNECTOR = 0x80;

    /// <summary>
    /// These two are the blob capacities that the size-limit check in putSegData compares chunk
    /// ends against. Only that check reads them here.
    /// </summary>
    public int m_actualSizeOfSegments;
    public int m_actualSizeOfSegmentsRender;
    /// <summary>
    /// Caps the bytes that appendSoundData stores from one chunk. The cap is checked before each
    /// sound is added, so the last sound accepted may push the total past it.
    /// </summary>
    public int m_maxSizeOfSounds;
    /// <summary>
    /// Holds the serialized quad tree. putSegData writes it at offsets given by descriptors, and
    /// findQuadGroup, addSegmentGroups and dumpQuadTree read it.
    /// </summary>
    public ChunkedByteArray m_quadTree;
    /// <summary>
    /// Maps a navigation segment ID to the position that calcSegPosition returned for it. Rendering
    /// entries are indexed by ID minus m_renderSegmentMinID.
    /// </summary>
    public int[] m_segmentIndex;
    public int[] m_segmentIndexRendering;
    public int[] m_vPolyIndexing;
    public sbyte[] m_vPolyData;
    /// <summary>
    /// Each entry packs a POI start index in bits 16 and up with a quad-tree leaf ID in the low 16
    /// bits. A trailing sentinel holds the total count, so each leaf's count is the gap to the next
    /// entry.
    /// </summary>
    public int[] m_vPoiRef;
    public long[] m_vPoiData;
    public sbyte[] m_namesLookup;
    public sbyte[] m_names;
    public sbyte[] m_shieldsData;
    /// <summary>
    /// Holds pairs of (name offset, sound index): even positions hold name offsets into m_names and
    /// odd positions hold sound indices, as getSound and updateSoundMetadata read them.
    /// </summary>
    public short[] m_name2SoundID;
    private int m_soundDataVer;
    public TrafficEvent[] m_trafficEventsTable;
    /// <summary>
    /// Counts the filled entries of m_trafficEventsTable. The table may be longer, and only indices
    /// below this count are read by the lookups and the model rebuilds.
    /// </summary>
    private int m_nextTrafficIndexToBuild;
    private int m_trafficDataVer;
    /// <summary>
    /// Holds the live list of traffic events not yet passed. Every change is made under a lock on
    /// this object, so it must exist (see clear) before any traffic method runs.
    /// </summary>
    private DefaultListModel? m_currentTrafficEvents;
    /// <summary>
    /// Holds the distance to destination at the last model update. Int32.MaxValue means no update
    /// yet, so every newly appended event qualifies for the list.
    /// </summary>
    private int m_lastTrafficUpdateDistToDest = Int32.MaxValue;
    /// <summary>
    /// Holds a millisecond timestamp on the DateTime tick scale, not the Unix epoch, set by
    /// setTrafficUpdateTime.
    /// </summary>
    private long m_trafficUpdateTime;
    public SpeedCamEvent[] m_speedCamEventsTable;
    private int m_nextSpeedCamIndexToBuild;
    private int m_speedCamDataVer;
    /// <summary>
    /// Holds the header's first 32-bit word, stored whole. No bit of it is tested here.
    /// </summary>
    internal int m_flags;
    private int m_refPointLon;
    private int m_refPointLat;
    private int m_projBase;
    /// <summary>
    /// These are shift counts of 0 to 15 taken from one header byte. A raw 16-bit distance or time
    /// is shifted left by them, so the wire values trade precision for range.
    /// </summary>
    private int m_distanceFactor;
    private int m_timeFactor;
    /// <summary>
    /// Link IDs are signed 16-bit values: a negative ID is the same segment read in its reverse
    /// direction, which selects the second direction block in fillLink.
    /// </summary>
    private int m_originLinkID;
    private int m_originPositionOnSegment;
    private int m_destLinkID1;
    private int m_destLinkID2;
    private int m_destPositionOnLink1;
    private int m_destPositionOnLink2;
    /// <summary>
    /// These come from the header byte after the destination positions. m_destinationSide is a
    /// 2-bit value that getDriverDestinationSide mirrors for reverse links.
    /// </summary>
    private bool m_isRightDrivingSide;
    private int m_destinationSide;

    /// <summary>
    /// Set only by a successful route header and reset by clear. Every other buffer type is refused
    /// with -4 until it is set.
    /// </summary>
    public bool m_hasRouteData;

    private bool m_hasFullRoute;

    /// <summary>
    /// When true, putSegData rejects, with -6, any chunk that would write past the current array or
    /// blob sizes. When false, no bounds check is made.
    /// </summary>
    public bool m_limitRepositorySize;

    /// <summary>
    /// Segment IDs below this value are navigation segments and IDs at or above it are render
    /// segments. Every decoder uses this split to choose the record layout.
    /// </summary>
    public short m_renderSegmentMinID;

    /// <summary>
    /// These hold the root tile of the quad tree. Children are split at midpoints by
    /// calculateTileBox.
    /// </summary>
    public int m_quadTreeX1;

    public int m_quadTreeY1;

    public int m_quadTreeX2;

    public int m_quadTreeY2;

    /// <summary>
    /// Sets the per-level stack size reserved in the clip data. Node levels in the tree are 4-bit
    /// fields, so the depth is expected to cover them.
    /// </summary>
    public sbyte m_quadTreeDepth;

    /// <summary>
    /// This hook must allocate or resize storage from the header sizes. It runs once per header,
    /// after every size field has been read.
    /// </summary>
    public abstract void initArrays(int sizeOfQuadTree, int sizeOfSegments, int numOfSegments, int sizeOfRenderingSegments, int numOfRenderingSegments,
        int sizeOfNamesLookup, int sizeOfNames, int sizeOfShields, int sizeOfSounds, int numberOfTrafficEvents, int numberOfSpeedCamEvents, int numberOfSounds);

    /// <summary>
    /// These three, used together, turn a segment ID into a byte array and the offset where its
    /// record starts. A position of -1 means the segment is absent.
    /// </summary>
    public abstract sbyte[] getSegmentBlock(int readPosition);

    public abstract int getSegmentOffset(int readPosition);

    public abstract int calcSegReadPosition(int segID);

    /// <summary>
    /// Converts a segment's 3-byte offset within a chunk blob, plus the blob's global offset and
    /// the block index returned by prepareSegmentBlock, into the value stored in the segment index.
    /// </summary>
    public abstract int calcSegPosition(int globalOffset, int segBlockOffset, int localWritePosition);

    public abstract sbyte[]? getSoundBLOB(int iSound);

    public abstract int getNumSounds();

    /// <summary>
    /// Reserves space for one blob of segSize bytes starting at the global offset segOffset. The
    /// index it returns is handed to getSegmentBlock and getSegmentOffset for copying, then to
    /// commitSegmentBlock, even when it is -1.
    /// </summary>
    public abstract int prepareSegmentBlock(bool isRender, int segOffset, int segSize);

    public abstract void commitSegmentBlock(int segmentPosition);

    public abstract sbyte[] prepareSoundBlock(int iSound, int size);

    public abstract void commitSoundBlock(int iSound, sbyte[] sound);

    /// <summary>
    /// Receives the new name-to-sound table, its record count and the highest sound index it
    /// references, before the table replaces m_name2SoundID.
    /// </summary>
    public abstract void freeUnusedSounds(short numOfSoundsLookup, short maxSoundIndex, short[] t_name2SoundID);

    public abstract void init(int repositoryMaxSize, bool limitRepositorySize);

    /// <summary>
    /// Dispatches on buffer type. Type 1 is the route header, 2 a segment chunk, 3 polygon data and
    /// 4 POI data, and any other type returns -2. The return codes from the parsers are 1 for
    /// success, -4 when no header is loaded yet, -5 for a second header and -6 when a chunk does
    /// not fit.
    /// </summary>
    public int putData(int type, sbyte[] buffer)
    {
        int rc = -1;

        switch (type)
        {
            case 1:
                rc = this.putRouteHeaderData(buffer);
                break;
            case 2:
                rc = this.putSegData(buffer);
                break;
            case 3:
                rc = this.putVPolyData(buffer);
                break;
            case 4:
                rc = this.putVPoiData(buffer);
                break;
            default:
                rc = -2;
                break;
        }

        return rc;
    }

    /// <summary>
    /// Parses the fixed 93-byte header: flags, reference point, projection base, the shift byte,
    /// origin and destination links with positions, the side byte, storage sizes, counts, the
    /// traffic time offset, the quad-tree box, depth and sound sizes. The variable name-to-sound
    /// table follows. All values are big-endian and read at fixed positions, so a field's width
    /// cannot change without changing every later field.
    /// </summary>
    private int putRouteHeaderData(sbyte[] buffer)
    {
        int rc = -1;
        int iProcessingOffset = 0;

        // A header is accepted only once. A new route needs clear to reset m_hasRouteData first.
        if (!this.m_hasRouteData)
        {
            int b0 = buffer[iProcessingOffset++] & 0xFF;
            int b1 = buffer[iProcessingOffset++] & 0xFF;
            int b2 = buffer[iProcessingOffset++] & 0xFF;
            int b3 = buffer[iProcessingOffset++] & 0xFF;

            // Bytes are combined high byte first. A first byte of 0x80 or more gives a negative
            // int, so 32-bit fields are signed.
            this.m_flags = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_refPointLon = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_refPointLat = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_projBase = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            // The high nibble is the distance shift and the low nibble is the time shift. For byte
            // 0x31, distances shift by 3 and times by 1, so a raw distance of 100 decodes as 800.
            // The mask drops the sign bits that shifting a negative sbyte brings in.
            sbyte distTimeFactor = buffer[iProcessingOffset++];

            this.m_distanceFactor = (distTimeFactor >> 4) & 0x0F;
            this.m_timeFactor = distTimeFactor & 0x0F;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            // The short cast makes the ID signed: bytes 0xFF 0xFE give -2, a reverse-direction
            // link.
            this.m_originLinkID = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_originPositionOnSegment = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            // Only b0 << 8 is cast to short here, but since its low byte is zero, adding b1 gives
            // the same signed result as casting the sum. For example, 0xFF and 0xFE give -256 +
            // 254 = -2.
            this.m_destLinkID1 = (short)(b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_destPositionOnLink1 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            this.m_destLinkID2 = (short)(b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_destPositionOnLink2 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            // Bit 0 is the driving side and bits 1 and 2 are the destination side. For example,
            // 0x05 gives side 2 with right-hand driving.
            sbyte destSideAndTrafficSystem = buffer[iProcessingOffset++];

            this.m_destinationSide = (destSideAndTrafficSystem >> 1) & 0x3;
            this.m_isRightDrivingSide = (destSideAndTrafficSystem & 0x1) != 0;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfSegments = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int numOfSegments = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfRenderingSegments = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            // The render index in putSegData is rebased by this value, so render segment ID
            // m_renderSegmentMinID lands in slot 0.
            this.m_renderSegmentMinID = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int numOfRenderingSegments = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfNamesLookup = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfNames = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfShields = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int numberOfTrafficEvents = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            int numberOfSpeedCamEvents = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            // The offset is in seconds before now, and setTrafficUpdateTime turns it into an
            // absolute millisecond time.
            int nTrafficUpdateTimeOffset = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            setTrafficUpdateTime(nTrafficUpdateTimeOffset);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            // The box is sent as Y1, X1, Y2, X2, in that order.
            this.m_quadTreeY1 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_quadTreeX1 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_quadTreeY2 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            this.m_quadTreeX2 = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            // The depth is kept as a signed byte. It sizes the search stack that findQuadGroup and
            // dumpQuadTree reserve.
            this.m_quadTreeDepth = buffer[iProcessingOffset++];

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfQuadTree = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            short numberOfSounds = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            int sizeOfSounds = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            // The length is in bytes, so shifting right by 1 gives the number of 16-bit entries.
            // An 8-byte table holds 4 entries, that is two (name, sound) pairs.
            short name2SoundLen = (short)((b0 << 8) + b1);
            short numOfSoundLookupRecords = (short)(name2SoundLen >> 1);

            this.m_name2SoundID = new short[numOfSoundLookupRecords];
            for (int i = 0; i < numOfSoundLookupRecords; i++)
            {
                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                this.m_name2SoundID[i] = (short)((b0 << 8) + b1);
            }

            // Sizing happens only after the whole header is read, so initArrays sees every count,
            // and the name-to-sound table is already in place when it runs.
            this.initArrays(sizeOfQuadTree, sizeOfSegments, numOfSegments, sizeOfRenderingSegments, numOfRenderingSegments,
                          sizeOfNamesLookup, sizeOfNames, sizeOfShields, sizeOfSounds, numberOfTrafficEvents, numberOfSpeedCamEvents, numberOfSounds);

            // A fresh header makes all three data versions 0 until the setters report newer data.
            this.m_trafficDataVer = this.m_speedCamDataVer = this.m_soundDataVer = 0;

            this.m_hasRouteData = true;

            rc = 1;
        }
        else
        {
            // A second header is refused without reading the buffer, and the loaded route is kept.
            rc = -5;
        }
        return rc;
    }

    /// <summary>
    /// Parses a standalone name-to-sound table and returns the number of bytes used, which is 4
    /// plus 2 per entry. The first 16-bit value is only stepped over, and the byte length after it
    /// sets the entry count.
    /// </summary>
    public virtual int updateSoundMetadata(sbyte[] buffer, int offset)
    {
        int startOffset = offset;

        int b0 = buffer[offset++] & 0xFF;
        int b1 = buffer[offset++] & 0xFF;

        b0 = buffer[offset++] & 0xFF;
        b1 = buffer[offset++] & 0xFF;

        short name2SoundLen = (short)((b0 << 8) + b1);
        short numOfSoundLookupRecords = (short)(name2SoundLen >> 1);
        // Tracks the largest sound index in the table so that freeUnusedSounds can tell which
        // stored sounds are still referenced.
        short maxSoundIndex = -1;

        short[] t_name2SoundID = new short[numOfSoundLookupRecords];
        for (int i = 0; i < numOfSoundLookupRecords; i++)
        {
            b0 = buffer[offset++] & 0xFF;
            b1 = buffer[offset++] & 0xFF;
            t_name2SoundID[i] = (short)((b0 << 8) + b1);
            // Only odd positions hold sound indices, so only they count toward the maximum. For
            // entries [10, 3, 42, 7] the maximum is 7.
            if ((i & 0x01) == 0x01 && maxSoundIndex < t_name2SoundID[i])
            {
                maxSoundIndex = t_name2SoundID[i];
            }
        }

        // The old sounds are released while m_name2SoundID still holds the previous table. Only
        // then is the new table swapped in, so getSound never sees the new table before storage
        // has been trimmed.
        this.freeUnusedSounds(numOfSoundLookupRecords, maxSoundIndex, t_name2SoundID);

        this.m_name2SoundID = t_name2SoundID;

        return (offset - startOffset);
    }

    /// <summary>
    /// Subtracts the age from the current local time in milliseconds. An offset of 90 gives a time
    /// 90000 ms before now.
    /// </summary>
    public void setTrafficUpdateTime(int trafficUpdateTimeOffset)
    {
        this.m_trafficUpdateTime = (System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond) - (trafficUpdateTimeOffset * 1000);
    }

    /// <summary>
    /// Returns the shared model itself. Callers see later additions and removals, which happen
    /// under a lock on this object.
    /// </summary>
    public virtual ListModel getCurrentTrafficEventsModel()
    {
        return this.m_currentTrafficEvents;
    }

    /// <summary>
    /// Trims events the driver has passed. An event has been passed once its end distance to
    /// destination is greater than the current distance.
    /// </summary>
    public virtual void updateCurrentTrafficEventsModel(int distToDest)
    {
        lock (this.m_currentTrafficEvents)
        {
            // Nothing is removed when the distance has not decreased, for example after moving
            // away from the destination. The stored distance is still updated below.
            if (distToDest < this.m_lastTrafficUpdateDistToDest)
            {
                /* remove old traffic items */
                for (int i = 0; i < this.m_currentTrafficEvents.getSize(); i++)
                {
                    TrafficEvent current = (TrafficEvent)this.m_currentTrafficEvents.getItemAt(i);
                    if (current.m_endDistToDest <= distToDest)
                    {
                        break;
                    }
                    // Removal only trims from the head and stops at the first event that still
                    // lies ahead, so it relies on passed events coming first. With distance 5000
                    // and end distances 6000, 5500, 3000, the first two go and the third stays.
                    // i-- makes up for the shift that removal causes.
                    m_currentTrafficEvents.removeItem(i);
                    i--;
                }
            }
            this.m_lastTrafficUpdateDistToDest = distToDest;
        }
    }

    /// <summary>
    /// Rebuilds the list from the table in table order, with the same test that appendTrafficChunk
    /// uses.
    /// </summary>
    public virtual void resetCurrentTrafficEventsModel(int disToDest)
    {
        lock (this.m_currentTrafficEvents)
        {
            this.m_currentTrafficEvents.removeAll();

            for (int i = 0; i < this.m_nextTrafficIndexToBuild; i++)
            {
                TrafficEvent current = this.m_trafficEventsTable[i];
                // An event is kept only while the current distance is strictly greater than its
                // end distance, meaning its end still lies ahead.
                if (disToDest > current.m_endDistToDest)
                {
                    m_currentTrafficEvents.addItem(current);
                }
            }
            this.m_lastTrafficUpdateDistToDest = disToDest;
        }
    }

    /// <summary>
    /// Prepares the table to receive a fresh set of events from index 0.
    /// </summary>
    public void resetTrafficTable(int numberOfTrafficEvents)
    {
        this.m_nextTrafficIndexToBuild = 0;

        // A larger table is reallocated with new entries, while a table big enough is reused and
        // reset. An oversized table keeps its length, and appendTrafficChunk may fill all of it.
        if (this.m_trafficEventsTable.Length < numberOfTrafficEvents)
        {
            this.m_trafficEventsTable = new TrafficEvent[numberOfTrafficEvents];
            for (int i = 0; i < this.m_trafficEventsTable.Length; i++)
            {
                this.m_trafficEventsTable[i] = new TrafficEvent();
            }
        }
        else
        {
            for (int i = 0; i < this.m_trafficEventsTable.Length; i++)
            {
                this.m_trafficEventsTable[i].reset();
            }
        }

        // The list is emptied and the distance is set back to MaxValue, so every event appended
        // next is listed.
        lock (this.m_currentTrafficEvents)
        {
            this.m_currentTrafficEvents.removeAll();
            this.m_lastTrafficUpdateDistToDest = Int32.MaxValue;
        }
    }

    /// <summary>
    /// Works like resetTrafficTable, but no list model depends on the speed-camera table.
    /// </summary>
    public void resetSpeedCamTable(int numberOfSpeedCamEvents)
    {
        this.m_nextSpeedCamIndexToBuild = 0;

        if (this.m_speedCamEventsTable.Length < numberOfSpeedCamEvents)
        {
            this.m_speedCamEventsTable = new SpeedCamEvent[numberOfSpeedCamEvents];
            for (int i = 0; i < this.m_speedCamEventsTable.Length; i++)
            {
                this.m_speedCamEventsTable[i] = new SpeedCamEvent();
            }
        }
        else
        {
            for (int i = 0; i < this.m_speedCamEventsTable.Length; i++)
            {
                this.m_speedCamEventsTable[i].reset();
            }
        }
    }

    /// <summary>
    /// A segment chunk has a 43-byte header, quad-tree descriptors of 4 bytes each, and the
    /// quad-tree bytes. Then come 3-byte segment offsets for navigation and render segments, the
    /// navigation blob, the render blob, names lookup, names, shields, traffic, speed cameras and
    /// sounds. The offset table is placed before the blobs but is decoded last, because
    /// calcSegPosition needs the block indices that prepareSegmentBlock returns. The method returns
    /// 1, -4 without a header, or -6 when the limit check fails, in which case nothing is written.
    /// </summary>
    private int putSegData(sbyte[] buffer)
    {
        int rc = 1;
        int iProcessingOffset = 0;

        int b0;
        int b1;
        int b2;
        int b3;

        short nSegmentsStart = -1;
        short nSegments = 0;
        short nSegmentsRenderingStart = -1;
        short nSegmentsRendering = 0;
        int OffsetNavBlb = 0;
        int nNavBlb = 0;
        int OffsetMapBlb = 0;
        int nMapBlb = 0;
        int OffsetNames = 0;
        int nNames = 0;
        int OffsetNameLookup = 0;
        int nNameLookup = 0;
        int OffsetShields = 0;
        int nShields = 0;
        int nTraffic = 0;
        int nSpeedCam = 0;
        int nSounds = 0;
        // Header fields are read in wire order. The start indices and blob offsets say where this
        // chunk's data goes in repository-wide storage.
        if (m_hasRouteData)
        {
            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nSegmentsStart = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nSegments = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nSegmentsRenderingStart = (short)((b0 << 8) + b1);
            // A start of 0xFFFF, which is -1 as a short, means the chunk carries no render
            // segments and is left unrebased. Otherwise, with m_renderSegmentMinID 500, a start of
            // 520 becomes slot 20.
            if (nSegmentsRenderingStart != -1)
            {
                nSegmentsRenderingStart -= m_renderSegmentMinID;
            }

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nSegmentsRendering = (short)((b0 << 8) + b1);

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            OffsetNavBlb = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nNavBlb = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            OffsetMapBlb = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nMapBlb = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            OffsetNames = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nNames = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            OffsetNameLookup = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nNameLookup = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            OffsetShields = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nShields = (b0 << 8) + b1;

            // The traffic and speed-camera sizes are 4-byte fields, of which only the low two
            // bytes are used. All four bytes are still read to stay aligned.
            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            nTraffic = (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;
            b2 = buffer[iProcessingOffset++] & 0xFF;
            b3 = buffer[iProcessingOffset++] & 0xFF;

            nSpeedCam = (b2 << 8) + b3;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nSounds = (b0 << 8) + b1;

            // The descriptor count is a signed byte, so only counts from 0 to 127 run the loops
            // below.
            sbyte segQuadCount = buffer[iProcessingOffset++];
            int quadVarSizeOffset = iProcessingOffset;

            int quadTreeSizeNeeded = 0;

            // The first pass only measures. It finds the highest end offset any descriptor writes,
            // so the size check can reject the chunk before anything is copied. For descriptors
            // (16, 8) and (4, 4), 24 bytes are needed.
            for (int i = 0; i < segQuadCount; i++)
            {
                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                b2 = buffer[iProcessingOffset++] & 0xFF;
                int destOffset = (b0 << 16) + (b1 << 8) + b2;

                int sizeToCopy = buffer[iProcessingOffset++] & 0xFF;

                if (quadTreeSizeNeeded < destOffset + sizeToCopy)
                {
                    quadTreeSizeNeeded = destOffset + sizeToCopy;
                }
            }

            // Each check compares this chunk's end against current capacity. Any one overflow
            // refuses the whole chunk with -6 and leaves the repository unchanged.
            if (this.m_limitRepositorySize)
            {
                if (quadTreeSizeNeeded > this.m_quadTree.size()
                            || nSegmentsStart + nSegments > this.m_segmentIndex.Length
                            || nSegmentsRenderingStart + nSegmentsRendering > this.m_segmentIndexRendering.Length
                            || OffsetNavBlb + nNavBlb > this.m_actualSizeOfSegments
                            || OffsetMapBlb + nMapBlb > this.m_actualSizeOfSegmentsRender
                            || OffsetNames + nNames > this.m_names.Length
                            || OffsetNameLookup + nNameLookup > this.m_namesLookup.Length
                            || OffsetShields + nShields > this.m_shieldsData.Length)
                {
                    rc = -6;
                }
            }

            // The second pass uses two cursors. quadVarSizeOffset re-reads the descriptors while
            // iProcessingOffset advances through the concatenated payload, so payload bytes are
            // taken in descriptor order.
            if (rc != -6)
            {
                int iQuadIdx;
                for (iQuadIdx = 0; iQuadIdx < segQuadCount; iQuadIdx++)
                {
                    // Each descriptor gives a 3-byte destination offset and a one-byte length, at
                    // most 255 bytes per run.
                    b0 = buffer[quadVarSizeOffset++] & 0xFF;
                    b1 = buffer[quadVarSizeOffset++] & 0xFF;
                    b2 = buffer[quadVarSizeOffset++] & 0xFF;
                    int destOffset = (b0 << 16) + (b1 << 8) + b2;

                    int sizeToCopy = buffer[quadVarSizeOffset++] & 0xFF;

                    int destEnd = destOffset + sizeToCopy;

                    for (int destIdx = destOffset; destIdx < destEnd; destIdx++)
                    {
                        this.m_quadTree.set(destIdx, buffer[iProcessingOffset++]);
                    }
                }

                // Remembers where the segment offset table starts and jumps past its 3 bytes per
                // segment to reach the blobs. The loops at the end come back to this point.
                quadVarSizeOffset = iProcessingOffset;
                iProcessingOffset += nSegments * 3;
                iProcessingOffset += nSegmentsRendering * 3;

                // The navigation blob is reserved, copied and committed even when it is empty. The
                // copy is skipped when the size is 0 or no block could be reserved, while the read
                // cursor still advances by the stated size.
                int segmentDataIdx = prepareSegmentBlock(SEG_TYPE_NAVIGATION, OffsetNavBlb, nNavBlb);

                if (nNavBlb > 0 && segmentDataIdx != -1)
                {
                    int destOffset = getSegmentOffset(segmentDataIdx);
                    sbyte[] segBlockBlob = getSegmentBlock(segmentDataIdx);
                    Array.Copy(buffer, iProcessingOffset, segBlockBlob, destOffset, nNavBlb);
                }
                iProcessingOffset += nNavBlb;
                // Commit always runs with whatever prepare returned, including -1.
                commitSegmentBlock(segmentDataIdx);

                int mapBlbIndex = prepareSegmentBlock(SEG_TYPE_RENDER, OffsetMapBlb, nMapBlb);
                if (nMapBlb > 0 && mapBlbIndex != -1)
                {
                    int destOffset = getSegmentOffset(mapBlbIndex);
                    sbyte[] mapBLOBArray = getSegmentBlock(mapBlbIndex);
                    Array.Copy(buffer, iProcessingOffset, mapBLOBArray, destOffset, nMapBlb);
                }
                iProcessingOffset += nMapBlb;
                commitSegmentBlock(mapBlbIndex);

                // Names lookup, names and shields are copied straight into the shared arrays at
                // the offsets the chunk gives. A zero size leaves the cursor in place.
                if (nNameLookup > 0)
                {
                    Array.Copy(buffer, iProcessingOffset, this.m_namesLookup, OffsetNameLookup, nNameLookup);
                    iProcessingOffset += nNameLookup;
                }

                if (nNames > 0)
                {
                    Array.Copy(buffer, iProcessingOffset, this.m_names, OffsetNames, nNames);
                    iProcessingOffset += nNames;
                }

                if (nShields > 0)
                {
                    Array.Copy(buffer, iProcessingOffset, this.m_shieldsData, OffsetShields, nShields);
                    iProcessingOffset += nShields;
                }

                if (nTraffic > 0)
                {
                    this.appendTrafficChunk(buffer, iProcessingOffset, nTraffic);
                    iProcessingOffset += nTraffic;
                }

                if (nSpeedCam > 0)
                {
                    this.appendSpeedCamChunk(buffer, iProcessingOffset, nSpeedCam);
                    iProcessingOffset += nSpeedCam;
                }

                // The sound section's byte length is not in the header. appendSoundData returns
                // the offset after the last sound record instead.
                if (nSounds > 0)
                {
                    iProcessingOffset = this.appendSoundData(buffer, iProcessingOffset, nSounds);
                }

                // Segment ID 0 is never available (see isSegmentAvailable). A chunk that starts at
                // 0 therefore has its offsets stored from slot 1.
                if (nSegmentsStart == 0)
                {
                    nSegmentsStart = 1;
                }

                // The cursor goes back to the offset table saved earlier. Each 3-byte entry is a
                // segment's offset within this chunk's blob, turned into a stored position
                // together with the blob offset and block index.
                iProcessingOffset = quadVarSizeOffset;
                for (iQuadIdx = 0; iQuadIdx < nSegments; iQuadIdx++)
                {
                    b0 = buffer[iProcessingOffset++] & 0xFF;
                    b1 = buffer[iProcessingOffset++] & 0xFF;
                    b2 = buffer[iProcessingOffset++] & 0xFF;
                    int offset = (b0 << 16) + (b1 << 8) + b2;

                    this.m_segmentIndex[nSegmentsStart + iQuadIdx] = calcSegPosition(offset, OffsetNavBlb, segmentDataIdx);
                }

                for (iQuadIdx = 0; iQuadIdx < nSegmentsRendering; iQuadIdx++)
                {
                    b0 = buffer[iProcessingOffset++] & 0xFF;
                    b1 = buffer[iProcessingOffset++] & 0xFF;
                    b2 = buffer[iProcessingOffset++] & 0xFF;
                    int offset = (b0 << 16) + (b1 << 8) + b2;

                    // Render slots use the rebased start, so the slot is the segment ID minus
                    // m_renderSegmentMinID.
                    this.m_segmentIndexRendering[nSegmentsRenderingStart + iQuadIdx] = calcSegPosition(offset, OffsetMapBlb, mapBlbIndex);
                }
            }
        }
        else
        {
            rc = -4;
        }

        return rc;
    }

    private int putVPolyData(sbyte[] buffer)
    {
        return -4;
    }

    /// <summary>
    /// Parses POI data, which replaces any earlier POI data: a 4-byte header of two counts, 4-byte
    /// leaf references and 8-byte POI records. Returns 1, or -4 before a header.
    /// </summary>
    private int putVPoiData(sbyte[] buffer)
    {
        int rc = 1;
        int iProcessingOffset = 0;

        int b0;
        int b1;
        int b2;
        int nVPoiRef = 0;
        int nVPoiData = 0;

        if (m_hasRouteData)
        {
            /* Read the variable length header */
            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nVPoiRef = (b0 << 8) + b1;

            b0 = buffer[iProcessingOffset++] & 0xFF;
            b1 = buffer[iProcessingOffset++] & 0xFF;

            nVPoiData = (b0 << 8) + b1;

            // One extra slot holds a sentinel, so every real entry has a successor to measure its
            // POI count from.
            this.m_vPoiRef = new int[nVPoiRef + 1];

            // Each reference is a 16-bit leaf ID and a 16-bit value that, shifted right by 3,
            // gives the index of the leaf's first POI. The index is capped at the POI count.
            for (int i = 0; i < nVPoiRef; i++)
            {
                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                int refIndex = (b0 << 8) + b1;

                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                // For example, a raw value of 40 gives index 5.
                int refOffset = ((b0 << 8) + b1) >> 3;
                if (refOffset > nVPoiData)
                {
                    refOffset = nVPoiData;
                }

                this.m_vPoiRef[i] = (refOffset << 16) | refIndex;
            }

            // The sentinel carries the total count with leaf bits 0. For refs (leaf 7 at 2, leaf 9
            // at 5) and 8 POIs the array is [0x20007, 0x50009, 0x80000], so leaf 7 owns POIs 2 to
            // 4.
            this.m_vPoiRef[nVPoiRef] = nVPoiData << (16);

            // Each POI is a 3-byte X, a 3-byte Y and a 2-byte sound reference, packed into one
            // long as sound << 48, X << 24 and Y. The 24-bit coordinates are never negative.
            this.m_vPoiData = new long[nVPoiData];

            for (int i = 0; i < nVPoiData; i++)
            {
                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                b2 = buffer[iProcessingOffset++] & 0xFF;
                long refCoordX = ((b0 << 16) | (b1 << 8) | b2);

                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                b2 = buffer[iProcessingOffset++] & 0xFF;
                long refCoordY = ((b0 << 16) | (b1 << 8) | b2);

                b0 = buffer[iProcessingOffset++] & 0xFF;
                b1 = buffer[iProcessingOffset++] & 0xFF;
                long sndRef = ((b0 << 8) | b1);

                this.m_vPoiData[i] = ((sndRef << 48) | (refCoordX << 24) | refCoordY);
            }
        }
        else
        {
            rc = -4;
        }

        return rc;
    }

    /// <summary>
    /// Reads numSounds records, each a 2-byte sound index, a 4-byte size and then that many payload
    /// bytes.
    /// </summary>
    public virtual int appendSoundData(sbyte[] buffer, int dataOffset, int numSounds)
    {
        int b0, b1, b2, b3;
        int sndSize = 0;
        for (int i = 0; i < numSounds; i++)
        {
            b0 = buffer[dataOffset++] & 0xFF;
            b1 = buffer[dataOffset++] & 0xFF;
            int iSound = (b0 << 8) + b1;

            b0 = buffer[dataOffset++] & 0xFF;
            b1 = buffer[dataOffset++] & 0xFF;
            b2 = buffer[dataOffset++] & 0xFF;
            b3 = buffer[dataOffset++] & 0xFF;
            int iSoundSize = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            // A payload is stored only when its size is positive, the cap has not yet been reached
            // and prepareSoundBlock supplies a buffer. With a cap of 1000, sounds of 800 and 600
            // are both kept, and a third is skipped.
            if (iSoundSize > 0 && sndSize < m_maxSizeOfSounds)
            {
                sbyte[] wavData = this.prepareSoundBlock(iSound, iSoundSize);
                if (wavData != null)
                {
                    sndSize += iSoundSize;

                    Array.Copy(buffer, dataOffset, wavData, 0, iSoundSize);

                    this.commitSoundBlock(iSound, wavData);
                }
            }
            // The cursor moves past every payload whether or not it was stored, so the next record
            // still lines up.
            dataOffset += iSoundSize;
        }
        return dataOffset;
    }

    /// <summary>
    /// Appends traffic records after those already built, so several chunks can fill one table.
    /// Each record has a 2-byte ID, 2-byte first and last links, 2-byte start and end distances, a
    /// type byte, a length-prefixed description, 2-byte flags, delay and total delay, and a 4-byte
    /// severity.
    /// </summary>
    public void appendTrafficChunk(sbyte[] srcBuff, int readOffset, int length)
    {
        int maxOffset = readOffset + length;
        // Parsing stops when the chunk is used up or the table is full. Records past capacity are
        // dropped.
        while (readOffset < maxOffset && this.m_nextTrafficIndexToBuild < this.m_trafficEventsTable.Length)
        {
            int b0, b1;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_eventID = (b0 << 8) + b1;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_firstLinkID = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_lastLinkID = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            // Distances are scaled by the header's distance shift, so the header must be parsed
            // before any traffic.
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_startDistToDest = ((b0 << 8) + b1) << this.m_distanceFactor;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_endDistToDest = ((b0 << 8) + b1) << this.m_distanceFactor;

            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_type = srcBuff[readOffset++] & 0xFF;
            // The description has a variable length. calcComplexUtfLen measures how far to advance
            // past it.
            char[] trafficDescription = TextUtil.getComplexUtf(srcBuff, readOffset, 0, true);

            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_description = new String(trafficDescription);
            readOffset += TextUtil.calcComplexUtfLen(srcBuff, readOffset);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_flags = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_delay = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_totalDelay = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            int b2 = srcBuff[readOffset++] & 0xFF;
            int b3 = srcBuff[readOffset++] & 0xFF;
            this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_severity = (b0 << 24) + (b1 << 16) + (b2 << 8) + b3;

            // A new event is listed only if it ends before the last update distance. On a fresh
            // table that distance is MaxValue, so all events are listed.
            lock (this.m_currentTrafficEvents)
            {
                if (this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild].m_endDistToDest < this.m_lastTrafficUpdateDistToDest)
                {
                    this.m_currentTrafficEvents.addItem(this.m_trafficEventsTable[this.m_nextTrafficIndexToBuild]);
                }
            }

            this.m_nextTrafficIndexToBuild++;
        }
    }

    /// <summary>
    /// Appends fixed 12-byte camera records: a 2-byte ID, 2-byte link, 2-byte scaled distance,
    /// 2-byte unscaled range, a speed-limit byte, a type byte and a 2-byte provider. The binary
    /// searches below need the records in order of decreasing distance to destination.
    /// </summary>
    public void appendSpeedCamChunk(sbyte[] srcBuff, int readOffset, int length)
    {
        int maxOffset = readOffset + length;
        while (readOffset < maxOffset && this.m_nextSpeedCamIndexToBuild < this.m_speedCamEventsTable.Length)
        {
            int b0, b1;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_eventID = (b0 << 8) + b1;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_linkID = (short)((b0 << 8) + b1);

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_distToDest = ((b0 << 8) + b1) << this.m_distanceFactor;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_range = ((b0 << 8) + b1);

            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_speedLimit = srcBuff[readOffset++] & 0xFF;

            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_eventType = srcBuff[readOffset++] & 0xFF;

            b0 = srcBuff[readOffset++] & 0xFF;
            b1 = srcBuff[readOffset++] & 0xFF;
            this.m_speedCamEventsTable[this.m_nextSpeedCamIndexToBuild].m_providerID = (b0 << 8) + b1;

            this.m_nextSpeedCamIndexToBuild++;
        }
    }

    /// <summary>
    /// ID 0 is never available. Negative IDs are passed on unchanged, unlike fillSegment, which
    /// takes the absolute value.
    /// </summary>
    public virtual bool isSegmentAvailable(int segID)
    {
        return (segID != 0) && (this.calcSegReadPosition(segID) != -1);
    }

    /// <summary>
    /// Decodes geometry into a reusable Segment. It returns 0 for a null segment, -3 when the
    /// segment is absent, and 1 on success. Both directions share the geometry, so a negative ID is
    /// read as its absolute value.
    /// </summary>
    public int fillSegment(int segID, Segment emptySeg)
    {
        int rc = -1;

        if (emptySeg == null)
        {
            return 0;
        }

        if (segID < 0)
        {
            segID = -segID;
        }

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] segBuff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            emptySeg.reset();

            emptySeg.m_rID = segID;
            emptySeg.m_repository = this;

            // This split decides whether a names offset is present and whether the point count
            // carries visual-type bits.
            emptySeg.m_typeNavigation = segID < this.m_renderSegmentMinID;

            int x = 0;
            int y = 0;

            int b0 = segBuff[readOffset++] & 0xFF;
            int b1 = segBuff[readOffset++] & 0xFF;
            int b2 = segBuff[readOffset++] & 0xFF;
            x = (b0 << 16) + (b1 << 8) + b2;

            b0 = segBuff[readOffset++] & 0xFF;
            b1 = segBuff[readOffset++] & 0xFF;
            b2 = segBuff[readOffset++] & 0xFF;
            y = (b0 << 16) + (b1 << 8) + b2;

            // In the info byte, bit 0 says z-levels follow, bits 1 to 3 are the road type and bits
            // 4 to 7 the visual type. The masks remove the sign bits that shifting an sbyte brings
            // in.
            sbyte info = segBuff[readOffset++];

            bool bZLevels = (info & 0x01) != 0;
            emptySeg.m_roadType = (sbyte)((info >> 1) & 0x07);
            emptySeg.m_visualType = (sbyte)((info >> 4) & 0x0F);

            if (emptySeg.m_typeNavigation)
            {
                b0 = segBuff[readOffset++] & 0xFF;
                b1 = segBuff[readOffset++] & 0xFF;
                emptySeg.m_namesOffset = (short)((b0 << 8) + b1);
            }
            else
            {
                emptySeg.m_namesOffset = -1;
            }

            b0 = segBuff[readOffset++] & 0xFF;
            b1 = segBuff[readOffset++] & 0xFF;

            // The stored count is the number of points minus 1. Bytes 0x00 0x03 give 4 points, and
            // in a render segment 0xC1 0x00 gives 0x0100 + 1 = 257.
            if (!emptySeg.m_typeNavigation)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }
            int nPoints = (b0 << 8) + b1 + 1;

            emptySeg.m_nPoints = nPoints;
            // Point arrays only ever grow. Entries past m_nPoints keep values from earlier
            // segments.
            if (emptySeg.m_nPoints > emptySeg.m_xPoints.Length)
            {
                emptySeg.m_xPoints = new int[emptySeg.m_nPoints];
                emptySeg.m_yPoints = new int[emptySeg.m_nPoints];
            }
            emptySeg.m_xPoints[0] = x;
            emptySeg.m_yPoints[0] = y;

            int i = 1;
            // Each further point is a signed byte delta from the previous one, so consecutive
            // points lie within -128 to 127 of each other. From (1000, 2000), deltas (5, -3) and
            // (-10, 4) give (1005, 1997) and then (995, 2001).
            for (; i < emptySeg.m_nPoints; i++)
            {
                emptySeg.m_xPoints[i] = (x += segBuff[readOffset++]);
                emptySeg.m_yPoints[i] = (y += segBuff[readOffset++]);
            }

            // Z-levels are packed two per byte, low nibble first. With 5 points, two bytes give
            // levels 0 to 3, and the low nibble of a third byte gives level 4.
            if (bZLevels)
            {
                int iZl = emptySeg.m_nPoints / 2;
                int addPos;

                if (emptySeg.m_nPoints > emptySeg.m_zLevels.Length)
                {
                    emptySeg.m_zLevels = new int[emptySeg.m_nPoints];
                }

                for (i = 0; i < iZl; i++)
                {
                    addPos = i * 2;
                    emptySeg.m_zLevels[addPos] = segBuff[readOffset] & 0x0F;
                    emptySeg.m_zLevels[addPos + 1] = (segBuff[readOffset++] >> 4) & 0x0F;
                }
                if (emptySeg.m_nPoints % 2 != 0)
                {
                    emptySeg.m_zLevels[emptySeg.m_nPoints - 1] = segBuff[readOffset++] & 0x0F;
                }
            }
            else
            {
                // Without z-levels, the whole array is zeroed, including slots past the point
                // count.
                for (i = 0; i < emptySeg.m_zLevels.Length; i++)
                {
                    emptySeg.m_zLevels[i] = 0;
                }
            }

            rc = 1;
        }
        else
        {
            rc = -3;
        }

        return rc;
    }

    /// <summary>
    /// Names are decoded only when the geometry read succeeded, so a failed read leaves the name
    /// fields of the Segment untouched.
    /// </summary>
    public int fillSegmentWithNames(int segID, Segment emptySeg)
    {
        int status = this.fillSegment(segID, emptySeg);

        if (status == 1)
        {
            this.fillSegNames(emptySeg);
        }

        return status;
    }

    /// <summary>
    /// Fills name records from the names lookup. At the segment's names offset there is a count
    /// byte and then that many 2-byte offsets into m_names. A negative names offset, as render
    /// segments have, skips decoding but still attaches the pools.
    /// </summary>
    public void fillSegNames(Segment emptySeg)
    {
        if (emptySeg.m_namesOffset >= 0)
        {
            int readOffset = emptySeg.m_namesOffset;
            // The count is a signed byte read straight from the lookup. The name array grows only
            // when this count exceeds its length.
            emptySeg.m_numNames = this.m_namesLookup[readOffset++];

            int maxNames = emptySeg.m_names == null ? 0 : emptySeg.m_names.Length;
            if (emptySeg.m_numNames > maxNames)
            {
                emptySeg.m_names = new Segment.SegName[emptySeg.m_numNames];
            }

            for (int iName = 0; iName < emptySeg.m_numNames; iName++)
            {
                int nameOffset = 0;
                int b0 = this.m_namesLookup[readOffset++] & 0xFF;
                int b1 = this.m_namesLookup[readOffset++] & 0xFF;
                nameOffset = (short)((b0 << 8) + b1);

                if (emptySeg.m_names[iName] == null)
                {
                    emptySeg.m_names[iName] = new Segment.SegName(emptySeg);
                }

                // The offset is cast to short, so a value of 0x8000 or more leaves the record
                // unparsed and stores a negative offset. getSegLabel then returns null.
                if (nameOffset >= 0)
                {
                    sbyte nameType = this.m_names[nameOffset++];
                    emptySeg.m_names[iName].m_type = ((nameType & 0xF0) >> 4);
                    emptySeg.m_names[iName].m_direction = ((nameType & 0x0E) >> 1);

                    // In the type byte, the high nibble is the name type, bits 1 to 3 the
                    // direction, and bit 0 says an additional-info byte follows. A shield offset
                    // and then a suffix byte may follow that byte.
                    if ((nameType & 0x01) != 0)
                    {
                        sbyte additionalInfo = this.m_names[nameOffset++];
                        if ((additionalInfo & AI_SHIELD) != 0)
                        {
                            b0 = this.m_names[nameOffset++] & 0xFF;
                            b1 = this.m_names[nameOffset++] & 0xFF;
                            emptySeg.m_names[iName].m_shieldOffset = (short)(b0 << 8) + b1;
                        }
                        if ((additionalInfo & AI_SUFFIX) != 0)
                        {
                            emptySeg.m_names[iName].m_suffix = this.m_names[nameOffset++];
                        }
                    }
                }
                // The stored offset is past the type and optional bytes, at the start of the label
                // text that getSegLabel decodes.
                emptySeg.m_names[iName].m_nameOffset = nameOffset;
            }
        }

        // The pools are shared arrays, not copies. Later chunks that write names into them are
        // visible through every filled Segment.
        emptySeg.m_namesPool = this.m_names;
        emptySeg.m_shieldsPool = this.m_shieldsData;
    }

    /// <summary>
    /// Returns null for a negative offset, such as a name that was not parsed.
    /// </summary>
    public char[]? getSegLabel(int offset)
    {
        char[]? label = null;
        if (offset >= 0)
        {
            label = TextUtil.getComplexUtf(this.m_names, offset, 0, false);
        }
        return label;
    }

    /// <summary>
    /// Decodes the routing data of one travel direction. A navigation record ends with a block for
    /// the positive direction followed by one for the negative direction. A negative link ID steps
    /// over the first block by re-deriving its size from its own count and flag bits. It returns 0
    /// for a null link, -3 when the segment is absent, and 1 on success.
    /// </summary>
    public int fillLink(int linkID, Link emptyLink)
    {
        int rc = -1;
        if (emptyLink == null)
        {
            return 0;
        }

        int segID = linkID > 0 ? linkID : -linkID;
        int segIdx = this.calcSegReadPosition(segID);

        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            emptyLink.reset();
            emptyLink.m_linkID = linkID;
            emptyLink.m_segID = segID;
            emptyLink.m_typeNavigation = emptyLink.m_segID < this.m_renderSegmentMinID;

            // Only the info byte's z-level bit matters here. Geometry is skipped by size.
            readOffset += 6; // skip x,y

            sbyte flags = buff[readOffset++];
            bool bZLvl = (flags & 0x01) != 0;
            if (emptyLink.m_typeNavigation)
            {
                readOffset += 2; // skip name
            }

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;

            // For render segments, the top two bits of the count's high byte mark connector and
            // roundabout. They are tested before being masked off.
            bool isConnector = !emptyLink.m_typeNavigation && ((b0 & CLIP_MASK_VT_CONNECTOR) != 0);
            bool isRoundAbout = !emptyLink.m_typeNavigation && ((b0 & CLIP_MASK_VT_ROUNDABOUT) != 0);

            if (!emptyLink.m_typeNavigation)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            int nPoints = (b0 << 8) + b1;

            readOffset += nPoints * 2; // skip points (nPoints * 2 bytes)

            // nPoints here is the stored count, which is the points minus 1. Skipping (stored + 2)
            // / 2 bytes equals rounding up the number of points divided by 2: 4 stored means 5
            // points and 3 bytes.
            if (bZLvl)
            {
                readOffset += (nPoints + 2) / 2; // skip z-levels ((iPoints * 1) / 2) round up
            }

            // The skip must mirror the block layout exactly. Two flag bytes come first, then an
            // optional instruction byte and its 2 or 3 instruction bytes, then 2 bytes per listed
            // successor, one flag byte per four successors, and 4 distance and time bytes when
            // navigable.
            if (linkID < 0)
            {
                if (emptyLink.m_typeNavigation)
                {
                    sbyte exInfoExInstr = buff[readOffset++];
                    sbyte exNSucc = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    exInfoExInstr = buff[readOffset++];
                    bool exDataPresent = (exInfoExInstr & 0x04) != 0;
                    sbyte exNumLeftRight = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    // The instruction byte is present when the block is navigable with a next
                    // link, or when its direction ends at a destination link.
                    bool destENUPresent = (m_destLinkID1 == -linkID) || (m_destLinkID2 == -linkID);
                    if ((exDataPresent && exNumLeftRight != 31) || destENUPresent)
                    {
                        exInfoExInstr = buff[readOffset++];
                        if ((exInfoExInstr & 0x01) != 0)
                        {
                            readOffset += 2; // skip instruction
                            if (((exInfoExInstr >> 3) & 0x07) + 1 == 2)
                            {
                                readOffset += 2; // skip split
                            }
                            else
                            {
                                readOffset += 1; // skip split
                            }
                        }
                    }

                    // The successor count field excludes the implicit reverse successor, so the
                    // count field alone sizes both lists. Five successors take 10 ID bytes and 2
                    // flag bytes.
                    readOffset += (exNSucc * 2);        // skip successors
                    readOffset += (exNSucc + 3) / 4;    // skip successor accessibility and physical connectivity

                    if (exDataPresent)
                    {
                        readOffset += 4;        // skip distTo and time
                    }
                }
                else if (isConnector)
                {
                    // A connector render segment carries a 2-byte successor for its positive
                    // direction, which the negative direction steps over.
                    readOffset += 2;
                }
            }

            // In the first block byte, bit 0 enforces the instruction, bit 1 is the accessibility
            // of turning back, bit 2 is a physical divider and bits 3 to 7 are the number of
            // listed successors.
            if (emptyLink.m_typeNavigation)
            {
                sbyte ibInfoNInstrSucc = buff[readOffset++];
                emptyLink.m_enforceInstruction = (ibInfoNInstrSucc & 0x01) != 0;
                bool ibIsAccessible = (ibInfoNInstrSucc & 0x02) != 0;
                emptyLink.m_hasPhysicalDivider = (ibInfoNInstrSucc & 0x04) != 0;
                // Adding 1 reserves a slot for the turn back onto this segment's other direction,
                // which is appended below unless the list already has it.
                emptyLink.m_numSuccessors = (sbyte)(((ibInfoNInstrSucc >> 3) & 0x1F) + 1);

                ibInfoNInstrSucc = buff[readOffset++];
                emptyLink.m_isBorder = (ibInfoNInstrSucc & 0x01) != 0;  // this link is a border (ex. bridge toll ahead)
                emptyLink.m_isBestRoute = (ibInfoNInstrSucc & 0x02) != 0;   // this link is VALID toll and bridge selection, will be False if user has changed setting after this link has been shown
                emptyLink.m_isNavigable = (ibInfoNInstrSucc & 0x04) != 0;
                sbyte ibNextLink = (sbyte)((ibInfoNInstrSucc >> 3) & 0x1F);

                // The second byte's top five bits give the next link's index in the successor
                // list, and 31 means there is none.
                bool ibNextLinkPresent = (m_destLinkID1 == linkID) || (m_destLinkID2 == linkID);

                // The same presence rule is used by every skip routine, so a change to it has to
                // be made in all of them.
                if ((emptyLink.m_isNavigable && ibNextLink != 31) || ibNextLinkPresent)
                {
                    ibInfoNInstrSucc = buff[readOffset++];
                    emptyLink.m_ibHasInstruction = (ibInfoNInstrSucc & 0x01) != 0;
                    emptyLink.m_ibHasLeftSuccessor = (ibInfoNInstrSucc & 0x02) != 0;
                    emptyLink.m_ibHasRightSuccessor = (ibInfoNInstrSucc & 0x04) != 0;

                    if (emptyLink.m_ibHasInstruction)
                    {
                        // Both fields are stored as their value minus 1 in the byte. Junction type
                        // 2 takes the longer extra-data layout below.
                        emptyLink.m_ibJunctionType = ((ibInfoNInstrSucc >> 3) & 0x7) + 1;
                        emptyLink.m_ibRoadTypes = ((ibInfoNInstrSucc >> 6) & 0x3) + 1;

                        b0 = buff[readOffset++] & 0xFF;
                        b1 = buff[readOffset++] & 0xFF;
                        short extraInstrData = (short)((b0 << 8) + b1);
                        // The 16-bit extra word holds the direction in the low nibble, the
                        // junction angle in bits 4 to 12 (0 to 511), a road-changed bit, a
                        // bifurcation bit giving type 1 or 2, and a border U-turn bit.
                        if (emptyLink.m_ibJunctionType == 2)
                        {
                            emptyLink.m_ibDirection = (sbyte)(extraInstrData & 0x000F);
                        }
                        else
                        {
                            emptyLink.m_ibDirection = (sbyte)((extraInstrData & 0x000F) + 13);
                        }
                        // For junction types other than 2, the direction nibble is offset by 13,
                        // so nibble 3 becomes 16.
                        emptyLink.m_ibJunctionAngle = (short)((extraInstrData >> 4) & 0x01FF);
                        emptyLink.m_ibHasRoadChanged = ((extraInstrData >> 13) & 0x01) != 0;
                        emptyLink.m_ibBifurcationType = (sbyte)(((extraInstrData >> 14) & 0x01) + 1);
                        emptyLink.m_ibIsBorderUTurn = ((extraInstrData >> 15) & 0x01) != 0;

                        // Type 2 reads a second 16-bit word that also carries a 9-bit angle, while
                        // other types read one byte. This is why the skip routines step 2 or 1
                        // bytes.
                        if (emptyLink.m_ibJunctionType == 2)
                        {
                            b0 = buff[readOffset++] & 0xFF;
                            b1 = buff[readOffset++] & 0xFF;
                            extraInstrData = (short)((b0 << 8) + b1);
                            emptyLink.m_ibVisibilityLevel = (short)((extraInstrData & 0x03) + 1);
                            emptyLink.m_ibNumParticipantLinks = (sbyte)((extraInstrData >> 2) & 0x1F);
                            emptyLink.m_ibRoundaboutAngle = (short)((extraInstrData >> 7) & 0x01FF);
                        }
                        else
                        {
                            extraInstrData = (short)(buff[readOffset++] & 0xFF);
                            emptyLink.m_ibVisibilityLevel = (short)((extraInstrData & 0x03) + 1);
                            emptyLink.m_ibNumParticipantLinks = (sbyte)((extraInstrData >> 2) & 0x1F);
                        }
                    }
                }

                // Successor arrays only grow, and the three arrays grow together so that they stay
                // the same length.
                if (emptyLink.m_numSuccessors > emptyLink.m_successors.Length)
                {
                    emptyLink.m_successors = new int[emptyLink.m_numSuccessors];
                    emptyLink.m_isPhysicallyConnected = new bool[emptyLink.m_numSuccessors];
                    emptyLink.m_isAccessible = new bool[emptyLink.m_numSuccessors];
                }

                // If a listed successor is this link in either direction, the list already
                // contains the turn back, and no extra entry is appended.
                bool isReversedOnItself = false;
                sbyte i;
                for (i = 0; i < emptyLink.m_numSuccessors - 1; i++)
                {
                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset++] & 0xFF;
                    emptyLink.m_successors[i] = (short)((b0 << 8) + b1);
                    if (emptyLink.m_successors[i] == emptyLink.m_linkID || emptyLink.m_successors[i] == -emptyLink.m_linkID)
                    {
                        isReversedOnItself = true;
                    }
                }

                // Flags are packed as 2 bits per successor, four to a byte, starting with the low
                // bits: bit 0 is physically connected and bit 1 accessible. The inner break stops
                // in mid-byte after the last successor.
                for (int j = 0; j < emptyLink.m_numSuccessors - 1;)
                {
                    sbyte info = buff[readOffset++];
                    for (sbyte k = 0; k < 4;)
                    {
                        emptyLink.m_isPhysicallyConnected[j] = (info & 0x01) != 0;
                        emptyLink.m_isAccessible[j] = (info & 0x02) != 0;
                        if (++j >= emptyLink.m_numSuccessors - 1)
                        {
                            break;
                        }
                        k++;
                        info >>= 2;
                    }
                }

                // Otherwise the last slot becomes -linkID, counted as physically connected and
                // accessible according to bit 1 of the first block byte. With a count field of 2,
                // there are two listed successors and -linkID third.
                if (isReversedOnItself)
                {
                    emptyLink.m_numSuccessors--;
                }
                else
                {
                    emptyLink.m_successors[emptyLink.m_numSuccessors - 1] = -emptyLink.m_linkID;
                    emptyLink.m_isPhysicallyConnected[emptyLink.m_numSuccessors - 1] = true;
                    emptyLink.m_isAccessible[emptyLink.m_numSuccessors - 1] = ibIsAccessible;
                }

                // The index may point at the appended reverse slot. 31 means no next link, stored
                // as 0.
                emptyLink.m_nextLink = (ibNextLink == 31) ? 0 : emptyLink.m_successors[ibNextLink];

                if (emptyLink.m_isNavigable)
                {
                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset++] & 0xFF;
                    // Raw values are scaled by the header shifts: 300 with a distance shift of 2
                    // is 1200.
                    emptyLink.m_distanceToDestination = ((b0 << 8) + b1) << this.m_distanceFactor;

                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset++] & 0xFF;
                    emptyLink.m_timeToDestination = ((b0 << 8) + b1) << this.m_timeFactor;
                }

                // A full link must both be navigable and have a next link.
                emptyLink.m_isFullLink = emptyLink.m_isNavigable && emptyLink.m_nextLink != 0;
            }
            else
            {
                // Render links carry no routing data, so these fields are set to neutral values.
                emptyLink.m_enforceInstruction = false;
                emptyLink.m_hasPhysicalDivider = false;
                emptyLink.m_isBorder = false;
                emptyLink.m_isBestRoute = false;
                emptyLink.m_isNavigable = false;
                emptyLink.m_distanceToDestination = -1;
                emptyLink.m_timeToDestination = -1;
                emptyLink.m_isFullLink = false;

                // Only a forward connector or a reverse roundabout has a stored successor. It
                // becomes both the only successor and the next link, and is marked inaccessible.
                if (((linkID > 0) && (isConnector == true)) ||
                    ((linkID < 0) && (isRoundAbout == true)))
                {
                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset] & 0xFF;
                    emptyLink.m_numSuccessors = 1;
                    if (emptyLink.m_numSuccessors > emptyLink.m_successors.Length)
                    {
                        emptyLink.m_successors = new int[emptyLink.m_numSuccessors];
                        emptyLink.m_isPhysicallyConnected = new bool[emptyLink.m_numSuccessors];
                        emptyLink.m_isAccessible = new bool[emptyLink.m_numSuccessors];
                    }
                    emptyLink.m_successors[0] = (short)((b0 << 8) + b1);
                    emptyLink.m_isPhysicallyConnected[0] = true;
                    emptyLink.m_isAccessible[0] = false;
                    emptyLink.m_nextLink = emptyLink.m_successors[0];
                }
                else
                {
                    emptyLink.m_numSuccessors = 0;
                    emptyLink.m_nextLink = 0;
                }
            }

            rc = 1;
        }
        else
        {
            rc = -3;
        }

        return rc;
    }

    public virtual int fillVPolygon(int objID, VPolygon vPoly)
    {
        return -1;
    }

    /// <summary>
    /// The POI is reset before any check, so a failed lookup returns -1 and leaves the VPoi reset.
    /// objID indexes m_vPoiData directly.
    /// </summary>
    public virtual int fillVPoi(int objID, VPoi vPoi)
    {
        vPoi.reset();

        if (this.m_vPoiData == null || objID < 0 || objID >= this.m_vPoiData.Length)
        {
            return -1;
        }

        vPoi.parse(this.m_vPoiData[objID]);

        return 1;
    }

    /// <summary>
    /// Reads only the info byte at offset 6. An absent segment gives 0, which is also a valid
    /// stored road type.
    /// </summary>
    public sbyte getSegmentRoadType(int segID)
    {
        sbyte roadType = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            readOffset += 6; // skip x,y

            roadType = (sbyte)((buff[readOffset] >> 1) & 0x07);
        }
        return roadType;
    }

    public sbyte getSegmentVisualType(int segID)
    {
        sbyte visualType = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            readOffset += 6; // skip x,y

            visualType = (sbyte)((buff[readOffset] >> 4) & 0x0F);
        }
        return visualType;
    }

    /// <summary>
    /// Uses the same count rule as fillSegment, including the mask for render segments. An absent
    /// segment gives 0 points.
    /// </summary>
    public virtual int getSegmentNumPoints(int segID)
    {
        int nPoints = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            readOffset += 6; // skip x,y
            readOffset += 1; // skip flags

            bool bNavigationType = segID < this.m_renderSegmentMinID;
            if (bNavigationType)
            {
                readOffset += 2; // skip name
            }

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;

            if (!bNavigationType)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            nPoints = ((b0 << 8) + b1) + 1;
        }

        return nPoints;
    }

    /// <summary>
    /// Returns the raw 24-bit first coordinate, or 0 when the segment is absent.
    /// </summary>
    public int getSegmentFirstX(int segID)
    {
        int posX = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;
            int b2 = buff[readOffset++] & 0xFF;
            posX = (b0 << 16) + (b1 << 8) + b2;
        }

        return posX;
    }

    public int getSegmentFirstY(int segID)
    {
        int posY = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            readOffset += 3;

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;
            int b2 = buff[readOffset++] & 0xFF;
            posY = (b0 << 16) + (b1 << 8) + b2;
        }

        return posY;
    }

    /// <summary>
    /// Gets the last point by summing every X delta while stepping over the Y bytes, so its cost
    /// grows with the point count. The Y bytes of the first point are read only to advance.
    /// </summary>
    public int getSegmentLastX(int segID)
    {
        int posX = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;
            int b2 = buff[readOffset++] & 0xFF;
            posX = (b0 << 16) + (b1 << 8) + b2;

            b0 = buff[readOffset++] & 0xFF;
            b1 = buff[readOffset++] & 0xFF;
            b2 = buff[readOffset++] & 0xFF;

            readOffset++;    // skip info

            bool bNavigationType = segID < this.m_renderSegmentMinID;

            if (bNavigationType)
            {
                readOffset += 2; // skip name
            }

            b0 = buff[readOffset++] & 0xFF;
            b1 = buff[readOffset++] & 0xFF;

            if (!bNavigationType)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            int nPoints = ((b0 << 8) + b1) + 1;
            for (int i = 1; i < nPoints; i++)
            {
                posX += (buff[readOffset++]);
                readOffset++;
            }
        }
        return posX;
    }

    /// <summary>
    /// The mirror of getSegmentLastX: it sums Y deltas and steps over each X byte.
    /// </summary>
    public int getSegmentLastY(int segID)
    {
        int posY = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            readOffset += 3;

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;
            int b2 = buff[readOffset++] & 0xFF;
            posY = (b0 << 16) + (b1 << 8) + b2;

            readOffset++;

            bool bNavigationType = segID < this.m_renderSegmentMinID;
            if (bNavigationType)
            {
                readOffset += 2;
            }

            b0 = buff[readOffset++] & 0xFF;
            b1 = buff[readOffset++] & 0xFF;
            if (!bNavigationType)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            int nPoints = ((b0 << 8) + b1) + 1;
            for (int i = 1; i < nPoints; i++)
            {
                readOffset++;
                posY += (buff[readOffset++]);
            }
        }

        return posY;
    }

    /// <summary>
    /// A lighter form of fillLink for the next link alone. It returns 0 for absent or render
    /// segments, so render connectors give no next link here. It skips the same blocks, then reads
    /// the successor at the next-link index straight from the list.
    /// </summary>
    public virtual int getNextLink(int linkID)
    {
        int nextLink = 0;

        int segID = linkID > 0 ? linkID : -linkID;
        int segIdx = this.calcSegReadPosition(segID);

        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            if (segID < this.m_renderSegmentMinID)
            {
                readOffset += 6; // skip x,y

                sbyte flags = buff[readOffset++];
                bool bZLvl = (flags & 0x01) != 0;
                readOffset += 2; // skip name

                int b0 = buff[readOffset++] & 0xFF;
                int b1 = buff[readOffset++] & 0xFF;

                int nPoints = (b0 << 8) + b1;

                readOffset += nPoints * 2; // skip points (nPoints * 2 bytes)
                if (bZLvl)
                {
                    readOffset += ((nPoints + 2) / 2); // skip z-levels ((iPoints * 1) / 2) round up
                }

                if (linkID < 0)
                {
                    sbyte exInfoExInstr = buff[readOffset++];
                    sbyte exNSucc = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    exInfoExInstr = buff[readOffset++];

                    bool exDataPresent = (exInfoExInstr & 0x04) != 0;
                    sbyte exNumLeftRight = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    bool destENUPresent = (m_destLinkID1 == -linkID) || (m_destLinkID2 == -linkID);

                    if ((exDataPresent && exNumLeftRight != 31) || destENUPresent)
                    {
                        exInfoExInstr = buff[readOffset++];

                        if ((exInfoExInstr & 0x01) != 0)
                        {
                            readOffset += 2; // skip instruction
                            if (((exInfoExInstr >> 3) & 0x07) + 1 == 2)
                            {
                                readOffset += 2; // skip split
                            }
                            else
                            {
                                readOffset += 1; // skip split
                            }
                        }
                    }

                    readOffset += (exNSucc * 2);            // skip successors
                    readOffset += (exNSucc + 3) / 4;        // skip successors accessability and physical connectity

                    if (exDataPresent)
                    {
                        readOffset += 4;        // skip distTo and time
                    }
                }

                // Only the second block byte is needed, so the first is read and overwritten.
                sbyte info = buff[readOffset++];

                info = buff[readOffset++];

                bool ibRuleApplicable = (info & 0x04) != 0;
                sbyte ibNextLink = (sbyte)((info >> 3) & 0x1F);

                bool ibNextLinkPresent = (m_destLinkID1 == linkID) || (m_destLinkID2 == linkID);

                if ((ibRuleApplicable && ibNextLink != 31) || ibNextLinkPresent)
                {
                    info = buff[readOffset++];

                    if ((info & 0x01) != 0)
                    {
                        readOffset += 2; // skip instruction
                        if (((info >> 3) & 0x07) + 1 == 2)
                        {
                            readOffset += 2; // skip split
                        }
                        else
                        {
                            readOffset += 1; // skip split
                        }
                    }
                }

                // A successor equal to the link itself is returned as -linkID, the reverse
                // direction.
                if (ibNextLink != 31)
                {
                    b0 = buff[readOffset + (ibNextLink * 2)] & 0xFF;
                    b1 = buff[readOffset + (ibNextLink * 2) + 1] & 0xFF;
                    nextLink = (short)((b0 << 8) + b1);

                    if (nextLink == linkID)
                    {
                        nextLink = -linkID;
                    }
                }
            }
        }
        return nextLink;
    }

    /// <summary>
    /// Writes successor IDs into outSuccessors and returns how many slots are in use, or -1 when
    /// the segment is absent or a render segment. The caller's array must hold the count field plus
    /// 1 entries.
    /// </summary>
    public virtual int getAccessibleSuccessors(int linkID, int[] outSuccessors)
    {
        int outSucc = -1;

        int segID = linkID > 0 ? linkID : -linkID;
        int segIdx = this.calcSegReadPosition(segID);

        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            if (segID < this.m_renderSegmentMinID)
            {
                readOffset += 6; // skip x,y

                sbyte flags = buff[readOffset++];
                bool bZLvl = (flags & 0x01) != 0;
                readOffset += 2; // skip name

                int b0 = buff[readOffset++] & 0xFF;
                int b1 = buff[readOffset++] & 0xFF;

                int nPoints = (b0 << 8) + b1;

                readOffset += nPoints * 2; // skip points (nPoints * 2 bytes)
                if (bZLvl)
                {
                    readOffset += ((nPoints + 2) / 2); // skip z-levels ((iPoints * 1) / 2) round up
                }

                if (linkID < 0)
                {
                    sbyte exInfoExInstr = buff[readOffset++];
                    sbyte exNSucc = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    exInfoExInstr = buff[readOffset++];

                    bool exDataPresent = (exInfoExInstr & 0x04) != 0;
                    sbyte exNumLeftRight = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    bool destENUPresent = (m_destLinkID1 == -linkID) || (m_destLinkID2 == -linkID);

                    if ((exDataPresent && exNumLeftRight != 31) || destENUPresent)
                    {
                        exInfoExInstr = buff[readOffset++];

                        if ((exInfoExInstr & 0x01) != 0)
                        {
                            readOffset += 2; // skip instruction
                            if (((exInfoExInstr >> 3) & 0x07) + 1 == 2)
                            {
                                readOffset += 2; // skip split
                            }
                            else
                            {
                                readOffset += 1; // skip split
                            }
                        }
                    }

                    readOffset += (exNSucc * 2);        // skip successors
                    readOffset += (exNSucc + 3) / 4;    // skip successor accessibility and physical connectivity

                    if (exDataPresent)
                    {
                        readOffset += 4;        // skip distTo and time
                    }
                }

                sbyte info = buff[readOffset++];

                bool isAccessible = (info & 0x02) != 0;
                // This count includes the slot for the turn back.
                outSucc = ((info >> 3) & 0x1F) + 1;

                info = buff[readOffset++];

                bool ibNextLinkPresent = (m_destLinkID1 == linkID) || (m_destLinkID2 == linkID);

                bool ibLastSectionHasNextLink = (info & 0x04) != 0;
                sbyte ibNextLink = (sbyte)((info >> 3) & 0x1F);

                if ((ibLastSectionHasNextLink && ibNextLink != 31) || ibNextLinkPresent)
                {
                    info = buff[readOffset++];

                    if ((info & 0x01) != 0)
                    {
                        readOffset += 2; // skip instruction
                        if (((info >> 3) & 0x07) + 1 == 2)
                        {
                            readOffset += 2; // skip split
                        }
                        else
                        {
                            readOffset += 1; // skip split
                        }
                    }
                }

                bool isReversedOnItself = false;
                int i;
                for (i = 0; i < outSucc - 1; i++)
                {
                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset++] & 0xFF;

                    outSuccessors[i] = (short)((b0 << 8) + b1);
                    if (outSuccessors[i] == linkID || outSuccessors[i] == -linkID)
                    {
                        isReversedOnItself = true;
                    }
                }

                // Inaccessible successors are set to 0 in place, not removed, so the count still
                // covers them. With successors 10 and -12 and flag byte 0x07, the output is [10,
                // 0, -linkID].
                for (int j = 0; j < outSucc - 1;)
                {
                    info = buff[readOffset++];
                    for (sbyte k = 0; k < 4;)
                    {
                        if ((info & 0x02) == 0)
                        {
                            outSuccessors[j] = 0;
                        }
                        if (++j >= outSucc - 1)
                        {
                            break;
                        }
                        k++;
                        info >>= 2;
                    }
                }

                // The turn back is appended only when it is accessible and not already listed.
                // Otherwise its slot is dropped from the count.
                if (isReversedOnItself || !isAccessible)
                {
                    outSucc--;
                }
                else
                {
                    outSuccessors[outSucc - 1] = -linkID;
                }
            }
        }
        return outSucc;
    }

    /// <summary>
    /// Returns the scaled distance from this link to the destination, or -1 when the segment is
    /// absent, is a render segment, or is not navigable in this direction.
    /// </summary>
    public virtual int getLinkDistToDest(int linkID)
    {
        int distToDest = -1;

        int segID = linkID > 0 ? linkID : -linkID;
        int segIdx = this.calcSegReadPosition(segID);

        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            if (segID < this.m_renderSegmentMinID)
            {
                readOffset += 6; // skip x,y

                sbyte flags = buff[readOffset++];
                bool bZLvl = (flags & 0x01) != 0;
                readOffset += 2; // skip name

                int b0 = buff[readOffset++] & 0xFF;
                int b1 = buff[readOffset++] & 0xFF;

                int nPoints = (b0 << 8) + b1;

                readOffset += nPoints * 2; // skip points (nPoints * 2 bytes)
                if (bZLvl)
                {
                    readOffset += ((nPoints + 2) / 2); // skip z-levels ((iPoints * 1) / 2) round up
                }

                sbyte nInstrSucc = 0;

                if (linkID < 0)
                {
                    sbyte exInfoExInstr = buff[readOffset++];
                    nInstrSucc = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    exInfoExInstr = buff[readOffset++];

                    bool exDataPresent = (exInfoExInstr & 0x04) != 0;
                    sbyte exNumLeftRight = (sbyte)((exInfoExInstr >> 3) & 0x1F);

                    bool destENUPresent = (m_destLinkID1 == -linkID) || (m_destLinkID2 == -linkID);

                    if ((exDataPresent && exNumLeftRight != 31) || destENUPresent)
                    {
                        exInfoExInstr = buff[readOffset++];

                        if ((exInfoExInstr & 0x01) != 0)
                        {
                            readOffset += 2; // skip instruction
                            if (((exInfoExInstr >> 3) & 0x07) + 1 == 2)
                            {
                                readOffset += 2; // skip split
                            }
                            else
                            {
                                readOffset += 1; // skip split
                            }
                        }
                    }

                    readOffset += (nInstrSucc * 2);     // skip successors
                    readOffset += (nInstrSucc + 3) / 4; // skip successors accessibility and physical connectivity

                    if (exDataPresent)
                    {
                        readOffset += 4;        // skip distTo and time
                    }
                }

                sbyte info = buff[readOffset++];

                nInstrSucc = (sbyte)((info >> 3) & 0x1F);

                info = buff[readOffset++];

                bool ibNextLinkPresent = (m_destLinkID1 == linkID) || (m_destLinkID2 == linkID);

                bool ibNavigable = (info & 0x04) != 0;
                sbyte ibNextLink = (sbyte)((info >> 3) & 0x1F);

                if ((ibNavigable && ibNextLink != 31) || ibNextLinkPresent)
                {
                    info = buff[readOffset++];

                    if ((info & 0x01) != 0)
                    {
                        readOffset += 2; // skip instruction
                        if (((info >> 3) & 0x07) + 1 == 2)
                        {
                            readOffset += 2; // skip split
                        }
                        else
                        {
                            readOffset += 1; // skip split
                        }
                    }
                }

                // The count comes from the first byte of this direction's block, so these skips
                // cover this block's successor IDs and flags before the distance field.
                readOffset += (nInstrSucc * 2);     // skip successors
                readOffset += (nInstrSucc + 3) / 4; // skip successors accessibility and physical connectivity

                if (ibNavigable)
                {
                    b0 = buff[readOffset++] & 0xFF;
                    b1 = buff[readOffset++] & 0xFF;
                    distToDest = ((b0 << 8) + b1) << this.m_distanceFactor;
                }
            }
        }

        return distToDest;
    }

    /// <summary>
    /// Gets a link's length along the route from distances to destination, with segment geometry as
    /// the fallback.
    /// </summary>
    public virtual int getRouteLinkLength(int linkID)
    {
        int length = -1;

        int distTo = this.getLinkDistToDest(linkID);

        if (distTo > 0)
        {
            // On a destination link, the distance to destination is taken as the length.
            if (linkID == m_destLinkID1 || linkID == m_destLinkID2)
            {
                length = distTo;
            }
            else
            {
                // Otherwise the length is the difference between the two distances: 1200 here and
                // 900 at the next link give 300. A next-link distance that is missing or larger
                // falls through to geometry.
                int nextLink = this.getNextLink(linkID);
                int dtoN = this.getLinkDistToDest(nextLink);

                if (dtoN != -1 && dtoN <= distTo)
                {
                    length = distTo - dtoN;

                    // this is the first connector since next link is the same ->  next link belongs to another route. Set one meter.
                    if (distTo == dtoN)
                    {
                        length = 1;
                    }
                }
            }
        }

        // This also covers a distance of 0 or less and the case with no route data, which measure
        // the polyline instead.
        if (length <= 0)
        {
            length = this.doCalcSegmentLength(linkID > 0 ? linkID : -linkID);
        }

        return length;
    }

    /// <summary>
    /// A segment ID is treated as a positive link, so route distances are used where present.
    /// </summary>
    public virtual int calcSegmentLength(int segID)
    {
        return this.getRouteLinkLength(segID);
    }

    /// <summary>
    /// Adds MathUtil.sqrt of the squared delta for each step. A delta of (3, 4) adds sqrt(25). The
    /// result is in coordinate units, and an absent segment gives 0.
    /// </summary>
    private int doCalcSegmentLength(int segID)
    {
        int length = 0;

        int segIdx = this.calcSegReadPosition(segID);
        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            bool bNavigationType = segID < this.m_renderSegmentMinID;

            readOffset += 7; // skip x,y + flags

            if (bNavigationType)
            {
                readOffset += 2; // skip name
            }

            int b0 = buff[readOffset++] & 0xFF;
            int b1 = buff[readOffset++] & 0xFF;

            if (!bNavigationType)
            {
                b0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            int nPoints = ((b0 << 8) + b1) + 1;

            for (int i = 1; i < nPoints; i++)
            {
                int dx = buff[readOffset++];
                int dy = buff[readOffset++];

                length += MathUtil.sqrt((dx * dx) + (dy * dy));
            }
        }

        return length;
    }

    /// <summary>
    /// Resets the route so that a new header is accepted.
    /// </summary>
    public virtual void clear(bool initTables)
    {

        // With initTables, all storage is replaced by empty arrays, and the traffic model is
        // created on first use and emptied later. The same model object is kept, which matters
        // because other methods lock on it.
        if (initTables)
        {
            this.m_quadTree = new ChunkedByteArray();
            this.m_segmentIndex = new int[0];
            this.m_segmentIndexRendering = new int[0];
            this.m_namesLookup = new sbyte[0];
            this.m_names = new sbyte[0];
            this.m_shieldsData = new sbyte[0];
            this.m_vPoiRef = new int[0];
            this.m_vPoiData = null;
            this.m_vPolyIndexing = new int[0];
            this.m_vPolyData = new sbyte[0];
            this.m_trafficEventsTable = new TrafficEvent[0];
            this.m_speedCamEventsTable = new SpeedCamEvent[0];
            this.m_name2SoundID = new short[0];

            if (this.m_currentTrafficEvents == null)
            {
                this.m_currentTrafficEvents = new DefaultListModel();
            }
            else
            {
                this.m_currentTrafficEvents.removeAll();
            }
            this.m_lastTrafficUpdateDistToDest = Int32.MaxValue;
        }

        // These run in both modes. The origin, destination and quad-tree fields are left as they
        // are until the next header overwrites them.
        this.m_nextTrafficIndexToBuild = 0;
        this.m_nextSpeedCamIndexToBuild = 0;

        this.m_refPointLon = 0;
        this.m_refPointLat = 0;
        this.m_projBase = 0;
        this.m_distanceFactor = 0;
        this.m_timeFactor = 0;
        this.m_hasRouteData = false;
        this.m_hasFullRoute = false;
    }

    /// <summary>
    /// Returns the highest slot not equal to INVALID_OFFSET, or -1 when every slot is. A slot
    /// holding 0 counts as filled.
    /// </summary>
    public int getLastSegmentID()
    {
        int lastID = this.m_segmentIndex.Length - 1;
        for (; lastID >= 0; lastID--)
        {
            if (this.m_segmentIndex[lastID] != INVALID_OFFSET)
            {
                break;
            }
        }
        return lastID;
    }

    /// <summary>
    /// The sum of both index lengths. This is a count of slots, not the highest ID.
    /// </summary>
    public int getMaxSegmentID()
    {
        return this.m_segmentIndex.Length + this.m_segmentIndexRendering.Length;
    }

    /// <summary>
    /// Unlike getLastSegmentID, this returns the slot plus 1, which is the count, and 0 when empty.
    /// </summary>
    public int getLastVPolygonID()
    {
        int lastID = this.m_vPolyIndexing.Length - 1;
        for (; lastID >= 0; lastID--)
        {
            if (this.m_vPolyIndexing[lastID] != INVALID_OFFSET)
            {
                break;
            }
        }
        return lastID + 1;
    }

    public int getRefPointLon()
    {
        return this.m_refPointLon;
    }

    public int getRefPointLat()
    {
        return this.m_refPointLat;
    }

    public int getProjectionBase()
    {
        return this.m_projBase;
    }

    public int getOriginLinkID()
    {
        return this.m_originLinkID;
    }

    /// <summary>
    /// The stored position is measured along the positive direction. On a reverse link it is
    /// mirrored by the link's length: with length 300 and stored 120, the position is 180.
    /// </summary>
    public virtual int getOriginLinkPosition()
    {
        int pos = this.m_originPositionOnSegment;
        if (this.m_originLinkID < 0)
        {
            pos = this.getRouteLinkLength(this.m_originLinkID) - this.m_originPositionOnSegment;
        }
        return pos;
    }

    public int getDestinationLinkID1()
    {
        return this.m_destLinkID1;
    }

    public int getDestinationLinkID2()
    {
        return this.m_destLinkID2;
    }

    /// <summary>
    /// ID 0 never counts as a destination link.
    /// </summary>
    public virtual bool isDestinationLink(int linkId)
    {
        return linkId != 0 && (linkId == this.m_destLinkID1 || linkId == this.m_destLinkID2);
    }

    /// <summary>
    /// Returns 0 for a link that is not a destination. If both destination IDs are equal, the first
    /// position wins.
    /// </summary>
    public virtual int checkDestinationPositionOnLink(int linkId)
    {
        int pos = 0;
        if (linkId == m_destLinkID1)
        {
            pos = this.m_destPositionOnLink1;
        }
        else if (linkId == this.m_destLinkID2)
        {
            pos = this.m_destPositionOnLink2;
        }
        return pos;
    }

    public int getDestinationPositionOnLink1()
    {
        return this.m_destPositionOnLink1;
    }

    public int getDestinationPositionOnLink2()
    {
        return this.m_destPositionOnLink2;
    }

    public bool hasRoute()
    {
        return this.m_hasRouteData;
    }

    public bool hasFullRoute()
    {
        return this.m_hasFullRoute;
    }

    public void setFullRoute(bool isFull)
    {
        this.m_hasFullRoute = isFull;
    }

    public bool isRightDrivingSide()
    {
        return this.m_isRightDrivingSide;
    }

    public int getRouteCenterLon()
    {
        return 0;
    }

    public int getRouteCenterLat()
    {
        return 0;
    }

    public int getRouteBoundingWidth()
    {
        return -1;
    }

    public int getRouteBoundingHeight()
    {
        return -1;
    }

    /// <summary>
    /// The method is synchronized on this instance, and the source must be an ABinaryRepository, or
    /// the cast throws.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public virtual void copyFrom(IRepository repository)
    {
        // Array.Copy into existing arrays needs every destination array to be at least as long as
        // its source, so this repository must already be sized. Segment and sound blobs sit behind
        // the abstract storage methods and are not copied here.
        ABinaryRepository src = (ABinaryRepository)repository;

        this.m_quadTree.copyFrom(src.m_quadTree);
        Array.Copy(src.m_segmentIndex, 0, this.m_segmentIndex, 0, src.m_segmentIndex.Length);
        Array.Copy(src.m_segmentIndexRendering, 0, this.m_segmentIndexRendering, 0, src.m_segmentIndexRendering.Length);
        Array.Copy(src.m_namesLookup, 0, this.m_namesLookup, 0, src.m_namesLookup.Length);
        Array.Copy(src.m_names, 0, this.m_names, 0, src.m_names.Length);
        Array.Copy(src.m_shieldsData, 0, this.m_shieldsData, 0, src.m_shieldsData.Length);
        Array.Copy(src.m_trafficEventsTable, 0, this.m_trafficEventsTable, 0, src.m_trafficEventsTable.Length);
        Array.Copy(src.m_speedCamEventsTable, 0, this.m_speedCamEventsTable, 0, src.m_speedCamEventsTable.Length);
        this.m_name2SoundID = new short[src.m_name2SoundID.Length];
        Array.Copy(src.m_name2SoundID, 0, this.m_name2SoundID, 0, src.m_name2SoundID.Length);

        this.m_nextTrafficIndexToBuild = src.m_nextTrafficIndexToBuild;
        this.m_nextSpeedCamIndexToBuild = src.m_nextSpeedCamIndexToBuild;
        this.m_trafficDataVer = src.m_trafficDataVer;
        this.m_speedCamDataVer = src.m_speedCamDataVer;
        this.m_soundDataVer = src.m_soundDataVer;
        this.m_refPointLon = src.m_refPointLon;
        this.m_refPointLat = src.m_refPointLat;
        this.m_projBase = src.m_projBase;
        this.m_distanceFactor = src.m_distanceFactor;
        this.m_timeFactor = src.m_timeFactor;
        this.m_originLinkID = src.m_originLinkID;
        this.m_originPositionOnSegment = src.m_originPositionOnSegment;
        this.m_destLinkID1 = src.m_destLinkID1;
        this.m_destPositionOnLink1 = src.m_destPositionOnLink1;
        this.m_destLinkID2 = src.m_destLinkID2;
        this.m_destPositionOnLink2 = src.m_destPositionOnLink2;
        this.m_isRightDrivingSide = src.m_isRightDrivingSide;
        this.m_destinationSide = src.m_destinationSide;
        this.m_hasRouteData = src.m_hasRouteData;
        this.m_hasFullRoute = src.m_hasFullRoute;
        this.m_renderSegmentMinID = src.m_renderSegmentMinID;
        this.m_lastTrafficUpdateDistToDest = src.m_lastTrafficUpdateDistToDest;
        this.m_trafficUpdateTime = src.m_trafficUpdateTime;
        this.m_flags = src.m_flags;
        this.m_quadTreeX1 = src.m_quadTreeX1;
        this.m_quadTreeY1 = src.m_quadTreeY1;
        this.m_quadTreeX2 = src.m_quadTreeX2;
        this.m_quadTreeY2 = src.m_quadTreeY2;
        this.m_quadTreeDepth = src.m_quadTreeDepth;

        // The model is rebuilt with every built event, without the distance filter of
        // resetCurrentTrafficEventsModel, and takes the source's last update distance.
        lock (this.m_currentTrafficEvents)
        {
            this.m_currentTrafficEvents.removeAll();

            for (int i = 0; i < this.m_nextTrafficIndexToBuild; i++)
            {
                m_currentTrafficEvents.addItem(this.m_trafficEventsTable[i]);
            }
            this.m_lastTrafficUpdateDistToDest = src.m_lastTrafficUpdateDistToDest;
        }

        m_vPoiRef = new int[src.m_vPoiRef.Length];
        Array.Copy(src.m_vPoiRef, 0, this.m_vPoiRef, 0, src.m_vPoiRef.Length);
        if (src.m_vPoiData != null)
        {
            m_vPoiData = new long[src.m_vPoiData.Length];
            Array.Copy(src.m_vPoiData, 0, this.m_vPoiData, 0, src.m_vPoiData.Length);
        }
        else
        {
            m_vPoiData = null;
        }

        m_vPolyIndexing = new int[src.m_vPolyIndexing.Length];
        Array.Copy(src.m_vPolyIndexing, 0, this.m_vPolyIndexing, 0, src.m_vPolyIndexing.Length);
        m_vPolyData = new sbyte[src.m_vPolyData.Length];
        Array.Copy(src.m_vPolyData, 0, this.m_vPolyData, 0, src.m_vPolyData.Length);
    }

    /// <summary>
    /// Copies the first event in table order whose end still lies ahead of D2D. It returns false,
    /// with the target reset, when no event qualifies or the target is null.
    /// </summary>
    public bool fillTrafficEventByD2D(TrafficEvent trafficEvent, int D2D)
    {
        if (trafficEvent == null)
        {
            return false;
        }

        trafficEvent.reset();
        bool rc = false;

        for (int i = 0; i < this.m_nextTrafficIndexToBuild; i++)
        {
            TrafficEvent te = this.m_trafficEventsTable[i];
            // Strictly greater: an event ending exactly at D2D does not count.
            if (D2D > te.m_endDistToDest)
            {
                trafficEvent.m_firstLinkID = te.m_firstLinkID;
                trafficEvent.m_lastLinkID = te.m_lastLinkID;
                trafficEvent.m_startDistToDest = te.m_startDistToDest;
                trafficEvent.m_endDistToDest = te.m_endDistToDest;
                trafficEvent.m_eventID = te.m_eventID;
                trafficEvent.m_type = te.m_type;
                trafficEvent.m_description = te.m_description;
                trafficEvent.m_flags = te.m_flags;
                trafficEvent.m_delay = te.m_delay;
                trafficEvent.m_totalDelay = te.m_totalDelay;
                rc = true;
                break;
            }
        }
        return rc;
    }

    /// <summary>
    /// Only built entries can be read. An index past m_nextTrafficIndexToBuild returns false even
    /// if the table is longer.
    /// </summary>
    public bool fillTrafficEventByIndex(TrafficEvent trafficEvent, int index)
    {
        if (trafficEvent == null)
        {
            return false;
        }

        trafficEvent.reset();
        bool rc = false;

        if (index >= 0
            && index < this.m_nextTrafficIndexToBuild
            && index < this.m_trafficEventsTable.Length)
        {
            TrafficEvent te = this.m_trafficEventsTable[index];
            trafficEvent.m_firstLinkID = te.m_firstLinkID;
            trafficEvent.m_lastLinkID = te.m_lastLinkID;
            trafficEvent.m_startDistToDest = te.m_startDistToDest;
            trafficEvent.m_endDistToDest = te.m_endDistToDest;
            trafficEvent.m_eventID = te.m_eventID;
            trafficEvent.m_type = te.m_type;
            trafficEvent.m_description = te.m_description;
            trafficEvent.m_flags = te.m_flags;
            trafficEvent.m_delay = te.m_delay;
            trafficEvent.m_totalDelay = te.m_totalDelay;
            rc = true;
        }

        return rc;
    }

    /// <summary>
    /// For reverse links, sides 0 and 2 are swapped and 1 stays the same. Any other stored value
    /// gives 1 on reverse links and is returned as it is on forward ones.
    /// </summary>
    public int getDriverDestinationSide(int linkId)
    {
        int destSide = 1;

        if (linkId < 0)
        {
            switch (m_destinationSide)
            {
                case 0:
                    destSide = 2;
                    break;
                case 2:
                    destSide = 0;
                    break;
                case 1:
                default:
                    destSide = 1;
                    break;
            }
        }
        else
        {
            destSide = m_destinationSide;
        }
        return destSide;
    }

    public int getDestinationSide()
    {
        return this.m_destinationSide;
    }

    /// <summary>
    /// Finds the camera at or ahead of D2D that is nearest to the driver and copies it.
    /// </summary>
    public bool fillSpeedCamEventByD2D(SpeedCamEvent speedCamEvent, int D2D)
    {
        bool rc = false;

        if (speedCamEvent != null)
        {
            int index = this.findIndexOfClosestSpeedCam(D2D, true);

            if (index > -1)
            {
                rc = this.fillSpeedCamEventByIndex(speedCamEvent, index);
            }
        }

        return rc;
    }

    /// <summary>
    /// Binary search over the built cameras, which must be ordered by decreasing distance to
    /// destination. A forward search gives the lowest index whose distance is at most D2D, and a
    /// backward search the highest index whose distance is at least D2D. It returns -1 when none
    /// matches or the table is empty.
    /// </summary>
    private int findIndexOfClosestSpeedCam(int D2D, bool isForwardSearch)
    {
        int index = -1;

        if (this.m_speedCamEventsTable != null)
        {
            int startSearch;
            int endSearch;
            int testIdx;
            SpeedCamEvent? testSpeedCamEvent = null;

            startSearch = 0;

            if (this.m_nextSpeedCamIndexToBuild < this.m_speedCamEventsTable.Length)
            {
                endSearch = this.m_nextSpeedCamIndexToBuild - 1;
            }
            else
            {
                endSearch = this.m_speedCamEventsTable.Length - 1;
            }

            // For distances [900, 700, 500, 300] and D2D 600, the forward search returns index 2
            // (500) and the backward search index 1 (700).
            if (isForwardSearch)
            {
                while (startSearch <= endSearch)
                {
                    testIdx = ((startSearch + endSearch) >> 1) & 0x7fffffff;
                    testSpeedCamEvent = this.m_speedCamEventsTable[testIdx];
                    if (D2D < testSpeedCamEvent.m_distToDest)
                    {
                        startSearch = testIdx + 1;
                    }
                    else if (D2D == testSpeedCamEvent.m_distToDest)
                    {
                        index = testIdx;
                        break;
                    }
                    else
                    {
                        index = testIdx;
                        endSearch = testIdx - 1;
                    }
                }
            }
            else
            {
                while (startSearch <= endSearch)
                {
                    testIdx = ((startSearch + endSearch) >> 1) & 0x7fffffff;
                    testSpeedCamEvent = this.m_speedCamEventsTable[testIdx];
                    if (D2D > testSpeedCamEvent.m_distToDest)
                    {
                        endSearch = testIdx - 1;
                    }
                    else if (D2D == testSpeedCamEvent.m_distToDest)
                    {
                        index = testIdx;
                        break;
                    }
                    else
                    {
                        index = testIdx;
                        startSearch = testIdx + 1;
                    }
                }
            }
        }

        return index;
    }

    /// <summary>
    /// startD2D is the larger distance, nearer the driver. For 800 to 400 on [900, 700, 500, 300],
    /// indices 1 and 2 are returned. The result is null when either end finds nothing or the ends
    /// cross.
    /// </summary>
    public SpeedCamEvent[]? getSpeedCamArrayByRange(int startD2D, int endD2D)
    {
        SpeedCamEvent[]? speedCams = null;

        int startIdx = this.findIndexOfClosestSpeedCam(startD2D, true);
        int endIdx = this.findIndexOfClosestSpeedCam(endD2D, false);

        if (startIdx != -1 && endIdx != -1 && startIdx <= endIdx)
        {
            int numOfCams = endIdx - startIdx + 1;

            speedCams = new SpeedCamEvent[numOfCams];

            Array.Copy(m_speedCamEventsTable, startIdx, speedCams, 0, numOfCams);
        }

        return speedCams;
    }

    private bool fillSpeedCamEventByIndex(SpeedCamEvent speedCamEvent, int index)
    {
        bool rc = false;

        if (speedCamEvent != null
            && index >= 0
            && index < this.m_nextSpeedCamIndexToBuild
            && index < this.m_speedCamEventsTable.Length)
        {
            SpeedCamEvent sce = this.m_speedCamEventsTable[index];
            speedCamEvent.m_eventID = sce.m_eventID;
            speedCamEvent.m_linkID = sce.m_linkID;
            speedCamEvent.m_distToDest = sce.m_distToDest;
            speedCamEvent.m_range = sce.m_range;
            speedCamEvent.m_speedLimit = sce.m_speedLimit;
            speedCamEvent.m_eventType = sce.m_eventType;
            speedCamEvent.m_providerID = sce.m_providerID;
            rc = true;
        }

        return rc;
    }

    /// <summary>
    /// findSegments and findPois cast their argument to ClipDataQuadTree, so clip data has to come
    /// from here.
    /// </summary>
    public AClipData createClipData()
    {
        return new ClipDataQuadTree();
    }

    /// <summary>
    /// findQuadGroup collects the leaves and segment groups that meet the query box, and
    /// addSegmentGroups then merges them into clip.m_obj. An invalid query returns 0 and leaves
    /// m_objCount unchanged.
    /// </summary>
    public int findSegments(AClipData aclip)
    {
        ClipDataQuadTree clip = (ClipDataQuadTree)aclip;

        if (!aclip.queryValid())
        {
            return 0;
        }

        this.findQuadGroup(clip);
        this.addSegmentGroups(clip);

        return clip != null ? clip.m_objCount : 0;
    }

    /// <summary>
    /// Lists POIs in the leaves that meet the query box as indices into m_vPoiData, with flags 0.
    /// The POIs of each leaf are consecutive, so only a start index and a count are needed per
    /// leaf.
    /// </summary>
    public int findPois(AClipData aclip)
    {
        int iPoiCount = 0;

        if (!aclip.queryValid())
        {
            aclip.m_objCount = iPoiCount;
            return iPoiCount;
        }

        ClipDataQuadTree clip = (ClipDataQuadTree)aclip;

        this.findQuadGroup(clip);

        if (clip.m_obj == null)
        {
            clip.m_obj = new int[100];
            clip.m_flags = new int[100];
        }

        int leafId;
        int poisInLeaf = 0;

        // The leaf list ends at the first negative ID or at the group limit.
        for (int i = 0; i < ClipDataQuadTree.MAX_NUM_SEARCH_GROUPS; i++)
        {
            leafId = clip.m_qtLeafId[i];
            if (leafId < 0)
            {
                break;
            }

            int poiRef = this.getLeafPoi(leafId);
            if (poiRef >= 0)
            {
                // getLeafPoi packs the start index in the high half and the count in the low half.
                // 0x20003 means 3 POIs from index 2.
                int poisToCopy = poiRef & 0xffff;
                poiRef = poiRef >> 16;

                iPoiCount += poisToCopy;

                // On growth, the new arrays hold the new total plus 16, and only the entries
                // already written are copied. For example, with capacity 100, 98 stored and 5
                // more, the arrays grow to 119.
                if (iPoiCount >= clip.m_obj.Length)
                {
                    int[] pois = new int[iPoiCount + 16];
                    int[] flags = new int[iPoiCount + 16];
                    Array.Copy(clip.m_obj, 0, pois, 0, iPoiCount - poisToCopy);
                    Array.Copy(clip.m_flags, 0, flags, 0, iPoiCount - poisToCopy);
                    clip.m_obj = pois;
                    clip.m_flags = flags;
                }

                while (poisToCopy > 0)
                {
                    clip.m_obj[poisInLeaf] = poiRef;
                    clip.m_flags[poisInLeaf] = 0;
                    poisInLeaf++;
                    poiRef++;
                    poisToCopy--;
                }
            }
        }

        return aclip.m_objCount = iPoiCount;
    }

    /// <summary>
    /// Scans consecutive reference pairs for the leaf ID and returns the start index shifted left
    /// by 16 combined with the count, or -1 when the leaf has no POIs. The sentinel is only ever
    /// the second of a pair, so its leaf bits never match.
    /// </summary>
    private int getLeafPoi(int leafId)
    {
        int rc = -1;
        for (int i = 1; i < this.m_vPoiRef.Length; i++)
        {
            int s0 = this.m_vPoiRef[i - 1];
            int s1 = this.m_vPoiRef[i];
            if ((s0 & 0xffff) == leafId)
            {
                // The mask keeps the start index and drops the top bit. A count that is not
                // positive becomes 0.
                int refS = s0 & 0x7FFF0000;
                int refE = s1 & 0x7FFF0000;

                int iPOICount = refE - refS;
                if (iPOICount <= 0)
                {
                    iPOICount = 0;
                }

                rc = refS | (iPOICount >> 16);
                break;
            }
        }

        return rc;
    }

    public int findPolygons(AClipData aclip)
    {
        return 0;
    }

    /// <summary>
    /// Walks the preorder quad tree. Each node starts with a header byte: bits 4 to 7 give the
    /// level, bits 2 to 3 the quadrant, and the QT_ISLEAF bit marks a leaf. Inner nodes carry a
    /// 3-byte subtree size. Valid leaves carry two 2-byte crossing counts, 8 bytes of ranges, and
    /// 2-byte crossing IDs. Leaves that meet the box fill m_qtLeafId, and their ranges and
    /// crossing-list offsets fill the segment-group arrays.
    /// </summary>
    private void findQuadGroup(ClipDataQuadTree clip)
    {
        clip.reserveSearchStack(this.m_quadTreeDepth);
        clip.m_qtPathX1[0] = this.m_quadTreeX1;
        clip.m_qtPathY1[0] = this.m_quadTreeY1;
        clip.m_qtPathX2[0] = this.m_quadTreeX2;
        clip.m_qtPathY2[0] = this.m_quadTreeY2;

        int iProcessingOffset = 0;
        int iRgIndex1 = 0;
        int iSgIndex1 = 0;

        // Preorder sets a parent's tile at level minus 1 before any child reads it in
        // calculateTileBox.
        while (iProcessingOffset < this.m_quadTree.size())
        {
            bool isFinalChild;
            sbyte quadInfo = this.m_quadTree.get(iProcessingOffset++);
            sbyte quadLevel = (sbyte)((quadInfo >> 4) & 0x0F);
            sbyte quadIndex = (sbyte)((quadInfo >> 2) & 0x03);
            isFinalChild = (quadInfo & ClipDataQuadTree.QT_ISLEAF) != 0;

            // A zero header byte past the first four bytes is not parsed as a node. The walk jumps
            // to the recorded end of the deepest open subtree, scanning from the root while each
            // end still lies ahead, and stops if there is none.
            if (quadInfo == 0 && iProcessingOffset > 4)
            {
                int iNextValid = 0;
                for (int i = 0; i < this.m_quadTreeDepth; i++)
                {
                    if (iProcessingOffset >= clip.m_qtSkipPoints[i])
                    {
                        break;
                    }
                    iNextValid = clip.m_qtSkipPoints[i];
                }
                if (iNextValid <= 0)
                {
                    break;
                }
                iProcessingOffset = iNextValid;
                continue;
            }

            // Only a leaf with bit 0 set carries an ID and a validity byte. A leaf without valid
            // data consumes just these bytes, and no data block is skipped.
            int leafId = -1;   // store the base of the arrays
            if (isFinalChild)
            {
                bool leafValid = false;
                if ((quadInfo & 0x01) != 0)
                {
                    byte by0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    byte by1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    leafId = (by0 << 8) + by1;
                    quadInfo = this.m_quadTree.get(iProcessingOffset++);
                    leafValid = (quadInfo & 0x01) != 0;
                }
                if (!leafValid)
                {
                    continue;
                }
            }

            // Each node's skip point is cleared on entry, so a stale end from a sibling is never
            // used for a jump.
            calculateTileBox(clip, quadLevel, quadIndex);

            clip.m_qtSkipPoints[quadLevel] = -1;

            // The test is for no overlap between the query box and the tile. Edges that touch
            // still count as overlap.
            if (clip.m_x1 > clip.m_qtPathX2[quadLevel]
                || clip.m_y1 > clip.m_qtPathY2[quadLevel]
                || clip.m_x2 < clip.m_qtPathX1[quadLevel]
                || clip.m_y2 < clip.m_qtPathY1[quadLevel])
            {
                // A pruned leaf is stepped over as 4 count bytes, 8 range bytes and 2 bytes per
                // crossing. A pruned inner node skips its whole subtree.
                if (isFinalChild)
                {
                    sbyte by0 = this.m_quadTree.get(iProcessingOffset++), by1 = this.m_quadTree.get(iProcessingOffset++);
                    int size1 = ((by0 << 8) & 0xff00) + (by1 & 0xff);
                    by0 = this.m_quadTree.get(iProcessingOffset++);
                    by1 = this.m_quadTree.get(iProcessingOffset++);
                    int size2 = ((by0 << 8) & 0xff00) + (by1 & 0xff);
                    iProcessingOffset += 8;
                    iProcessingOffset += (size1 + size2) << 1;
                }
                else
                {
                    sbyte by0 = this.m_quadTree.get(iProcessingOffset++), by1 = this.m_quadTree.get(iProcessingOffset++), by2 = this.m_quadTree.get(iProcessingOffset++);
                    int childSize = ((by0 << 16) & 0xff0000) + ((by1 << 8) & 0xff00) + (by2 & 0xff);
                    iProcessingOffset += childSize;
                    clip.m_qtSkipPoints[quadLevel] = iProcessingOffset;
                }
            }
            else
            {
                // Reaching the leaf limit logs an error and ends the walk, so later leaves are
                // dropped.
                if (isFinalChild && iRgIndex1 >= ClipDataQuadTree.MAX_NUM_SEARCH_GROUPS)
                {
                    Logger.error("BiraryRepository.findQuadGroup: ClipDataQuadTree.MAX_NUM_SEARCH_GROUPS limit reached, stopping the search.");
                    break;
                }
                int size;
                if (isFinalChild)
                {
                    clip.m_qtLeafId[iRgIndex1++] = leafId;
                    bool hasSegments = false;
                    sbyte by0 = this.m_quadTree.get(iProcessingOffset++), by1 = this.m_quadTree.get(iProcessingOffset++);
                    int size1 = ((by0 << 8) & 0xff00) + (by1 & 0xff);
                    by0 = this.m_quadTree.get(iProcessingOffset++);
                    by1 = this.m_quadTree.get(iProcessingOffset++);
                    int size2 = ((by0 << 8) & 0xff00) + (by1 & 0xff);

                    // The size covers the range bytes and both crossing lists, and is skipped
                    // after the leaf is recorded.
                    size = 8;
                    if (size1 > 0)
                    {
                        size += (size1 << 1);
                    }
                    if (size2 > 0)
                    {
                        size += (size2 << 1);
                    }

                    int iOffsetSegmentInfo = iProcessingOffset;
                    int rngStart = 0;
                    int crossStart = 0;
                    // Search types below 10 record the navigation group: a plain ID range from
                    // start plus count, and the offset of the navigation crossing list.
                    if (clip.m_searchType < 10 && iSgIndex1 < ClipDataQuadTree.MAX_NUM_SEARCH_GROUPS)
                    {
                        by0 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        by1 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        int rngStartPlain = ((by0 << 8) & 0xff00) + (by1 & 0xff);

                        by0 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        by1 = this.m_quadTree.get(iOffsetSegmentInfo++);

                        int rngEndPlain = rngStartPlain + (((by0 << 8) & 0xff00) + (by1 & 0xff));

                        by0 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        by1 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        rngStart = ((by0 << 8) & 0xff00) + (by1 & 0xff);

                        by0 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        by1 = this.m_quadTree.get(iOffsetSegmentInfo++);
                        crossStart = rngStart + (((by0 << 8) & 0xff00) + (by1 & 0xff));

                        // A range start of 0 means empty, because addSegmentGroups ignores starts
                        // that are not positive. This matches segment ID 0 never being stored.
                        if (rngStartPlain > -1)
                        {
                            clip.m_segRangeStart[iSgIndex1] = rngStartPlain;
                            clip.m_segRangeEnd[iSgIndex1] = rngEndPlain;
                            hasSegments = true;
                        }
                        else
                        {
                            clip.m_segRangeStart[iSgIndex1] = 0;
                            clip.m_segRangeEnd[iSgIndex1] = 0;
                        }

                        // Crossing lists are recorded as byte positions in m_quadTree. A position
                        // is always past the leaf header, so 0 can mean no list.
                        if (size1 > 0)
                        {
                            clip.m_segCrossOffsetStart[iSgIndex1] = iOffsetSegmentInfo;
                            iOffsetSegmentInfo += (size1 << 1);
                            clip.m_segCrossOffsetEnd[iSgIndex1] = iOffsetSegmentInfo;
                            hasSegments = true;
                        }
                        else
                        {
                            clip.m_segCrossOffsetStart[iSgIndex1] = 0;
                            clip.m_segCrossOffsetEnd[iSgIndex1] = 0;
                        }

                        if (hasSegments)
                        {
                            iSgIndex1++;
                        }
                    }

                    // Search type 2 also records the render group. Its crossing list follows the
                    // navigation list, which is why the offset was advanced above.
                    if (clip.m_searchType == 2 && iSgIndex1 < ClipDataQuadTree.MAX_NUM_SEARCH_GROUPS)
                    {
                        hasSegments = false;

                        if (rngStart > -1)
                        {
                            clip.m_segRangeStart[iSgIndex1] = rngStart;
                            clip.m_segRangeEnd[iSgIndex1] = crossStart;
                            hasSegments = true;
                        }
                        else
                        {
                            clip.m_segRangeStart[iSgIndex1] = 0;
                            clip.m_segRangeEnd[iSgIndex1] = 0;
                        }

                        if (size2 > 0)
                        {
                            clip.m_segCrossOffsetStart[iSgIndex1] = iOffsetSegmentInfo;
                            iOffsetSegmentInfo += (size2 << 1);
                            clip.m_segCrossOffsetEnd[iSgIndex1] = iOffsetSegmentInfo;
                            hasSegments = true;
                        }
                        else
                        {
                            clip.m_segCrossOffsetStart[iSgIndex1] = 0;
                            clip.m_segCrossOffsetEnd[iSgIndex1] = 0;
                        }

                        if (hasSegments)
                        {
                            iSgIndex1++;
                        }
                    }

                }
                else
                {
                    sbyte by0 = this.m_quadTree.get(iProcessingOffset++), by1 = this.m_quadTree.get(iProcessingOffset++), by2 = this.m_quadTree.get(iProcessingOffset++);
                    int childSize = ((by0 << 16) & 0xff0000) + ((by1 << 8) & 0xff00) + (by2 & 0xff);
                    // Records where this subtree ends, so a zero header byte inside it can jump
                    // past it.
                    clip.m_qtSkipPoints[quadLevel] = iProcessingOffset + childSize;
                    size = 0;
                }
                iProcessingOffset += size;
            }
        }
        clip.m_numSegGroups = iSgIndex1;
    }

    /// <summary>
    /// Derives a node's tile from its parent's tile and quadrant index.
    /// </summary>
    private void calculateTileBox(ClipDataQuadTree clip, int qLevel, int qIndex)
    {
        if (qLevel == 0)
        {
            clip.m_qtPathX1[qLevel] = this.m_quadTreeX1;
            clip.m_qtPathY1[qLevel] = this.m_quadTreeY1;
            clip.m_qtPathX2[qLevel] = this.m_quadTreeX2;
            clip.m_qtPathY2[qLevel] = this.m_quadTreeY2;

            return;
        }

        sbyte qPrevLevel = (sbyte)(qLevel - 1);

        // Halving the sum and then clearing the sign bit works like an unsigned shift, so a sum
        // that overflows int still gives the right midpoint.
        int parentMidX = ((clip.m_qtPathX1[qPrevLevel] + clip.m_qtPathX2[qPrevLevel]) >> 1) & 0x7fffffff;
        int parentMidY = ((clip.m_qtPathY1[qPrevLevel] + clip.m_qtPathY2[qPrevLevel]) >> 1) & 0x7fffffff;
        // For parent (0, 0)-(100, 100), index 0 gives (0, 50)-(50, 100), index 1 gives (50,
        // 50)-(100, 100), index 2 gives (0, 0)-(50, 50) and index 3 gives (50, 0)-(100, 50).
        switch (qIndex)
        {
            case 0:
                {
                    clip.m_qtPathX1[qLevel] = clip.m_qtPathX1[qPrevLevel];
                    clip.m_qtPathY1[qLevel] = parentMidY;
                    clip.m_qtPathX2[qLevel] = parentMidX;
                    clip.m_qtPathY2[qLevel] = clip.m_qtPathY2[qPrevLevel];
                    break;
                }
            case 1:
                {
                    clip.m_qtPathX1[qLevel] = parentMidX;
                    clip.m_qtPathY1[qLevel] = parentMidY;
                    clip.m_qtPathX2[qLevel] = clip.m_qtPathX2[qPrevLevel];
                    clip.m_qtPathY2[qLevel] = clip.m_qtPathY2[qPrevLevel];
                    break;
                }
            case 2:
                {
                    clip.m_qtPathX1[qLevel] = clip.m_qtPathX1[qPrevLevel];
                    clip.m_qtPathY1[qLevel] = clip.m_qtPathY1[qPrevLevel];
                    clip.m_qtPathX2[qLevel] = parentMidX;
                    clip.m_qtPathY2[qLevel] = parentMidY;
                    break;
                }
            case 3:
                {
                    clip.m_qtPathX1[qLevel] = parentMidX;
                    clip.m_qtPathY1[qLevel] = clip.m_qtPathY1[qPrevLevel];
                    clip.m_qtPathX2[qLevel] = clip.m_qtPathX2[qPrevLevel];
                    clip.m_qtPathY2[qLevel] = parentMidY;
                    break;
                }
        }
    }

    /// <summary>
    /// Merges the plain ID ranges and sorted crossing lists of all groups into ascending segment
    /// IDs. A crossing ID is dropped if it is at or below the last emitted ID.
    /// </summary>
    private void addSegmentGroups(ClipDataQuadTree clip)
    {
        if (clip.m_numSegGroups == 0)
        {
            return;
        }

        int totalSegmentsToProcess = 0;

        int i;
        for (i = 0; i < clip.m_numSegGroups; i++)
        {
            if (clip.m_segRangeStart[i] > 0)
            {
                totalSegmentsToProcess += clip.m_segRangeEnd[i] - clip.m_segRangeStart[i];
            }
            if (clip.m_segCrossOffsetStart[i] > 0)
            {
                totalSegmentsToProcess += (clip.m_segCrossOffsetEnd[i] - clip.m_segCrossOffsetStart[i]) >> 1;
            }
        }

        // Capacity covers every range and crossing, plus one slot for the 0 that addSegmentToClip
        // writes after the last entry. The count is zeroed only when new arrays are allocated.
        if (clip.m_obj == null || clip.m_obj.Length <= (totalSegmentsToProcess + 1))
        {
            clip.m_objCount = 0;
            clip.m_obj = new int[totalSegmentsToProcess + 1];
            clip.m_flags = new int[totalSegmentsToProcess + 1];
        }

        // For each selector, -1 means choose again and -2 means exhausted. The loop ends when both
        // are exhausted.
        sbyte nextPlainRange = -1;
        sbyte nextCross = -1;
        int nextPlainValue = Int32.MaxValue;
        int nextCrossValue = Int32.MaxValue;

        // Each round picks the plain range with the lowest start and the crossing list with the
        // lowest head.
        while (nextPlainRange != -2 || nextCross != -2)
        {
            if (nextPlainRange == -1)
            {
                for (i = 0; i < clip.m_numSegGroups; i++)
                {
                    if (clip.m_segRangeStart[i] > 0 && nextPlainValue > clip.m_segRangeStart[i])
                    {
                        nextPlainValue = clip.m_segRangeStart[i];
                        nextPlainRange = (sbyte)i;
                    }
                }
                if (nextPlainRange == -1)
                {
                    nextPlainValue = Int32.MaxValue;
                    nextPlainRange = -2;
                }
            }

            if (nextCross == -1)
            {
                for (i = 0; i < clip.m_numSegGroups; i++)
                {
                    if (clip.m_segCrossOffsetStart[i] > 0)
                    {
                        int ptr = clip.m_segCrossOffsetStart[i];
                        byte by0 = (byte)this.m_quadTree.get(ptr++), by1 = (byte)this.m_quadTree.get(ptr++);
                        short nextVal = (short)(((by0 << 8) & 0xff00) + (by1 & 0xff));
                        if (nextCrossValue > nextVal)
                        {
                            nextCrossValue = nextVal;
                            nextCross = (sbyte)i;
                        }
                    }
                }
                if (nextCross == -1)
                {
                    nextCrossValue = Int32.MaxValue;
                    nextCross = -2;
                }
            }

            if (nextPlainRange != -2 || nextCross != -2)
            {
                int segID = 0;
                // A plain range is emitted whole when its start is not above the lowest crossing
                // head. Otherwise one crossing ID is emitted and its list advances by 2 bytes,
                // becoming 0 at its end.
                if (nextPlainValue <= nextCrossValue)
                {
                    segID = clip.m_segRangeStart[nextPlainRange];
                    for (; segID < clip.m_segRangeEnd[nextPlainRange]; segID++)
                    {
                        addSegmentToClip(clip, segID);
                    }
                    // segID ends one past the range, so it is stepped back to the last emitted ID
                    // for the duplicate check.
                    segID--;
                    clip.m_segRangeStart[nextPlainRange] = 0;
                    nextPlainValue = Int32.MaxValue;
                    nextPlainRange = -1;
                }
                else
                {
                    int ptr = clip.m_segCrossOffsetStart[nextCross];
                    byte by0 = (byte)this.m_quadTree.get(ptr++), by1 = (byte)this.m_quadTree.get(ptr++);
                    segID = (short)(((by0 << 8) & 0xff00) + (by1 & 0xff));
                    addSegmentToClip(clip, segID);
                    clip.m_segCrossOffsetStart[nextCross] += 2;
                    if (clip.m_segCrossOffsetStart[nextCross] >= clip.m_segCrossOffsetEnd[nextCross])
                    {
                        clip.m_segCrossOffsetStart[nextCross] = 0;
                    }
                    nextCrossValue = Int32.MaxValue;
                    nextCross = -1;
                }

                // Every crossing list is advanced past IDs at or below segID, then the lowest head
                // is chosen again. With range [5, 8) and crossings [6, 9], the output is 5, 6, 7
                // and then 9, since 6 is dropped.
                if (nextCross != -2)
                {
                    nextCrossValue = Int32.MaxValue;
                    nextCross = -1;
                    for (sbyte j = 0; j < clip.m_numSegGroups; j++)
                    {
                        short tmpVal = 0;
                        while (clip.m_segCrossOffsetStart[j] > 0)
                        {
                            int ptr = clip.m_segCrossOffsetStart[j];
                            byte by0 = (byte)this.m_quadTree.get(ptr++), by1 = (byte)this.m_quadTree.get(ptr++);
                            tmpVal = (short)(((by0 << 8) & 0xff00) + (by1 & 0xff));
                            if (tmpVal > segID)
                            {
                                break;
                            }
                            clip.m_segCrossOffsetStart[j] += 2;
                            if (clip.m_segCrossOffsetStart[j] >= clip.m_segCrossOffsetEnd[j])
                            {
                                clip.m_segCrossOffsetStart[j] = 0;
                            }
                        }
                        if (clip.m_segCrossOffsetStart[j] > 0 && nextCrossValue > tmpVal)
                        {
                            nextCrossValue = tmpVal;
                            nextCross = j;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a segment only if its bounding box meets the query box, because leaf membership only
    /// says the tile overlaps.
    /// </summary>
    private void addSegmentToClip(ClipDataQuadTree clip, int segID)
    {
        int segIdx = this.calcSegReadPosition(segID);

        if (segIdx != -1)
        {
            sbyte[] buff = this.getSegmentBlock(segIdx);
            int readOffset = this.getSegmentOffset(segIdx);

            bool isNavigationType = segID < this.m_renderSegmentMinID;

            byte by0 = (byte)buff[readOffset++];
            byte by1 = (byte)buff[readOffset++];
            byte by2 = (byte)buff[readOffset++];
            int startX = ((by0 << 16) & 0xff0000) + ((by1 << 8) & 0xff00) + (by2 & 0xff);

            by0 = (byte)buff[readOffset++];
            by1 = (byte)buff[readOffset++];
            by2 = (byte)buff[readOffset++];
            int startY = ((by0 << 16) & 0xff0000) + ((by1 << 8) & 0xff00) + (by2 & 0xff);

            readOffset++;    // skip info

            if (isNavigationType)
            {
                readOffset += 2; // skip name
            }

            by0 = (byte)buff[readOffset++];
            by1 = (byte)buff[readOffset++];

            if (!isNavigationType)
            {
                by0 &= 0x3F; // Use the 6 LSB of the first been because the 2 MSB are used to code the visual type
            }

            int nPoints = ((by0 << 8) & 0xff00) + (by1 & 0xff) + 1;

            int curX = startX;
            int curY = startY;

            int offsetStart = readOffset;

            int minX = startX;
            int minY = startY;
            int maxX = startX;
            int maxY = startY;

            // Walks the deltas once for the bounds. curX and curY end at the last point, which the
            // flag test below uses.
            for (int i = 1; i < nPoints; i++)
            {
                curX += buff[readOffset++];
                curY += buff[readOffset++];

                if (minX > curX)
                {
                    minX = curX;
                }

                if (minY > curY)
                {
                    minY = curY;
                }

                if (maxX < curX)
                {
                    maxX = curX;
                }

                if (maxY < curY)
                {
                    maxY = curY;
                }
            }

            // The test is inclusive at the edges.
            if (maxX >= clip.m_x1 && minX <= clip.m_x2 && maxY >= clip.m_y1 && minY <= clip.m_y2)
            {
                // Fill mode 1 stores route flags. Road type 3 with the first point inside and
                // visual type 4 gives 0x10 | 0x03 | 0x40 = 0x53.
                if (clip.m_fillFlags == 1)
                {
                    int routeFlags = 0;
                    if (startX >= clip.m_x1 && startX <= clip.m_x2 && startY >= clip.m_y1 && startY <= clip.m_y2)
                    {
                        routeFlags |= CLIP_MASK_FIRST_POINT_IN;
                    }
                    if (curX >= clip.m_x1 && curX <= clip.m_x2 && curY >= clip.m_y1 && curY <= clip.m_y2)
                    {
                        routeFlags |= CLIP_MASK_LAST_POINT_IN;
                    }
                    routeFlags |= this.getSegmentRoadType(segID) & CLIP_MASK_ROAD_TYPE;
                    sbyte vType = this.getSegmentVisualType(segID);
                    if (vType == 4)
                    {
                        routeFlags |= CLIP_MASK_VT_ROUNDABOUT;
                    }
                    else if (vType == 6 || vType == 5)
                    {
                        routeFlags |= CLIP_MASK_VT_CONNECTOR;
                    }
                    clip.m_flags[clip.m_objCount] = routeFlags;
                }
                else
                {
                    // Any other mode stores the smallest squared distance from the query box
                    // centre to any edge of the polyline. A single-point segment has no edges and
                    // keeps Int32.MaxValue.
                    sbyte dx, dy;
                    int midX = ((clip.m_x1 + clip.m_x2) >> 1);
                    int midY = ((clip.m_y1 + clip.m_y2) >> 1);

                    curX = startX;
                    curY = startY;

                    readOffset = offsetStart; // reset to first point

                    int minDist = Int32.MaxValue;

                    for (int i = 1; i < nPoints; i++)
                    {
                        dx = buff[readOffset++];
                        dy = buff[readOffset++];

                        int sqrDist = GeomUtils.pointToLineSqrDistance(midX, midY, curX, curY, curX + dx, curY + dy);
                        if (minDist > sqrDist)
                        {
                            minDist = sqrDist;
                        }

                        curX += dx;
                        curY += dy;
                    }
                    clip.m_flags[clip.m_objCount] = minDist;
                }

                // A 0 after the last entry ends the list, so the arrays always need one spare
                // slot.
                clip.m_obj[clip.m_objCount] = segID;
                clip.m_objCount++;
                clip.m_obj[clip.m_objCount] = 0;
            }
        }
    }

    /// <summary>
    /// Walks the whole quad tree without pruning, with the same node and jump rules as
    /// findQuadGroup, when a full route is loaded. Each node becomes a line of text with its
    /// offset, leaf ID, indent by level, level and quadrant, tile box, and for valid leaves the
    /// range starts and counts.
    /// </summary>
    private void dumpQuadTree()
    {
        if (!this.m_hasFullRoute)
        {
            return;
        }
        int iProcessingOffset = 0;
        String line;
        ClipDataQuadTree clip = (ClipDataQuadTree)createClipData();
        clip.reserveSearchStack(m_quadTreeDepth);
        while (iProcessingOffset < this.m_quadTree.size())
        {
            line = iProcessingOffset.ToString();
            while (line.Length < 6)
            {
                line = " " + line;
            }
            sbyte quadInfo = this.m_quadTree.get(iProcessingOffset++);
            sbyte quadLevel = (sbyte)((quadInfo >> 4) & 0x0f);
            sbyte quadIndex = (sbyte)((quadInfo >> 2) & 0x03);
            bool isFinalChild = (quadInfo & ClipDataQuadTree.QT_ISLEAF) != 0;
            bool hasData = isFinalChild && (quadInfo & 0x01) == 0x01;

            // This must match the jump rule in findQuadGroup, or the two walks would read nodes at
            // different offsets.
            if (quadInfo == 0 && iProcessingOffset > 4)
            {
                int iNextValid = 0;
                for (int i = 0; i < this.m_quadTreeDepth; i++)
                {
                    if (iProcessingOffset >= clip.m_qtSkipPoints[i])
                    {
                        break;
                    }
                    iNextValid = clip.m_qtSkipPoints[i];
                }
                if (iNextValid <= 0)
                {
                    break;
                }
                iProcessingOffset = iNextValid;
                continue;
            }

            int leafId = -1;
            bool leafValid = false;
            if (isFinalChild)
            {
                if (hasData)
                {
                    byte by0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    byte by1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    leafId = (by0 << 8) + by1;
                    quadInfo = this.m_quadTree.get(iProcessingOffset++);
                    leafValid = (quadInfo & 0x01) != 0;
                }
            }
            line += leafId == -1 ? "  -" : "  " + leafId;
            for (int i = -1; i <= quadLevel; i++)
            {
                line += "  ";
            }

            line += quadLevel + "  " + quadIndex;

            calculateTileBox(clip, quadLevel, quadIndex);

            line += "  ((" + clip.m_qtPathX1[quadLevel] + "," + clip.m_qtPathY1[quadLevel] + "),("
                + clip.m_qtPathX2[quadLevel] + "," + clip.m_qtPathY2[quadLevel] + "))";

            clip.m_qtSkipPoints[quadLevel] = -1;

            if (!isFinalChild)
            {
                int b0 = (byte)this.m_quadTree.get(iProcessingOffset++), b1 = (byte)this.m_quadTree.get(iProcessingOffset++), b2 = (byte)this.m_quadTree.get(iProcessingOffset++);
                int childSize = ((b0 << 16) & 0xff0000) + ((b1 << 8) & 0xff00) + (b2 & 0xff);
                clip.m_qtSkipPoints[quadLevel] = iProcessingOffset + childSize;
            }
            else if (leafValid)
            {
                int b0 = (byte)this.m_quadTree.get(iProcessingOffset++), b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nNavCrossings = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));
                b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nMapCrossings = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));
                b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nNavStart = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));
                b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nNavRanges = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));
                b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nMapStart = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));
                b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                short nMapRanges = (short)(((b0 << 8) & 0xff00) + (b1 & 0xff));

                line += "  Nav: (" + nNavStart + "->..) " + nNavRanges + "/" + nNavCrossings
                            + "  Map :(" + nMapStart + "->..) " + nMapRanges + "/" + nMapCrossings;

                for (int i = 0; i < nNavCrossings; i++)
                {
                    b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                }

                for (int i = 0; i < nMapCrossings; i++)
                {
                    b0 = (byte)this.m_quadTree.get(iProcessingOffset++);
                    b1 = (byte)this.m_quadTree.get(iProcessingOffset++);
                }
            }
        }
    }

    /// <summary>
    /// For each ID in the navigation range and then the render range, fills the segment with names
    /// and both link directions and writes a summary with Console.Write.
    /// </summary>
    private void dumpSegments(int indexStart, int indexCount, int indexStartRendering, int indexCountRendering)
    {
        int i, j;
        Segment emptySeg = new Segment();
        Link nLink = new Link();
        Link rLink = new Link();
        String msg;

        for (i = indexStart; i < indexStart + indexCount; i++)
        {
            msg = "Seg " + i + ":";
            if (this.fillSegmentWithNames(i, emptySeg) == 1)
            {
                msg += " type=" + (emptySeg.m_typeNavigation ? "nav" : "map");
                msg += " r.type=" + emptySeg.m_roadType;
                msg += " v.type=" + emptySeg.m_visualType;
                msg += " n.points=" + emptySeg.m_nPoints;
                msg += " n.names=" + emptySeg.m_numNames;
                msg += " (" + this.getSegmentFirstX(i) + "," + this.getSegmentFirstY(i) + ")-"
                    + "(" + this.getSegmentLastX(i) + "," + this.getSegmentLastY(i) + ")";

                Console.Write(msg);

                msg = " Link " + i + ":";
                if (this.fillLink(i, nLink) == 1)
                {
                    msg += " dist=" + nLink.m_distanceToDestination;
                    msg += " next=" + nLink.m_nextLink;
                    msg += " succ:";
                    for (j = 0; j < nLink.m_numSuccessors; j++)
                    {
                        msg += nLink.m_successors[j] + ",";
                    }
                }
                else
                {
                    msg += "READ FAILED!";
                }
                Console.Write(msg);

                msg = " Link " + (-i) + ":";
                if (this.fillLink(-i, rLink) == 1)
                {
                    msg += " dist=" + rLink.m_distanceToDestination;
                    msg += " next=" + rLink.m_nextLink;
                    msg += " succ:";
                    for (j = 0; j < rLink.m_numSuccessors; j++)
                    {
                        msg += rLink.m_successors[j] + ",";
                    }
                }
                else
                {
                    msg += "READ FAILED!";
                }
            }
            else
            {
                msg += "READ FAILED!";
            }
        }

        if (indexStartRendering >= 0)
        {
            for (i = indexStartRendering; i < indexStartRendering + indexCountRendering; i++)
            {
                msg = "Seg " + i + ":";
                if (this.fillSegmentWithNames(i, emptySeg) == 1)
                {
                    msg += " type=" + (emptySeg.m_typeNavigation ? "nav" : "map");
                    msg += " r.type=" + emptySeg.m_roadType;
                    msg += " v.type=" + emptySeg.m_visualType;
                    msg += " n.points=" + emptySeg.m_nPoints;
                    msg += " n.names=" + emptySeg.m_numNames;
                    msg += " (" + this.getSegmentFirstX(i) + "," + this.getSegmentFirstY(i) + ")-"
                        + "(" + this.getSegmentLastX(i) + "," + this.getSegmentLastY(i) + ")";

                    Console.Write(msg);

                    msg = " Link " + i + ":";
                    if (this.fillLink(i, nLink) == 1)
                    {
                        msg += " dist=" + nLink.m_distanceToDestination;
                        msg += " next=" + nLink.m_nextLink;
                        msg += " succ:";
                        for (j = 0; j < nLink.m_numSuccessors; j++)
                        {
                            msg += nLink.m_successors[j] + ",";
                        }
                    }
                    else
                    {
                        msg += "READ FAILED!";
                    }
                    Console.Write(msg);

                    msg = " Link " + i + ":";
                    if (this.fillLink(-i, rLink) == 1)
                    {
                        msg += " dist=" + rLink.m_distanceToDestination;
                        msg += " next=" + rLink.m_nextLink;
                        msg += " succ:";
                        for (j = 0; j < rLink.m_numSuccessors; j++)
                        {
                            msg += rLink.m_successors[j] + ",";
                        }
                    }
                    else
                    {
                        msg += "READ FAILED!";
                    }
                }
                else
                {
                    msg += "READ FAILED!";
                }
            }
        }
    }

    /// <summary>
    /// Walks the name-to-sound pairs, decoding each name from m_names, and then fetches every
    /// stored sound blob by index.
    /// </summary>
    private void dumpSoundData()
    {

        for (sbyte i = 0; i < this.m_name2SoundID.Length; i += 2)
        {
            char[]? sName = TextUtil.getComplexUtf(this.m_names, this.m_name2SoundID[i], 0, false);
            if (sName != null)
            {
                String sSound = new String(sName);
            }
        }

        for (sbyte i = 0; i < this.getNumSounds(); i++)
        {
            sbyte[]? wavData = this.getSoundBLOB(i);
        }
    }

    /// <summary>
    /// Keeps the low 24 bits: 0x01ABCDEF becomes 0xABCDEF.
    /// </summary>
    public virtual int calcSoundReadPosition(int offset)
    {
        return offset & 0xFFFFFF;
    }

    /// <summary>
    /// Scans the pairs on even positions for the name offset and returns the blob of the first
    /// match. It returns null for INVALID_OFFSET or no match. With [120, 3, 450, 7], offset 450
    /// gives sound 7.
    /// </summary>
    public virtual sbyte[]? getSound(int nameOffset)
    {
        sbyte[]? rc = null;
        if (nameOffset != INVALID_OFFSET)
        {
            short i = 0;

            for (; i < this.m_name2SoundID.Length; i += 2)
            {
                if (this.m_name2SoundID[i] == nameOffset)
                {
                    short sndIdx = this.m_name2SoundID[i + 1];

                    rc = this.getSoundBLOB(sndIdx);
                    break;
                }
            }
        }
        return rc;
    }

    /// <summary>
    /// Returns milliseconds on the DateTime tick scale, as set from the header's age offset.
    /// </summary>
    public virtual long getTrafficUpdateTime()
    {
        return this.m_trafficUpdateTime;
    }

    /// <summary>
    /// These versions go back to 0 with every new header and are copied by copyFrom. Nothing here
    /// reads them except their getters.
    /// </summary>
    public virtual void setTrafficDataVer(int trafficDataVer)
    {
        this.m_trafficDataVer = trafficDataVer;
    }

    public virtual int getTrafficDataVer()
    {
        return this.m_trafficDataVer;
    }

    public virtual void setSpeedCamDataVer(int speedCamDataVer)
    {
        this.m_speedCamDataVer = speedCamDataVer;
    }

    public virtual int getSpeedCamDataVer()
    {
        return this.m_speedCamDataVer;
    }

    public virtual void setSoundsDataVer(int soundDataVer)
    {
        this.m_soundDataVer = soundDataVer;
    }

    public virtual int getSoundDataVer()
    {
        return this.m_soundDataVer;
    }
}
