/*
 * Checks how desktop contacts reach the handheld: a new contact with its linked records and
 * secondaries, rewrites and removals of changed contacts, and a reset sync that rebuilds the
 * contact database. Each test syncs the user's own contact first. Results are read back through
 * the harness's saved maps or from the raw handheld database.
 */
using System;
using System.Collections;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;

public class ConduitContactTests
{
	[Fact]
	public void NewContactReachesTheHandheldWithItsListsAndSortedSecondaries()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		ContactRecord cid = ConduitHarness.Contact("Cid", "Adams");
		// Both secondaries get TYPENUM 2. Ann adds them Baker then Adams, and her handheld list
		// comes back with Adams first.
		bob.TYPENUM = cid.TYPENUM = 2;
		ann.SECONDARYCONTACTIDS.Add(bob.ActRecordID);
		ann.SECONDARYCONTACTIDS.Add(cid.ActRecordID);
		GroupRecord grp = ConduitHarness.New<GroupRecord>();
		CompanyRecord comp = ConduitHarness.New<CompanyRecord>();
		OpportunityRecord opp = ConduitHarness.New<OpportunityRecord>();
		HistoryRecord hist = ConduitHarness.New<HistoryRecord>();
		NoteRecord note = ConduitHarness.New<NoteRecord>();
		ActivityRecord act = ConduitHarness.New<ActivityRecord>();
		ann.ContactGroups.Add(grp.ActRecordID);
		ann.ContactCompanys.Add(comp.ActRecordID);
		ann.ContactOpportunitys.Add(opp.ActRecordID);
		opp.OpportunityContacts.Add(ann.ActRecordID);
		hist.HistoryContacts.Add(ann.ActRecordID);
		note.NoteContacts.Add(ann.ActRecordID);
		act.ActivityContacts.Add(ann.ActRecordID);
		// Source 1 with Ann as its contact, so the activity shows up in her handheld activity
		// list.
		act.SourceId = 1;

		// The linked records go after the contacts that hold them in the same sync, and each one's
		// ID ends up in the matching list of Ann's handheld copy.
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Contacts, EntityAction.New, bob, EntityType.Contacts, EntityAction.New, cid,
			EntityType.Groups, EntityAction.New, grp, EntityType.Companies, EntityAction.New, comp,
			EntityType.Opportunities, EntityAction.New, opp, EntityType.Histories, EntityAction.New, hist,
			EntityType.Notes, EntityAction.New, note, EntityType.Activities, EntityAction.New, act);

		ContactRecord onHH = h.Handheld<ContactRecord>(ann.ActRecordID);
		Assert.Equal("Smith", onHH.LASTNAME);
		Assert.Equal(new object[] { cid.ActRecordID, bob.ActRecordID }, onHH.SECONDARYCONTACTIDS.ToArray());
		Assert.Equal(new object[] { act.ActRecordID }, onHH.ContactActivitys.ToArray());
		Assert.Equal(new object[] { hist.ActRecordID }, onHH.ContactHistorys.ToArray());
		Assert.Equal(new object[] { note.ActRecordID }, onHH.ContactNotes.ToArray());
		Assert.Equal(new object[] { grp.ActRecordID }, onHH.ContactGroups.ToArray());
		Assert.Equal(new object[] { comp.ActRecordID }, onHH.ContactCompanys.ToArray());
		Assert.Equal(new object[] { opp.ActRecordID }, onHH.ContactOpportunitys.ToArray());
	}

	[Fact]
	public void ChangedContactIsRewrittenAndDeletedLimitedOrOthersPrivateContactsLeaveTheHandheld()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		ContactRecord cal = ConduitHarness.Contact("Cal", "Cole");
		ContactRecord dee = ConduitHarness.Contact("Dee", "Dunn");
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Contacts, EntityAction.New, bob, EntityType.Contacts, EntityAction.New, cal,
			EntityType.Contacts, EntityAction.New, dee);
		Assert.NotNull(h.Handheld<ContactRecord>(bob.ActRecordID));

		ann.LASTNAME = "Jones";
		// Cal is limited access and Dee is private under a manager other than Me. Writing them
		// removes both from the handheld, just as deleting Bob does.
		cal.IsLimitedAccess = true;
		dee.ISPRIVATE = true;
		dee.MANAGEUSERID = Guid.NewGuid();
		h.Sync(EntityType.Contacts, EntityAction.Write, ann, EntityType.Contacts, EntityAction.Delete, bob,
			EntityType.Contacts, EntityAction.Write, cal, EntityType.Contacts, EntityAction.Write, dee);

		Assert.Equal("Jones", h.Handheld<ContactRecord>(ann.ActRecordID).LASTNAME);
		Assert.Null(h.Handheld<ContactRecord>(bob.ActRecordID));
		Assert.Null(h.Handheld<ContactRecord>(cal.ActRecordID));
		Assert.Null(h.Handheld<ContactRecord>(dee.ActRecordID));
		// Two records remain: the user's own contact and Ann.
		Assert.Equal(2, h.Database<ContactRecord>(DBType.CONTACT).Count);
	}

	[Fact]
	public void ResetSyncRewritesEveryContactAndDropsWhatTheDesktopDoesNotSend()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		HistoryRecord hist = ConduitHarness.New<HistoryRecord>();
		hist.HistoryContacts.Add(ann.ActRecordID);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann);
		// Made on the handheld only, so the desktop never sends it back.
		h.HandheldWrite(DBType.CONTACT, ConduitHarness.Contact("Made", "OnHandheld"));

		// A reset sync that resends only Me and Ann: the handheld contact database ends with those
		// two and drops the contact made on the handheld.
		h.Sync(eSyncTypes.ResetSync, EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Histories, EntityAction.New, hist);

		Assert.Equal(2, h.Database<ContactRecord>(DBType.CONTACT).Count);
		// The history is sent after Ann in the reset sync, yet her rewritten handheld copy lists
		// it.
		Assert.Equal(new object[] { hist.ActRecordID }, h.Handheld<ContactRecord>(ann.ActRecordID).ContactHistorys.ToArray());
	}
}
