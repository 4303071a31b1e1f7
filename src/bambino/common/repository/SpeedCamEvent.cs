namespace bambino.common.repository {

	/// <summary>
	/// A speed camera on the route.
	/// </summary>
	public class SpeedCamEvent {

		public int m_eventID;
		public short m_linkID;
		public int m_distToDest;
		public int m_range;
		public int m_speedLimit;
		public int m_eventType;
		public int m_providerID;

		/// <summary>
		/// Clears every field.
		/// </summary>
		public virtual void reset() {
			m_eventID = 0;
			m_linkID = 0;
			m_distToDest = 0;
			m_range = 0;
			m_speedLimit = 0;
			m_eventType = 0;
			m_providerID = 0;
		}
	}
}
