using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A history type.
	/// </summary>
	[Serializable]
	public class HistoryTypeRecord : ActBaseRecord
	{
		public Guid HistoryTypeId;
	}
}
