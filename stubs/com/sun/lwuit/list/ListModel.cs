// Stand-in for LWUIT's list model, which no package registry serves: only what the library calls.
namespace com.sun.lwuit.list {

	/// <summary>
	/// The items of a list.
	/// </summary>
	public interface ListModel {

		int getSize();

		object getItemAt(int index);
	}
}
