namespace bambino.common.repository {

	/// <summary>
	/// A road segment as fillSegment and fillSegNames read it; one object is reused for many fills.
	/// </summary>
	public class Segment {

		public int m_rID;
		public IRepository m_repository;
		public bool m_typeNavigation;
		public sbyte m_roadType;
		public sbyte m_visualType;
		public short m_namesOffset;      // offset in the names lookup, -1 for none
		public int m_nPoints;            // number of valid points; the arrays may be longer
		public int[] m_xPoints = new int[0];
		public int[] m_yPoints = new int[0];
		public int[] m_zLevels = new int[0];
		public sbyte m_numNames;
		public SegName[] m_names;
		public sbyte[] m_namesPool;
		public sbyte[] m_shieldsPool;

		/// <summary>
		/// Returns the segment and each name that it holds to the empty state; the arrays are kept
		/// for reuse.
		/// </summary>
		public virtual void reset() {
			m_rID = 0;
			m_repository = null;
			m_typeNavigation = false;
			m_roadType = 0;
			m_visualType = 0;
			m_namesOffset = -1;
			m_nPoints = 0;
			m_numNames = 0;
			m_namesPool = null;
			m_shieldsPool = null;
			if (m_names != null) {
				foreach (SegName name in m_names) {
					if (name != null) {
						name.reset();
					}
				}
			}
		}

		/// <summary>
		/// One name of a segment.
		/// </summary>
		public class SegName {

			public Segment m_segment;        // the segment that holds the name
			public int m_type;
			public int m_direction;
			public int m_shieldOffset;       // offset in the shields, -1 for none
			public sbyte m_suffix;
			public int m_nameOffset;         // offset of the text in the names, -1 for none

			public SegName(Segment segment) {
				m_segment = segment;
				reset();
			}

			/// <summary>
			/// Returns the name to the empty state.
			/// </summary>
			public virtual void reset() {
				m_type = 0;
				m_direction = 0;
				m_shieldOffset = -1;
				m_suffix = 0;
				m_nameOffset = -1;
			}
		}
	}
}
