using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A note and its contacts.
	/// </summary>
	[Serializable]
	public class NoteRecord : ActBaseRecord
	{
		public bool IsPrivate;
		public Guid ManageUserID;
		public ArrayList NoteContacts = new ArrayList();
	}
}
