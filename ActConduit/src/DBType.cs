namespace ActPalmSync
{
	/// <summary>
	/// The handheld databases. The handheld's log is read in this order, contacts first so that the other
	/// records find the contacts made on the handheld; the three pick list databases follow one another.
	/// </summary>
	public enum DBType
	{
		CONTACT,
		ACTIVITY,
		HISTORY,
		HISTORY_TYPE,
		NOTE,
		GROUP,
		GROUP_CRITERIA,
		COMPANY,
		COMPANY_CRITERIA,
		OPPORTUNITY,
		OPPORTUNITY_PRODUCT,
		OPPORTUNITY_PRODUCT_ITEM,
		STAGE,
		PROCESS,
		PICKLIST_LEAD_ORIGIN,
		PICKLIST_LARGEST_COMP,
		PICKLIST_MISSED_OPP_REASON
	}
}
