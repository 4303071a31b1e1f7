using System;
using System.Threading;
using bambino.common;
using bambino.common.app;
using bambino.common.util;

namespace bambino.repository
{
	/// <summary>
	/// This class manages an array of array of bytes.
	/// The objective is to avoid key memory blowout by saving shunks of the
	/// memory in temporary files, thus extending the available virtual memory
	/// to the size supported by the file system.
	/// The class provides also temporary memory clean up when its size grows to
	/// the limit of the maxBlocksInMemory (this is not a real-time alternative
	/// to the saving in files).
	/// </summary>
	public class PagedByteArray {
		// should be TRUE only in DEBUGGING sessions 
		// disable for better performance
		private const bool DEBUG = false;
		private const bool DEBUG_STAT = false;

		// valid memory cache state
		private const sbyte BS_IN_MEMORY = 0x01;

		// valid file state
		private const sbyte BS_IN_FILE = 0x02;

		// editing mode flag - NOT expecting GC until committed
		private const sbyte BS_EDIT = 0x04;

		// reserved for client tracking purposes
		private const sbyte BS_TAG = 0x08;

		// last access time of a cached memory block far in the future 
		// (the use of timeStamp() is never going to exceed this limit)
		private const int TIME_STAMP_FUTURE = int.MaxValue;

		// last access time of a freshly uncached memory block
		private const int TIME_STAMP_OLD = -1;

		// amount of milliseconds during which the memory scavenger accumulates 
		// candidates for temporary removal from the cache at the peak usage time
		private const int STAT_PEAK_RECYCLE_PERIOD = 1000;

		// reason strings
		private const string STR_GC = "GC";
		private const string STR_LIMIT = "Limit";


		// list of memory (+file) blocks
		private ChunkedArray m_data; // Vector

		// number of block cached in memory
		private int m_numBlocksInMemory = 0;

		// memory cache limit: maximum
		private int m_maxBlocksInMemory = 0;

		// memory cache limit during "heavy off peak usage" (by memory scavenger)
		private int m_offPeakBlocksInMemory = 0;

		// expiration age parameter of cached memory blocks that are candidates for
		// eviction from the cache when it exceeds the limits
		private int m_gcAgeParameter = 0;

		// reference time at project init for time stamps
		private long m_startTime;

		// time stamp of the latest use of a cached memory block (or copy)
		private int m_lastUsedTimeStamp = -1;

		// temporary file manager (null if caching by file is not desired)
		private ITmpFileManager m_tmpFileManager = null;

		// the file name prefix for this session of this type of data
		private string m_filePrefix = null;

		// error messages prefix for this type of data
		private string m_dataType = null;

		// byte counter for statistics purposes
		private int m_statTotalSize = 0;
		private int m_statInMemorySize = 0;
		private int m_statRecyclePeriod;

		internal PagedByteArray(int maxBlocks, string dataType, ITmpFileManager tmpFileManager) {

			m_dataType = dataType;
			m_tmpFileManager = tmpFileManager;
			m_data = new ChunkedArray(maxBlocks, 5);

			// Milliseconds since DateTime's epoch; this also makes a session-unique file prefix.
			m_startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
			m_filePrefix = m_startTime + ".";
			m_lastUsedTimeStamp = -1;

			m_statTotalSize = 0;
			m_statInMemorySize = 0;
			m_statRecyclePeriod = TIME_STAMP_FUTURE;
		}

		/// <summary>
		/// This method enables the built-in memory scavenger to free memory taken
		/// by cached blocks.
		/// </summary>
		/// <param name="maxBlocksInMemory">Memory cache limit in blocks</param>
		/// <param name="offPeakBlocksInMemory">Memory cache limit during off-peak time</param>
		/// <param name="gcAgeParameter">Expiration age parameter of blocks candidates for caching</param>
		public virtual void initGarbageCollector(int maxBlocksInMemory, int offPeakBlocksInMemory, int gcAgeParameter) {
			DevUtil.ASSERT(offPeakBlocksInMemory <= maxBlocksInMemory);
			// The age cutoff must exceed the peak recycle period.
			DevUtil.ASSERT(gcAgeParameter > STAT_PEAK_RECYCLE_PERIOD);
			m_maxBlocksInMemory = maxBlocksInMemory;
			m_offPeakBlocksInMemory = offPeakBlocksInMemory;
			m_gcAgeParameter = gcAgeParameter;
		}

		/// <summary>
		/// Getter method.
		/// </summary>
		/// <returns>Current number of blocks</returns>
		public virtual int getNumBlocks() {
			return m_data.size();
		}

