namespace bambino.common.app {

	/// <summary>
	/// The application's temporary files, into which PagedByteArray swaps its blocks.
	/// </summary>
	public interface ITmpFileManager {

		/// <summary>
		/// The bytes written under that name, or null.
		/// </summary>
		sbyte[] read(string name);

		/// <summary>
		/// Stores length bytes of data from offset under that name; true when stored.
		/// </summary>
		bool write(string name, sbyte[] data, int offset, int length);

		/// <summary>
		/// Drops every file that this manager wrote.
		/// </summary>
		void reset();
	}
}
