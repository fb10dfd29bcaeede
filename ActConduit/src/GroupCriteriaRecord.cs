using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// One criterion of a group's dynamic membership.
	/// </summary>
	[Serializable]
	public class GroupCriteriaRecord : ActBaseRecord
	{
		public Guid GroupID;
		public Guid GroupQueryID;
		public Guid ColumnID;
		public int CriteriaType;
		public int ColumnEnum;
		public string ValueString1;
		public int Ordinal;
	}
}
