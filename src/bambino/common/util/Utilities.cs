namespace bambino.common.util {

	/// <summary>
	/// Conversions.
	/// </summary>
	public static class Utilities {

		/// <summary>
		/// The decimal text of the number.
		/// </summary>
		public static string Int2String(int value) {
			return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
