namespace bambino.common.util {

	/// <summary>
	/// Plane geometry on integer coordinates.
	/// </summary>
	public static class GeomUtils {

		/// <summary>
		/// The squared distance from the point to the segment from (x1, y1) to (x2, y2), whose
		/// nearest point stays between its ends; capped at int.MaxValue.
		/// </summary>
		public static int pointToLineSqrDistance(int px, int py, int x1, int y1, int x2, int y2) {
			// doubles hold every difference and product of ints without overflow
			double dx = (double)x2 - x1, dy = (double)y2 - y1;
			double ax = (double)px - x1, ay = (double)py - y1;
			double dot = ax * dx + ay * dy;
			double length = dx * dx + dy * dy;
			double distance;
			if (dot <= 0) {
				distance = ax * ax + ay * ay;            // nearest to the first end, or no length
			} else if (dot >= length) {
				double bx = (double)px - x2, by = (double)py - y2;
				distance = bx * bx + by * by;            // nearest to the last end
			} else {
				double cross = ax * dy - ay * dx;
				distance = cross * cross / length;       // nearest point inside
			}
			return distance < int.MaxValue ? (int)distance : int.MaxValue;
		}
	}
}
