namespace Act.Devices.Synchronization
{
	/// <summary>
	/// Whether a call handed over an entity (ProcessData) or there was nothing left (NoData).
	/// </summary>
	public enum ConduitSyncStatus
	{
		NoData,
		ProcessData
	}
}