		/// <summary>
		/// Call this method to get a valid index for new block allocation.
		/// Note that the block is not immediately available until committed by the
		/// client code using commitNewBlock at a later time when the master array and
		/// the IOBuffer are surely in place.
		/// </summary>
		/// <param name="blockSize">The maximum potential size of the block that will be written, can be 0 on the Lightweight</param>
		/// <returns>The first new valid index, or -1 if something went wrong</returns>
		public virtual int allocateNewBlock(int blockSize)
		{
			return allocateNewBlock(blockSize, m_data.size());
		}

		/// <summary>
		/// Call this method to get a valid index for new block allocation.
		/// Note that the block is not immediately available until committed by the
		/// client code using commitNewBlock at a later time when the master array and
		/// the IOBuffer are surely in place.
		/// </summary>
		/// <param name="blockSize"></param>
		/// <param name="requiredIndex">Controls index allocation. If index is not avail. it fails</param>
		/// <returns></returns>
		public virtual int allocateNewBlock(int blockSize, int requiredIndex) {
			lock (this) {
				int result;
				// requiredIndex must be below the capacity given at construction; otherwise -1 is
				// returned.
				DevUtil.ASSERT(requiredIndex < m_data.capacity());
				if (requiredIndex < m_data.capacity()) {
					// delete in case block with this id already exists, set entry to null
					delete(requiredIndex);

					ByteArrayRecord r = new ByteArrayRecord(blockSize);

					// add new reference
					m_data.set(requiredIndex, r);

					// The new block counts toward the limit right away, but it is in edit state
					// and cannot be evicted until committed.
					m_numBlocksInMemory++;

					uncacheOldBlocks();

					result = requiredIndex;
				} else {
					result = -1;
				}
				return result;
			}
		}

		/// <summary>
		/// Register the last block as valid and committed for writing operation.
		/// </summary>
		/// <param name="iBlock">The block index allocated through a previous call of allocateNewBlock</param>
		/// <param name="tryKeepInCache">Indicates whether or not the client thinks it useful keeping this memory block in the cache based on its own context knowledge</param>
		public virtual void commitNewBlock(int iBlock, bool tryKeepInCache) {
			lock (this) {
				ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);
				DevUtil.ASSERT(r != null);
				DevUtil.ASSERT(r.m_data != null);
				// Only a freshly allocated block may be committed; committing twice fails this
				// check.
				DevUtil.ASSERT(r.isInMemory() && r.isEditing() && !r.isInFile());
 
				// it was obtained for editing - it's in memory
				if (tryKeepInCache) {
					r.m_lastAccessTime = timeStamp();
				} else {
					r.m_lastAccessTime = TIME_STAMP_OLD;
				}
				// Clears the edit flag so the block can be evicted; the block is not in a file
				// yet.
				r.m_status = BS_IN_MEMORY;

				// allow GC in the future
				uncacheOldBlocks();
			}
		}

		/// <summary>
		/// Gets the requested block from memory cache or from a working file
		/// in the event of cache miss.
		/// Note that no data copy happens to return the requested block quickly.
		/// This calls cacheBlock internally
		/// </summary>
		/// <param name="iBlock"></param>
		public virtual sbyte[] getBlock(int iBlock) {
			return cacheBlock(iBlock);
		}

		/// <summary>
		/// Discard all the memory blocks.
		/// </summary>
		public virtual void clear()
		{
			lock (this) {
				for (int i = m_data.size() - 1; i >= 0; i--) {
					delete(i);
				}
				m_data.clear(true);

				// Every delete of an in-memory block must have decremented the counter.
				DevUtil.ASSERT(m_numBlocksInMemory == 0);
				m_numBlocksInMemory = 0;
			}
		}

		/// <summary>
		/// Discard memory blocks that exist in this oject and copy memory blocks from
		/// a different cache into this one.
		/// calls block commit after block copy
		/// </summary>
		/// <param name="other">The source of the copy</param>
		public virtual void copyFrom(PagedByteArray other) {
			// The copy only proceeds when the source's blocks fit in this array's capacity;
			// otherwise nothing is copied.
			DevUtil.ASSERT(other.m_data.size() <= m_data.capacity());

			if (other.m_data.size() <= m_data.capacity()) {
				clear();

				// get the source blocks
				for (int srcID = 0; srcID < other.m_data.size(); srcID++) {
					sbyte[] srcMem = other.getBlock(srcID);
					// a slot that the source does not hold (deleted or never set) stays empty
					if (srcMem == null) {
						continue;
					}

					// allocate the destination blocks
					int dstID = allocateNewBlock(srcMem.Length, srcID);

					// Indexes match because each block is allocated at its source index, so the
					// sound ids of the names lookup still point at their sounds.
					DevUtil.ASSERT(srcID == dstID);

					// copy the data between blocks
					sbyte[] dstMem = getBlock(dstID);
					System.Array.Copy(srcMem, 0, dstMem, 0, srcMem.Length);

					// finalize
					commitNewBlock(dstID, true);
				}
			}
		}
		
