namespace bambino.common.repository {

	/// <summary>
	/// A point of interest as fillVPoi reads it.
	/// </summary>
	public class VPoi {

		public int m_x;
		public int m_y;
		public int m_soundRef;

		/// <summary>
		/// Clears every field.
		/// </summary>
		public virtual void reset() {
			m_x = 0;
			m_y = 0;
			m_soundRef = 0;
		}

		/// <summary>
		/// Unpacks a POI as putVPoiData packs it: y in bits 0-23, x in bits 24-47, the sound
		/// reference in bits 48-63.
		/// </summary>
		public virtual void parse(long data) {
			m_y = (int)(data & 0xFFFFFF);
			m_x = (int)((data >> 24) & 0xFFFFFF);
			m_soundRef = (int)((data >> 48) & 0xFFFF);
		}
	}
}
