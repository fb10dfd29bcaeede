using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A group, its static members and its criteria in order.
	/// </summary>
	[Serializable]
	public class GroupRecord : ActBaseRecord
	{
		public bool IsLimitedAccess;
		public ArrayList GroupStaticContacts = new ArrayList();
		public ArrayList DynamicMembership = new ArrayList();
	}
}
