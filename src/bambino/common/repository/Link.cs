namespace bambino.common.repository {

	/// <summary>
	/// A route link, one direction of a segment, as fillLink reads it; one object is reused for
	/// many fills.
	/// </summary>
	public class Link {

		public int m_linkID;
		public int m_segID;
		public bool m_typeNavigation;
		public bool m_enforceInstruction;
		public bool m_hasPhysicalDivider;
		public bool m_isBorder;
		public bool m_isBestRoute;
		public bool m_isNavigable;
		public bool m_isFullLink;
		public sbyte m_numSuccessors;    // number of valid successors; the arrays may be longer
		public int[] m_successors = new int[0];
		public bool[] m_isPhysicallyConnected = new bool[0];
		public bool[] m_isAccessible = new bool[0];
		public int m_nextLink;           // 0 for none
		public int m_distanceToDestination;
		public int m_timeToDestination;

		// the instruction at the end of the link
		public bool m_ibHasInstruction;
		public bool m_ibHasLeftSuccessor;
		public bool m_ibHasRightSuccessor;
		public int m_ibJunctionType;
		public int m_ibRoadTypes;
		public sbyte m_ibDirection;
		public short m_ibJunctionAngle;
		public bool m_ibHasRoadChanged;
		public sbyte m_ibBifurcationType;
		public bool m_ibIsBorderUTurn;
		public short m_ibVisibilityLevel;
		public sbyte m_ibNumParticipantLinks;
		public short m_ibRoundaboutAngle;

		/// <summary>
		/// Clears what fillLink may leave unset: no distance or time to the destination, no
		/// instruction, no next link.
		/// </summary>
		public virtual void reset() {
			m_distanceToDestination = -1;
			m_timeToDestination = -1;
			m_nextLink = 0;
			m_ibHasInstruction = false;
			m_ibHasLeftSuccessor = false;
			m_ibHasRightSuccessor = false;
			m_ibJunctionType = 0;
			m_ibRoadTypes = 0;
			m_ibDirection = 0;
			m_ibJunctionAngle = 0;
			m_ibHasRoadChanged = false;
			m_ibBifurcationType = 0;
			m_ibIsBorderUTurn = false;
			m_ibVisibilityLevel = 0;
			m_ibNumParticipantLinks = 0;
			m_ibRoundaboutAngle = 0;
		}
	}
}
