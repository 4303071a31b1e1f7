namespace bambino.common.repository {

	/// <summary>
	/// A traffic event on the route, from its first to its last link.
	/// </summary>
	public class TrafficEvent {

		public int m_eventID;
		public short m_firstLinkID;
		public short m_lastLinkID;
		public int m_startDistToDest;
		public int m_endDistToDest;
		public int m_type;
		public string m_description;
		public short m_flags;
		public short m_delay;
		public short m_totalDelay;
		public int m_severity;

		/// <summary>
		/// Clears every field.
		/// </summary>
		public virtual void reset() {
			m_eventID = 0;
			m_firstLinkID = 0;
			m_lastLinkID = 0;
			m_startDistToDest = 0;
			m_endDistToDest = 0;
			m_type = 0;
			m_description = null;
			m_flags = 0;
			m_delay = 0;
			m_totalDelay = 0;
			m_severity = 0;
		}
	}
}
