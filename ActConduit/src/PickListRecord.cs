using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A desktop pick list; AFPDBIndex is the handheld database its items go to.
	/// </summary>
	[Serializable]
	public class PickListRecord : ActBaseRecord
	{
		public Guid PickListID;
		public string Name;
		public int AFPDBIndex;
	}
}
