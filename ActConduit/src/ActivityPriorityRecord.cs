using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// An activity priority.
	/// </summary>
	[Serializable]
	public class ActivityPriorityRecord : ActBaseRecord
	{
		public Guid ACTIVITYPRIORITYGUID;
	}
}