		/// <summary>
		/// Side utils: tag block for various clean up purpose.
		/// </summary>
		/// <param name="iBlock"></param>
		/// <param name="val"></param>
		public virtual void setTag(int iBlock, bool val) {
			lock (this) {
				ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);
				if (r != null) {
					if (val) {
						r.m_status |= BS_TAG;
					} else {
						r.m_status &= (sbyte)~BS_TAG;
					}
				}
			}
		}

		/// <summary>
		/// Getter for a block tag.
		/// </summary>
		/// <param name="iBlock"></param>
		public virtual bool getTag(int iBlock) {
			ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);
			return r != null && (r.m_status & BS_TAG) != 0;
		}

		/// <summary>
		/// Sets the block to null but keeps its status information
		/// </summary>
		/// <param name="iBlock"></param>
		public virtual void delete(int iBlock)
		{
			lock (this) {
				ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);
				if (r != null) {
					if (r.isInMemory()) {
						r.m_data = null;
						m_numBlocksInMemory--;
					}
					// Deleted records stay in place with status 0, so the index keeps its slot;
					// cacheBlock then returns null data for them.
					r.m_lastAccessTime = timeStamp();
					r.m_status = 0;
				}
			}
		}

		/// <summary>
		/// Method formerly known as computeTimeStamp.
		/// Make sure that the same timeStamp is never returned twice.
		/// If Date does not provide millisecond resolution just
		/// make then up.
		/// Note that millisecond resolution allows for 24 days
		/// of up time without collision.
		/// </summary>
		/// <returns></returns>
		private int timeStamp() {
			// Milliseconds since construction; an int holds about 24 days before overflowing.
			int result = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond - m_startTime);
			if (result <= m_lastUsedTimeStamp) {
				// Two calls in the same millisecond still get distinct, increasing stamps.
				result = m_lastUsedTimeStamp + 1;
			}
			m_lastUsedTimeStamp = result;
			return m_lastUsedTimeStamp;
		}

		/// <summary>
		/// Formerly known as getBlockFileName.
		/// </summary>
		/// <param name="iBlock"></param>
		private string blockFileName(int iBlock) {
			// Data type plus session start time, so different arrays and sessions never share a
			// file.
			return m_dataType + "." + m_filePrefix + Utilities.Int2String(iBlock);
		}

		/// <summary>
		/// If unknown to the cache, cache a block based on index and return
		/// either freshly retrieved block from the file system or if cached, return the in memory block.
		/// Formerly known as getter and setBlockInMemory.
		/// </summary>
		/// <param name="iBlock">Index of block to cache</param>
		private sbyte[] cacheBlock(int iBlock)
		{
			lock (this) {
				ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);
				if (r != null) {
					// A block that is neither in memory nor in a file, such as a deleted one,
					// returns its null data.
					if (!r.isInMemory() && r.isInFile()) {
						DevUtil.ASSERT(r.m_data == null);
						// not in memory, don't pass NULL pointers to file system
						r.m_data = m_tmpFileManager.read(blockFileName(iBlock));

						DevUtil.ASSERT(r.m_data != null);

						if (r.m_data != null) {
							// load in memory
							r.m_lastAccessTime = timeStamp();
							r.m_status |= BS_IN_MEMORY;

							// Reloading can push the count past the limit, so other old blocks are
							// evicted right after.
							m_numBlocksInMemory++;

							// allow GC in the future
							uncacheOldBlocks();
						}
					} else {

						DevUtil.ASSERT(r.m_data != null);

						// update the last accessed time
						r.m_lastAccessTime = timeStamp();
					}
					return r.m_data;
				} else {
					return null;
				}
			}
		}
		
		/// <summary>
		/// Removes the block from memory cache and saves it in the file system
		/// The index will still fail to reserve for new blocks indifinetly.
		/// </summary>
		/// <param name="iBlock">The index of the block</param>
		/// <param name="dbgReason">The reason of the removal for debugging purposes</param>
		private void uncacheBlock(int iBlock, string dbgReason) {
			DevUtil.ASSERT(iBlock >= 0 && iBlock < m_data.size());

			ByteArrayRecord r = (ByteArrayRecord)m_data.get(iBlock);

			DevUtil.ASSERT(r != null && !r.isEditing());

			if (r != null && m_tmpFileManager != null){
				// Blocks saved earlier are not written again when evicted once more; their data
				// does not change after commit.
				if (!r.isInFile()) { // not written to the file yet, save now
					// write it down
					if (m_tmpFileManager.write(blockFileName(iBlock), r.m_data, 0, r.m_data.Length)) {
						r.m_status |= BS_IN_FILE;
					} else {
						Logger.error("PagedByteArray(" + m_dataType + ").saveToFile(" + iBlock + ") FAILED! Thread name:" + Thread.CurrentThread.Name);
					}
				}
				// If the write failed the block stays in memory and the counter is unchanged.
				if (r.isInFile()) {
					// safely deallocate memory
					r.m_data = null;
					r.m_status &= (sbyte)~BS_IN_MEMORY;
					// A negative stamp marks the block as having been evicted at that time.
					r.m_lastAccessTime = -timeStamp();
					m_numBlocksInMemory--;
				}
			}
		}

		public void runGC() {
			// Checked once without the lock to skip locking in the common case, then again under
			// it.
			if (m_numBlocksInMemory > m_offPeakBlocksInMemory && m_tmpFileManager != null) {
				lock (this) {
					if (m_numBlocksInMemory > m_offPeakBlocksInMemory) {
						int referenceTime = timeStamp();
						while (m_numBlocksInMemory > m_offPeakBlocksInMemory) {
							// try uncache oldest until nothing changes
							if (!uncacheOldestBlock(referenceTime - m_gcAgeParameter)) {
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Formerly known as gcOldBlocks, this method makes sure memory sits
		/// reasonably low by removing old blocks when the cache size exceeds the limit.
		/// </summary>
		private void uncacheOldBlocks() {
			if (m_tmpFileManager != null) {
				// With a limit of 0, set until initGarbageCollector runs, every block that can be
				// evicted is moved to a file.
				while (m_numBlocksInMemory > m_maxBlocksInMemory) {
					// remove oldest blocks until nothing is uncachable
					if (!uncacheOldestBlock(TIME_STAMP_FUTURE)) {
						break;
					}
				}

				// clear and age the temporary buffer
				runGC();
			}
		}

		/// <summary>
		/// This method walks through the cache and recycles the oldest block unused
		/// since the time "before" when possible.
		/// </summary>
		private bool uncacheOldestBlock(int olderThanThis) {
			int oldestCanditateIndex = -1;
			int refTime = olderThanThis;

			for (int i = m_data.size() - 1; i >= 0; i--) {
				ByteArrayRecord r = (ByteArrayRecord)m_data.get(i);
				// Scans for the smallest access time below the cutoff; the cutoff falls as
				// candidates are found, so the oldest one wins.
				if (r != null && r.isInMemory() && !r.isEditing() && r.m_lastAccessTime < refTime) {
					// remember this as candidate
					refTime = r.m_lastAccessTime;
					oldestCanditateIndex = i;
				}
			}

			if (oldestCanditateIndex != -1) {
				// purge the oldest candidate
				if (olderThanThis == TIME_STAMP_FUTURE) {
					uncacheBlock(oldestCanditateIndex, STR_LIMIT);
				} else {
					uncacheBlock(oldestCanditateIndex, STR_GC);
				}
			}
			return !(oldestCanditateIndex == -1);
		}

		private void dump()
		{
		}

		private void printStat()
		{
		}

		private class ByteArrayRecord
		{
			internal sbyte[] m_data;
			internal int m_lastAccessTime;
			internal sbyte m_status;

			public ByteArrayRecord(int size)
			{
				m_data = new sbyte[size];
				m_lastAccessTime = TIME_STAMP_FUTURE;
				// New blocks are in memory and editing until commitNewBlock clears the edit flag.
				m_status = BS_IN_MEMORY | BS_EDIT;
			}

			internal bool isInMemory() {
				return (m_status & BS_IN_MEMORY) != 0;
			}

			internal bool isInFile()
			{
				return (m_status & BS_IN_FILE) != 0;
			}

			internal bool isEditing()
			{
				return (m_status & BS_EDIT) != 0;
			}
		}


		/// <summary>
		/// Unit test stub method.
		/// </summary>
		public static void UnitTest(ITmpFileManager tmpFileManager) {
		}
	}
}
