/*
 * Keeps scratch state for a quad tree search: fixed arrays for up to 30 search groups, plus path
 * arrays with one entry per tree level. reserveSearchStack must run before a search, since it sets
 * the group count to zero, marks every leaf id as -1 and makes the path arrays big enough.
 */
using bambino.common.repository;

namespace bambino.repository
{
	public class ClipDataQuadTree : AClipData
	{
		internal const int MAX_NUM_SEARCH_GROUPS = 30;
		internal const int QT_ISLEAF = 2;
		internal const int QT_HAVEQID = 1;
		internal const int QT_HAVEDATA = 1;

		internal int[] m_qtLeafId = new int[MAX_NUM_SEARCH_GROUPS];
		internal int[] m_segRangeStart = new int[MAX_NUM_SEARCH_GROUPS];
		internal int[] m_segRangeEnd = new int[MAX_NUM_SEARCH_GROUPS];
		internal int[] m_segCrossOffsetStart = new int[MAX_NUM_SEARCH_GROUPS];
		internal int[] m_segCrossOffsetEnd = new int[MAX_NUM_SEARCH_GROUPS];

		internal int[] m_qtPathX1;
		internal int[] m_qtPathY1;
		internal int[] m_qtPathX2;
		internal int[] m_qtPathY2;
		internal int[] m_qtSkipPoints;
		internal int m_numSegGroups;

		internal virtual void reserveSearchStack(sbyte qtreeDepth)
		{
			m_numSegGroups = 0;
			for (int i = 0; i < MAX_NUM_SEARCH_GROUPS; i++)
				m_qtLeafId[i] = -1;

			// New arrays are made only when they are missing or shorter than qtreeDepth. A
			// shallower tree reuses longer arrays without clearing their old entries.
			if (m_qtPathX1 == null || m_qtPathX1.Length < qtreeDepth)
			{
				m_qtPathX1 = new int[qtreeDepth];
				m_qtPathY1 = new int[qtreeDepth];
				m_qtPathX2 = new int[qtreeDepth];
				m_qtPathY2 = new int[qtreeDepth];
				m_qtSkipPoints = new int[qtreeDepth];
			}
		}
	}
}
