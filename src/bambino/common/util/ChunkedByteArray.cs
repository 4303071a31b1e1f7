namespace bambino.common.util {

	/// <summary>
	/// A byte array kept in chunks of a fixed size, so that a large one needs no single large
	/// array.
	/// </summary>
	public class ChunkedByteArray {

		internal const int CHUNK_SIZE = 4096;

		private sbyte[][] m_chunks = new sbyte[0][];
		private int m_size;

		/// <summary>
		/// Makes the array size bytes long, every byte 0.
		/// </summary>
		public virtual void alloc(int size) {
			m_chunks = RectangularArrays.ReturnRectangularSbyteArray((size + CHUNK_SIZE - 1) / CHUNK_SIZE, CHUNK_SIZE);
			m_size = size;
		}

		public virtual int size() {
			return m_size;
		}

		public virtual sbyte get(int index) {
			return m_chunks[index / CHUNK_SIZE][index % CHUNK_SIZE];
		}

		public virtual void set(int index, sbyte value) {
			m_chunks[index / CHUNK_SIZE][index % CHUNK_SIZE] = value;
		}

		/// <summary>
		/// Makes this array an equal copy of other, sharing nothing with it.
		/// </summary>
		public virtual void copyFrom(ChunkedByteArray other) {
			alloc(other.m_size);
			for (int i = 0; i < m_chunks.Length; i++) {
				System.Array.Copy(other.m_chunks[i], m_chunks[i], CHUNK_SIZE);
			}
		}
	}
}
