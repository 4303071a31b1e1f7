namespace bambino.common.util {

	/// <summary>
	/// The library's log.
	/// </summary>
	public static class Logger {

		/// <summary>
		/// Writes the message as one line on standard error.
		/// </summary>
		public static void error(string message) {
			System.Console.Error.WriteLine(message);
		}
	}
}
