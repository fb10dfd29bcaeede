using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// An item of a pick list.
	/// </summary>
	[Serializable]
	public class PickListItemRecord : ActBaseRecord
	{
		public Guid PickListID;
		public string Name;
		public int AFPDBIndex;
	}
}
