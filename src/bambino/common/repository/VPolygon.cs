namespace bambino.common.repository {

	/// <summary>
	/// A map polygon, the type that fillVPolygon takes.
	/// </summary>
	public class VPolygon {
	}
}
