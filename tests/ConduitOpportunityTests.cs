using System;
using System.Collections;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;

public class ConduitOpportunityTests
{
	static OpportunityRecord Opportunity(Guid contact)
	{
		OpportunityRecord opp = ConduitHarness.New<OpportunityRecord>();
		opp.OpportunityID = opp.ActRecordID;
		opp.OpportunityContacts.Add(contact);
		return opp;
	}

	static OpportunityProductRecord Product(OpportunityRecord opp, double amount)
	{
		OpportunityProductRecord prod = ConduitHarness.New<OpportunityProductRecord>();
		prod.OpportunityID = opp.ActRecordID;
		prod.ExtendedAmt = amount;
		return prod;
	}

	static StageRecord Stage(Guid process, string name, int ordinal)
	{
		StageRecord stage = ConduitHarness.New<StageRecord>();
		stage.STAGEID = stage.ActRecordID;
		stage.PROCESSID = process;
		stage.NAME = name;
		stage.ORDINAL = ordinal;
		return stage;
	}

	[Fact]
	public void OpportunitiesGoWithTotalAndStageAndProcessesWithStagesInOrder()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ProcessRecord process = ConduitHarness.New<ProcessRecord>();
		process.PROCESSID = process.ActRecordID;
		StageRecord proposal = Stage(process.PROCESSID, "Proposal", 2);
		StageRecord lead = Stage(process.PROCESSID, "Lead", 1);
		OpportunityRecord opp = Opportunity(ann.ActRecordID);
		opp.StageID = proposal.STAGEID;
		OpportunityProductRecord first = Product(opp, 100), second = Product(opp, 250);
		OpportunityRecord capped = Opportunity(ann.ActRecordID);
		OpportunityProductRecord small = Product(capped, 5), tooMuch = Product(capped, Maps.MAX_UINT);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.OpportunityStages, EntityAction.New, proposal, EntityType.OpportunityStages, EntityAction.New, lead,
			EntityType.OpportunityProcesses, EntityAction.New, process, EntityType.Opportunities, EntityAction.New, opp,
			EntityType.OpportunityProducts, EntityAction.New, first, EntityType.OpportunityProducts, EntityAction.New, second,
			EntityType.Opportunities, EntityAction.New, capped, EntityType.OpportunityProducts, EntityAction.New, small,
			EntityType.OpportunityProducts, EntityAction.New, tooMuch);

		OpportunityRecord onHH = h.Handheld<OpportunityRecord>(opp.ActRecordID);
		Assert.Equal(350, onHH.TotalExtendedAmt);
		Assert.Equal(350, onHH.ActualAmt);
		Assert.Equal("Proposal", onHH.Stage);
		Assert.Equal(new object[] { first.ActRecordID, second.ActRecordID }, onHH.Products.ToArray());
		// The sum stops before it would reach MAX_UINT.
		Assert.Equal(5, h.Handheld<OpportunityRecord>(capped.ActRecordID).TotalExtendedAmt);
		Assert.Equal(new object[] { lead.ActRecordID, proposal.ActRecordID }, h.Handheld<ProcessRecord>(process.ActRecordID).STAGES.ToArray());
	}

	[Fact]
	public void OpportunityClosedOverThirtyDaysAgoLeavesTheHandheldAndItsContactsLists()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		OpportunityRecord old = Opportunity(ann.ActRecordID);
		OpportunityRecord recent = Opportunity(ann.ActRecordID);
		ann.ContactOpportunitys.Add(old.ActRecordID);
		ann.ContactOpportunitys.Add(recent.ActRecordID);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Opportunities, EntityAction.New, old, EntityType.Opportunities, EntityAction.New, recent);
		Assert.NotNull(h.Handheld<OpportunityRecord>(old.ActRecordID));

		old.StatusNum = 1;
		old.ActualCloseDate = DateTime.Today.AddDays(-31);
		recent.StatusNum = 2;
		recent.ActualCloseDate = DateTime.Today.AddDays(-30);
		h.Sync(EntityType.Opportunities, EntityAction.Write, old, EntityType.Opportunities, EntityAction.Write, recent);
		Assert.Null(h.Handheld<OpportunityRecord>(old.ActRecordID));
		Assert.NotNull(h.Handheld<OpportunityRecord>(recent.ActRecordID));

		h.Sync(EntityType.Contacts, EntityAction.Write, ann);
		Assert.Equal(new object[] { recent.ActRecordID }, h.Handheld<ContactRecord>(ann.ActRecordID).ContactOpportunitys.ToArray());
	}
}
