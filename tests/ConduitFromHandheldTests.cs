/*
 * Checks the handheld-to-desktop side. Entries the harness appends to the handheld log come back
 * on the next sync as one change per record, carrying field stamps and relation actions. The saved
 * maps are updated to match. A second test writes the maps file with record types named under an
 * older assembly and shows that the next sync still reads it.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;
using Codes = ActPalmSync.PalmLogRecord.TransactionCodes;

public class ConduitFromHandheldTests
{
	/// <summary>
	/// Reduces a returned change to its type, action and record ID so the whole list can be
	/// compared in one assert.
	/// </summary>
	static object[] Change(EntityType type, EntityAction action, Guid id)
	{
		return new object[] { type, action, id };
	}

	[Fact]
	public void HandheldLogComesBackOneRecordPerCall()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		ContactRecord bob = ConduitHarness.Contact("Bob", "Baker");
		ContactRecord cal = ConduitHarness.Contact("Cal", "Cole");
		GroupRecord grp = ConduitHarness.New<GroupRecord>();
		ActivityRecord act = ConduitHarness.New<ActivityRecord>();
		act.ActivityContacts.Add(ann.ActRecordID);
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann,
			EntityType.Contacts, EntityAction.New, bob, EntityType.Contacts, EntityAction.New, cal,
			EntityType.Groups, EntityAction.New, grp, EntityType.Activities, EntityAction.New, act);
		Maps maps = h.Maps;
		uint annID = (uint)maps.GuidToPalm[ann.ActRecordID], bobID = (uint)maps.GuidToPalm[bob.ActRecordID];
		uint calID = (uint)maps.GuidToPalm[cal.ActRecordID], actID = (uint)maps.GuidToPalm[act.ActRecordID];
		// Two stamps an hour apart on the same day; Ann's last name is logged at the later one
		// first, then at the earlier one.
		DateTime later = DateTime.Today.AddHours(10), earlier = later.AddHours(-1), cleared = new DateTime(2026, 1, 2);
		Type contact = typeof(ContactRecord);

		uint danID = h.HandheldWrite(DBType.CONTACT, ConduitHarness.Contact("Dan", "Made and deleted"));
		uint eveID = h.HandheldWrite(DBType.CONTACT, ConduitHarness.Contact("Eve", "New"));
		h.Log(DBType.CONTACT, contact, annID, Codes.CHANGE, "LASTNAME", 0, later);
		h.Log(DBType.CONTACT, contact, annID, Codes.CHANGE, "LASTNAME", 0, earlier);
		h.Log(DBType.CONTACT, contact, annID, Codes.ADD_ID_MAP, "ContactGroups", (uint)maps.GuidToPalm[grp.ActRecordID], later);
		// Bob is changed and then deleted, so only a Delete comes back for him.
		h.Log(DBType.CONTACT, contact, bobID, Codes.CHANGE, "FIRSTNAME", 0, later);
		h.Log(DBType.CONTACT, contact, bobID, Codes.DELETE, "FIRSTNAME", 0, later);
		h.Log(DBType.CONTACT, contact, calID, Codes.CHANGE, "FIRSTNAME", 0, later);
		// Dan is made, grouped and deleted on the handheld before this sync, and nothing at all
		// comes back for him.
		h.Log(DBType.CONTACT, contact, danID, Codes.NEW, "LASTNAME", 0, later);
		h.Log(DBType.CONTACT, contact, danID, Codes.ADD_ID_MAP, "ContactGroups", (uint)maps.GuidToPalm[grp.ActRecordID], later);
		h.Log(DBType.CONTACT, contact, danID, Codes.DELETE, "FIRSTNAME", 0, later);
		h.Log(DBType.CONTACT, contact, eveID, Codes.NEW, "FIRSTNAME", 0, later);
		// Bob's delete, read first, took his handheld ID out of the maps.
		h.Log(DBType.ACTIVITY, typeof(ActivityRecord), actID, Codes.DELETE_ID_MAP, "ActivityContacts", bobID, later);
		// The cleared date is logged as the whole seconds between it and the fixed base date
		// subtracted here; the relation assert below shows it comes back as the same DateTime.
		h.Log(DBType.ACTIVITY, typeof(ActivityRecord), actID, Codes.ADD_DATE_MAP, "ActivityClearedDates", (uint)(cleared - new DateTime(1904, 1, 1)).TotalSeconds, later);

		// No desktop entities are passed, so the returned list holds only what the handheld log
		// produced.
		ArrayList changes = h.Sync();

		ArrayList got = new ArrayList();
		foreach (object[] change in changes)
		{
			got.Add(Change((EntityType)change[0], (EntityAction)change[1], ((ActBaseRecord)change[2]).ActRecordID));
		}
		// Eve's desktop ID is new, so it is read from her change, the fourth in the list.
		ActBaseRecord eve = (ActBaseRecord)((object[])changes[3])[2];
		Assert.Equal(new object[] {
			Change(EntityType.Contacts, EntityAction.Write, ann.ActRecordID),
			Change(EntityType.Contacts, EntityAction.Delete, bob.ActRecordID),
			Change(EntityType.Contacts, EntityAction.Write, cal.ActRecordID),
			Change(EntityType.Contacts, EntityAction.New, eve.ActRecordID),
			Change(EntityType.Activities, EntityAction.Write, act.ActRecordID) }, got.ToArray());
		Assert.Equal("New", ((ContactRecord)eve).LASTNAME);
		// Eve carries none of Dan's changes, made and deleted before her.
		Assert.Equal(1, eve.FieldChangeMap.Count);
		Assert.Empty(eve.RelationActions);

		ActBaseRecord annChange = (ActBaseRecord)((object[])changes[0])[2];
		int lastName = Array.FindIndex(ActBaseRecord.DeviceFields(contact), f => f.Name == "LASTNAME");
		// The change map keeps the earlier stamp in UTC, although the later one was logged first.
		Assert.Equal(earlier.ToUniversalTime(), annChange.FieldChangeMap[lastName]);
		Assert.Equal(new object[] { new DictionaryEntry(grp.ActRecordID, RelationAction.Add) }, ((ArrayList)annChange.RelationActions["ContactGroups"]).ToArray());
		ActBaseRecord actChange = (ActBaseRecord)((object[])changes[4])[2];
		Assert.Equal(new object[] { new DictionaryEntry(cleared, RelationAction.Add) }, ((ArrayList)actChange.RelationActions["ActivityClearedDates"]).ToArray());

		maps = h.Maps;
		// The conflict-check map for Ann keeps the later stamp instead, keyed by the same field
		// index.
		Assert.Equal(later.ToUniversalTime(), ((Hashtable)maps.ConflictChecking[ann.ActRecordID])[lastName]);
		Assert.False(maps.GuidToPalm.Contains(bob.ActRecordID));
		Assert.False(maps.ContactData.Contains(bob.ActRecordID));
		Assert.True(maps.GuidToPalm.Contains(cal.ActRecordID));
		// The log was consumed, so a sync right after returns no changes.
		Assert.Empty(h.Sync());
	}

	/// <summary>
	/// Names types from the record namespace under an older assembly and type name, and leaves
	/// other types to the formatter's defaults by returning null; BindToType also returns null and
	/// so defers to the default.
	/// </summary>
	class LegacyRecordNames : SerializationBinder
	{
		public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
		{
			assemblyName = typeName = null;
			if (serializedType.Namespace == "Act.Devices.Conduit.Records")
			{
				assemblyName = "ActRecordsLink, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
				typeName = "ActRecordsLink." + serializedType.Name;
			}
		}

		public override Type BindToType(string assemblyName, string typeName)
		{
			return null;
		}
	}

	[Fact]
	public void MapsSavedUnderTheLegacyRecordAssemblyAreReadBackByTheNextSync()
	{
		ConduitHarness h = new ConduitHarness();
		ContactRecord ann = ConduitHarness.Contact("Ann", "Smith");
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact(), EntityType.Contacts, EntityAction.New, ann);
		Maps maps = h.Maps;
		BinaryFormatter legacy = new BinaryFormatter();
		legacy.Binder = new LegacyRecordNames();
		using (FileStream fs = File.Create(h.Props.m_PathName + "RecordMaps.dat"))
		{
			legacy.Serialize(fs, maps);
		}
		Assert.Contains("ActRecordsLink.ContactRecord", File.ReadAllText(h.Props.m_PathName + "RecordMaps.dat"));
		h.Log(DBType.CONTACT, typeof(ContactRecord), (uint)maps.GuidToPalm[ann.ActRecordID], Codes.CHANGE, "LASTNAME", 0, DateTime.Today);

		ArrayList changes = h.Sync();

		Assert.Equal(ann.ActRecordID, ((ActBaseRecord)((object[])changes[0])[2]).ActRecordID);
		// The contact data loaded from the legacy file still holds Ann's last name after this sync
		// saves the maps again.
		Assert.Equal("Smith", ((ContactRecord)h.Maps.ContactData[ann.ActRecordID]).LASTNAME);
	}
}
