namespace Act.Devices.Synchronization
{
	/// <summary>
	/// The handheld's kinds of change, turned into an EntityAction by ConduitBase.ActionGet.
	/// </summary>
	public enum ActionKeys
	{
		Create,
		Write
	}
}
