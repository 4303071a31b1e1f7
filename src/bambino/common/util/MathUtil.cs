namespace bambino.common.util {

	/// <summary>
	/// Integer arithmetic.
	/// </summary>
	public static class MathUtil {

		/// <summary>
		/// The integer square root, rounded down.
		/// </summary>
		public static int sqrt(int value) {
			return (int)System.Math.Sqrt(value);
		}
	}
}
