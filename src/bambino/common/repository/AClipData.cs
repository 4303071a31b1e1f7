namespace bambino.common.repository {

	/// <summary>
	/// One map search: the box that is searched, and the objects and flags that the search found.
	/// </summary>
	public abstract class AClipData {

		/// <summary>
		/// The search box.
		/// </summary>
		public int m_x1;
		public int m_y1;
		public int m_x2;
		public int m_y2;

		/// <summary>
		/// Below 10 the search collects navigation segments; 2 collects map segments too.
		/// </summary>
		public int m_searchType;

		/// <summary>
		/// 1: m_flags gets each segment's CLIP_MASK_* route flags; otherwise the squared distance
		/// from the segment to the box's centre.
		/// </summary>
		public int m_fillFlags;

		public int[] m_obj;           // ids found, null until a search fills them
		public int[] m_flags;         // one value per id found
		public int m_objCount;        // number of ids found

		/// <summary>
		/// True when the box is not empty.
		/// </summary>
		public virtual bool queryValid() {
			return m_x1 <= m_x2 && m_y1 <= m_y2;
		}
	}
}
