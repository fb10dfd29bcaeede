namespace Act.Devices.Conduit.Config
{
	/// <summary>
	/// A fast sync exchanges the changes of both sides; a reset sync rewrites the handheld from the desktop.
	/// </summary>
	public enum eSyncTypes
	{
		FastSync,
		ResetSync
	}
}
