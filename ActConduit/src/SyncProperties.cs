namespace Act.Devices.Conduit.Endpoints
{
	/// <summary>
	/// The HotSync end of a sync. m_PathName is this user's conduit folder on the PC, ending in a path separator:
	/// the maps and the logs are kept there.
	/// </summary>
	public class SyncProperties
	{
		public string m_PathName;
	}
}
