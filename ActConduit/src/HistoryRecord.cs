using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A history entry and its contacts.
	/// </summary>
	[Serializable]
	public class HistoryRecord : ActBaseRecord
	{
		public bool IsPrivate;
		public Guid ManageUserID;
		public ArrayList HistoryContacts = new ArrayList();
	}
}
