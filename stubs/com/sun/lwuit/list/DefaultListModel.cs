// Stand-in for LWUIT's list model, which no package registry serves: only what the library calls.
using System.Collections.Generic;

namespace com.sun.lwuit.list {

	/// <summary>
	/// A plain list of items.
	/// </summary>
	public class DefaultListModel : ListModel {

		private List<object> m_items = new List<object>();

		public virtual int getSize() {
			return m_items.Count;
		}

		public virtual object getItemAt(int index) {
			return m_items[index];
		}

		public virtual void addItem(object item) {
			m_items.Add(item);
		}

		public virtual void removeItem(int index) {
			m_items.RemoveAt(index);
		}

		public virtual void removeAll() {
			m_items.Clear();
		}
	}
}
