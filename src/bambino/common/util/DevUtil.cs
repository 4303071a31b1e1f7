using System.Runtime.CompilerServices;

namespace bambino.common.util {

	/// <summary>
	/// Development checks.
	/// </summary>
	public static class DevUtil {

		/// <summary>
		/// Reports a failed assertion, and where it was made, through Logger.error; it never
		/// throws, so the caller goes on.
		/// </summary>
		public static void ASSERT(bool condition, [CallerMemberName] string member = "",
				[CallerFilePath] string file = "", [CallerLineNumber] int line = 0) {
			if (!condition) {
				Logger.error("ASSERT failed in " + member + " at " + System.IO.Path.GetFileName(file) + ":" + line);
			}
		}
	}
}
