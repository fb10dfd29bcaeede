/*
 * Holds an opportunity's device fields; adding or moving one shifts the log's field IDs, which
 * index declaration order.
 */
using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A sales opportunity, its contacts and its products.
	/// </summary>
	[Serializable]
	public class OpportunityRecord : ActBaseRecord
	{
		public Guid OpportunityID;
		public bool IsPrivate;
		public Guid MANAGEUSERID;
		public int StatusNum;
		public DateTime ActualCloseDate;
		public Guid ProcessID;
		public Guid StageID;
		public string Stage;
		public double TotalExtendedAmt;
		public double ActualAmt;
		public double ProductTotal;
		/// <summary>
		/// LogWriteRecord writes each list as one column of comma-separated items.
		/// </summary>
		public ArrayList OpportunityContacts = new ArrayList();
		public ArrayList Products = new ArrayList();
	}
}
