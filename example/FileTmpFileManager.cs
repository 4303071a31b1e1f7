using System;
using System.IO;
using bambino.common.app;

namespace bambino.example {

	/// <summary>
	/// The application's temporary files: one file a name, in a new folder under the system's
	/// temporary folder.
	/// </summary>
	public class FileTmpFileManager : ITmpFileManager {

		private string m_folder = Path.Combine(Path.GetTempPath(), "route-" + Guid.NewGuid().ToString("N"));

		public sbyte[] read(string name) {
			string path = Path.Combine(m_folder, name);
			return File.Exists(path) ? (sbyte[])(Array)File.ReadAllBytes(path) : null;
		}

		public bool write(string name, sbyte[] data, int offset, int length) {
			try {
				Directory.CreateDirectory(m_folder);
				File.WriteAllBytes(Path.Combine(m_folder, name), new ReadOnlySpan<byte>((byte[])(Array)data, offset, length));
				return true;
			} catch (IOException) {
				return false;
			}
		}

		/// <summary>
		/// Deletes every file written, and the folder.
		/// </summary>
		public void reset() {
			if (Directory.Exists(m_folder)) {
				Directory.Delete(m_folder, true);
			}
		}
	}
}
