namespace Act.Devices.Entities
{
	/// <summary>
	/// The kinds of desktop entity the conduit syncs.
	/// </summary>
	public enum EntityType
	{
		Contacts,
		Activities,
		ActivityTypes,
		ActivityPriorities,
		Histories,
		HistoryTypes,
		Notes,
		Groups,
		GroupCriteria,
		Companies,
		CompanyCriteria,
		Opportunities,
		OpportunityProducts,
		Products,
		OpportunityStages,
		OpportunityProcesses,
		PickListTable,
		PickListItem
	}
}
