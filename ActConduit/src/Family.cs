namespace ActPalmSync
{
	/// <summary>
	/// The handheld application a sync is for.
	/// </summary>
	public enum Family
	{
		AFP = 0
	}
}
