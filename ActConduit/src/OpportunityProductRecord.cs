using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A product line of an opportunity.
	/// </summary>
	[Serializable]
	public class OpportunityProductRecord : ActBaseRecord
	{
		public Guid OpportunityID;
		public double ExtendedAmt;
	}
}
