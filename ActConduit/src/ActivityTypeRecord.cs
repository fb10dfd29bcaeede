using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// An activity type.
	/// </summary>
	[Serializable]
	public class ActivityTypeRecord : ActBaseRecord
	{
		public Guid ACTIVITYTYPEGUID;
	}
}
