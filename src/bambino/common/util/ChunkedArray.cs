namespace bambino.common.util {

	/// <summary>
	/// A list of objects with a fixed number of slots, whose storage grows a chunk of slots at a
	/// time.
	/// </summary>
	public class ChunkedArray {

		private int m_capacity;
		private int m_chunkSize;
		private object[][] m_chunks = new object[0][];
		private int m_size;             // one past the highest slot set

		public ChunkedArray(int capacity, int chunkSize) {
			m_capacity = capacity;
			m_chunkSize = chunkSize;
		}

		public virtual int capacity() {
			return m_capacity;
		}

		public virtual int size() {
			return m_size;
		}

		/// <summary>
		/// The object in the slot, or null for a slot never set or at or past size().
		/// </summary>
		public virtual object get(int index) {
			return index < m_size ? m_chunks[index / m_chunkSize][index % m_chunkSize] : null;
		}

		/// <summary>
		/// Sets a slot below capacity(), growing size() and the storage as needed.
		/// </summary>
		public virtual void set(int index, object value) {
			int chunk = index / m_chunkSize;
			if (chunk >= m_chunks.Length) {
				int oldLength = m_chunks.Length;
				System.Array.Resize(ref m_chunks, chunk + 1);
				for (int i = oldLength; i <= chunk; i++) {
					m_chunks[i] = new object[m_chunkSize];
				}
			}
			m_chunks[chunk][index % m_chunkSize] = value;
			if (index >= m_size) {
				m_size = index + 1;
			}
		}

		/// <summary>
		/// Empties the list; with freeStorage its storage goes too.
		/// </summary>
		public virtual void clear(bool freeStorage) {
			if (freeStorage) {
				m_chunks = new object[0][];
			} else {
				foreach (object[] chunk in m_chunks) {
					System.Array.Clear(chunk);
				}
			}
			m_size = 0;
		}
	}
}
