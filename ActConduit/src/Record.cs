namespace Act.Devices.Conduit.Config
{
	/// <summary>
	/// Facts of the handheld's criteria columns: the first NumDateCriteriaFields columns of each record hold dates.
	/// </summary>
	public class Record
	{
		public class ContactRecord
		{
			public const int NumDateCriteriaFields = 8;
		}

		public class OpportunityRecord
		{
			public const int NumDateCriteriaFields = 5;
		}
	}
}
