using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A scheduled activity, its contacts and the dates of its cleared occurrences.
	/// </summary>
	[Serializable]
	public class ActivityRecord : ActBaseRecord
	{
		public Guid ActivityId;
		public int SourceId;
		public Guid OrganizeUserId;
		public ArrayList ActivityContacts = new ArrayList();
		public ArrayList ActivityClearedDates = new ArrayList();
	}
}
