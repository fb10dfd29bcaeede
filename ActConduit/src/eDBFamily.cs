namespace ActPalmSync
{
	/// <summary>
	/// The family of handheld databases a database belongs to; it prefixes the database name.
	/// </summary>
	public enum eDBFamily
	{
		AFP = 0
	}
}
