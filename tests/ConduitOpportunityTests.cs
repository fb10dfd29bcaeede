/*
 * Checks opportunities on the handheld: their product total and stage name, processes with their
 * stages in ordinal order, and how later syncs change what stays. Those later syncs rewrite or
 * delete opportunities, products and contacts. The helpers build an opportunity tied to one
 * contact, a product with an amount, and a stage in a process.
 */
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

	/// <summary>
	/// The product points at its opportunity through OpportunityID, and each sync here sends it
	/// after that opportunity.
	/// </summary>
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
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		ProcessRecord process = ConduitHarness.New<ProcessRecord>();
		process.PROCESSID = process.ActRecordID;
		StageRecord proposal = Stage(process.PROCESSID, "Proposal", 2);
		StageRecord lead = Stage(process.PROCESSID, "Lead", 1);
		OpportunityRecord opp = Opportunity(ann.ActRecordID);
		// The opportunity's StageID is the Proposal stage's STAGEID, which the handheld shows by
		// its name.
		opp.StageID = proposal.STAGEID;
		opp.OpportunityContacts.Add(bob.ActRecordID);
		bob.ContactOpportunitys.Add(opp.ActRecordID);
		OpportunityProductRecord first = Product(opp, 100), second = Product(opp, 250);
		OpportunityRecord capped = Opportunity(ann.ActRecordID);
		// One product of 5 and one of Maps.MAX_UINT; adding the second would pass the cap, so the
		// handheld total stays 5.
		OpportunityProductRecord small = Product(capped, 5), tooMuch = Product(capped, Maps.MAX_UINT);
		ann.ContactOpportunitys.AddRange(new Guid[] { opp.ActRecordID, capped.ActRecordID });
		// The stages go before their process, and Bob goes last, after the opportunity that names
		// him.
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.OpportunityStages, EntityAction.New, proposal, EntityType.OpportunityStages, EntityAction.New, lead,
			EntityType.OpportunityProcesses, EntityAction.New, process, EntityType.Opportunities, EntityAction.New, opp,
			EntityType.OpportunityProducts, EntityAction.New, first, EntityType.OpportunityProducts, EntityAction.New, second,
			EntityType.Opportunities, EntityAction.New, capped, EntityType.OpportunityProducts, EntityAction.New, small,
			EntityType.OpportunityProducts, EntityAction.New, tooMuch, EntityType.Contacts, EntityAction.New, bob);

		OpportunityRecord onHH = h.Handheld<OpportunityRecord>(opp.ActRecordID);
		// 100 plus 250 gives 350, and ActualAmt shows the same sum.
		Assert.Equal(350, onHH.TotalExtendedAmt);
		Assert.Equal(350, onHH.ActualAmt);
		Assert.Equal("Proposal", onHH.Stage);
		Assert.Equal(new object[] { first.ActRecordID, second.ActRecordID }, onHH.Products.ToArray());
		// The sum stops before it would reach MAX_UINT.
		Assert.Equal(5, h.Handheld<OpportunityRecord>(capped.ActRecordID).TotalExtendedAmt);
		// Lead has Ordinal 1 and Proposal has 2, so the process lists Lead first even though
		// Proposal was sent first.
		Assert.Equal(new object[] { lead.ActRecordID, proposal.ActRecordID }, h.Handheld<ProcessRecord>(process.ActRecordID).STAGES.ToArray());

		// A contact sent again keeps the opportunities that didn't change.
		h.Sync(EntityType.Opportunities, EntityAction.Write, opp, EntityType.Contacts, EntityAction.Write, ann);
		ArrayList annsOpportunities = h.Handheld<ContactRecord>(ann.ActRecordID).ContactOpportunitys;
		Assert.Equal(2, annsOpportunities.Count);
		Assert.Contains(capped.ActRecordID, annsOpportunities.ToArray());

		// An opportunity deleted with its product leaves the handheld.
		h.Sync(EntityType.OpportunityProducts, EntityAction.Delete, small, EntityType.Opportunities, EntityAction.Delete, capped);
		Assert.Null(h.Handheld<OpportunityRecord>(capped.ActRecordID));

		// A shared opportunity loses a deleted contact, and leaves the handheld with the last one.
		Maps before = h.Maps;
		h.Sync(EntityType.Contacts, EntityAction.Delete, bob);
		Assert.Equal(new object[] { ann.ActRecordID }, h.Handheld<OpportunityRecord>(opp.ActRecordID, before).OpportunityContacts.ToArray());
		h.Sync(EntityType.Contacts, EntityAction.Delete, ann);
		// With Ann also deleted, the opportunity has no contact left and is gone from the
		// handheld.
		Assert.Null(h.Handheld<OpportunityRecord>(opp.ActRecordID, before));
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

		// StatusNum 1 with a close 31 days back, against StatusNum 2 with a close 30 days back;
		// only the first leaves the handheld.
		old.StatusNum = 1;
		old.ActualCloseDate = DateTime.Today.AddDays(-31);
		recent.StatusNum = 2;
		recent.ActualCloseDate = DateTime.Today.AddDays(-30);
		// A product that comes in the same sync doesn't bring the old one back, and the contact written then
		// lists only the recent one.
		Maps before = h.Maps;
		h.Sync(EntityType.Opportunities, EntityAction.Write, old, EntityType.Opportunities, EntityAction.Write, recent,
			EntityType.OpportunityProducts, EntityAction.New, Product(old, 10), EntityType.Contacts, EntityAction.Write, ann);
		Assert.Null(h.Handheld<OpportunityRecord>(old.ActRecordID));
		Assert.NotNull(h.Handheld<OpportunityRecord>(recent.ActRecordID));
		Assert.Equal(new object[] { recent.ActRecordID }, h.Handheld<ContactRecord>(ann.ActRecordID, before).ContactOpportunitys.ToArray());
	}
}
