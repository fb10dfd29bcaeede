/*
 * Checks, through full syncs on a new harness, which histories, notes, history types and
 * activities reach the handheld along with the desktop's contacts. Each test sends the user's own
 * contact first, then the contacts, then the records that point at them. It reads each handheld
 * copy back through the saved maps. A later sync then deletes a contact or rewrites an activity,
 * and the test checks how the records linked to it are pruned or removed.
 */
using System;
using System.Collections;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;

public class ConduitActivityTests
{
	[Fact]
	public void HistoriesNotesAndTypesGoWithTheirContactsAndADeletedContactLeavesThem()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		HistoryRecord hist = ConduitHarness.New<HistoryRecord>();
		HistoryRecord others = ConduitHarness.New<HistoryRecord>();
		NoteRecord note = ConduitHarness.New<NoteRecord>();
		HistoryTypeRecord type = ConduitHarness.New<HistoryTypeRecord>();
		type.HistoryTypeId = type.ActRecordID;
		hist.HistoryContacts.Add(ann.ActRecordID);
		hist.HistoryContacts.Add(bob.ActRecordID);
		others.HistoryContacts.Add(ann.ActRecordID);
		// A private history managed by a user other than Me; Ann's handheld history list, checked
		// below, holds only the other history and not this one.
		others.IsPrivate = true;
		others.ManageUserID = Guid.NewGuid();
		note.NoteContacts.Add(ann.ActRecordID);
		note.NoteContacts.Add(bob.ActRecordID);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Contacts, EntityAction.New, bob, EntityType.Histories, EntityAction.New, hist,
			EntityType.Histories, EntityAction.New, others, EntityType.Notes, EntityAction.New, note,
			EntityType.HistoryTypes, EntityAction.New, type);

		Assert.Equal(new object[] { ann.ActRecordID, bob.ActRecordID }, h.Handheld<HistoryRecord>(hist.ActRecordID).HistoryContacts.ToArray());
		Assert.Equal(new object[] { hist.ActRecordID }, h.Handheld<ContactRecord>(ann.ActRecordID).ContactHistorys.ToArray());
		Assert.Equal(new object[] { note.ActRecordID }, h.Handheld<ContactRecord>(bob.ActRecordID).ContactNotes.ToArray());
		Assert.NotNull(h.Handheld<HistoryTypeRecord>(type.ActRecordID));

		// Only Bob is deleted here. Ann, the history and the note are not sent again, yet their
		// handheld copies and the saved note map all drop his ID.
		h.Sync(EntityType.Contacts, EntityAction.Delete, bob);

		Assert.Equal(new object[] { ann.ActRecordID }, h.Handheld<HistoryRecord>(hist.ActRecordID).HistoryContacts.ToArray());
		Assert.Equal(new object[] { ann.ActRecordID }, h.Handheld<NoteRecord>(note.ActRecordID).NoteContacts.ToArray());
		Assert.Equal(new object[] { ann.ActRecordID }, ((ArrayList)h.Maps.NoteContacts[note.ActRecordID]).ToArray());
	}

	/// <summary>
	/// Builds an activity whose ActivityId equals its record ID, with the given source and contact
	/// IDs; with no contacts given, the list stays empty.
	/// </summary>
	static ActivityRecord Activity(int sourceId, params Guid[] contacts)
	{
		ActivityRecord act = ConduitHarness.New<ActivityRecord>();
		act.ActivityId = act.ActRecordID;
		act.SourceId = sourceId;
		act.ActivityContacts.AddRange(contacts);
		return act;
	}

	[Fact]
	public void ActivitiesGoWithTheirContactsOrTheUsersOwnAndLeaveWhenNoneIsLeft()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		Guid notOnDesktop = Guid.NewGuid();
		ActivityRecord withAnn = Activity(1, ann.ActRecordID);
		ActivityRecord withBob = Activity(0, bob.ActRecordID);
		ActivityRecord noContact = Activity(2);
		ActivityRecord lostContact = Activity(1, notOnDesktop);
		// Lists Me as its contact but is organised by another user, and the assert below shows it
		// is kept off the handheld.
		ActivityRecord othersOrganised = Activity(0, h.Me);
		othersOrganised.OrganizeUserId = Guid.NewGuid();
		ActivityRecord mine = Activity(5, h.Me);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Contacts, EntityAction.New, bob, EntityType.Activities, EntityAction.New, withBob,
			EntityType.Activities, EntityAction.New, withAnn, EntityType.Activities, EntityAction.New, noContact,
			EntityType.Activities, EntityAction.New, lostContact, EntityType.Activities, EntityAction.New, othersOrganised,
			EntityType.Activities, EntityAction.New, mine);

		Assert.Equal(new object[] { ann.ActRecordID }, h.Handheld<ActivityRecord>(withAnn.ActRecordID).ActivityContacts.ToArray());
		// Source 2 with no contacts: the handheld copy comes back listing Me as its only contact.
		Assert.Equal(new object[] { h.Me }, h.Handheld<ActivityRecord>(noContact.ActRecordID).ActivityContacts.ToArray());
		// Source 1 whose only contact was never sent by the desktop, so the activity is not on the
		// handheld.
		Assert.Null(h.Handheld<ActivityRecord>(lostContact.ActRecordID));
		Assert.Null(h.Handheld<ActivityRecord>(othersOrganised.ActRecordID));
		Assert.NotNull(h.Handheld<ActivityRecord>(mine.ActRecordID));

		// A write that leaves an activity outside sources 1 to 3 with no contact deletes it. A queued
		// activity the desktop never gave (a Remove of an unknown one), met first, doesn't stop the others
		// being rebound.
		ActivityRecord emptied = Activity(5);
		// Takes the IDs of the activity with Ann but has source 5 and no contacts, so this write
		// empties it.
		emptied.ActRecordID = emptied.ActivityId = withAnn.ActRecordID;
		ActivityRecord rebound, unknown;
		IEnumerator order;
		// Redraws both activities until a Hashtable keyed by their two IDs enumerates the unknown
		// one first; the test leans on the conduit meeting them in that same bucket order.
		do
		{
			rebound = Activity(1, notOnDesktop);
			unknown = Activity(1, ann.ActRecordID);
			Hashtable queue = new Hashtable();
			queue.Add(rebound.ActRecordID, null);
			queue.Add(unknown.ActRecordID, null);
			order = queue.Keys.GetEnumerator();
			order.MoveNext();
		}
		while (!order.Current.Equals(unknown.ActRecordID));
		h.Sync(EntityType.Activities, EntityAction.Write, emptied, EntityType.Activities, EntityAction.New, rebound,
			EntityType.Activities, EntityAction.Remove, unknown);

		Assert.Null(h.Handheld<ActivityRecord>(withAnn.ActRecordID));
		Assert.Null(h.Handheld<ActivityRecord>(rebound.ActRecordID));

		// Deleting its only contact deletes an activity; a written activity reaches the handheld as written.
		ActivityRecord changed = Activity(3, h.Me);
		// Takes over the ID of the source 5 activity that lists Me, and moves it to source 3.
		changed.ActRecordID = changed.ActivityId = mine.ActRecordID;
		h.Sync(EntityType.Contacts, EntityAction.Delete, bob, EntityType.Activities, EntityAction.Write, changed);

		Assert.Null(h.Handheld<ActivityRecord>(withBob.ActRecordID));
		Assert.Equal(3, h.Handheld<ActivityRecord>(mine.ActRecordID).SourceId);
	}
}
