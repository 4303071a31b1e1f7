namespace bambino.common.repository {

	/// <summary>
	/// A route repository as the application holds it; ABinaryRepository implements it.
	/// </summary>
	public interface IRepository {
	}
}
