using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A company, its static members and its criteria in order.
	/// </summary>
	[Serializable]
	public class CompanyRecord : ActBaseRecord
	{
		public bool IsLimitedAccess;
		public ArrayList CompanyStaticContacts = new ArrayList();
		public ArrayList DynamicMembership = new ArrayList();
	}
}
