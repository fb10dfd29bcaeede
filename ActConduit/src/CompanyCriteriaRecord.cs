using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// One criterion of a company's dynamic membership.
	/// </summary>
	[Serializable]
	public class CompanyCriteriaRecord : ActBaseRecord
	{
		public Guid CompanyID;
		public Guid CompanyQueryID;
		public Guid ColumnID;
		public int CriteriaType;
		public int ColumnEnum;
		public string ValueString1;
		public int Ordinal;
	}
}
