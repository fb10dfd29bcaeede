/*
 * Drives the conduit through ConduitHarness, which takes a sync as a flat run of entity type,
 * action and record triples, and then reads back what the handheld holds. The first test checks
 * that pick-list items are routed by their list's name into three handheld databases and come back
 * sorted by name. The second follows the application preference record over two syncs, where some
 * fields are filled only on the first sync and others are rewritten on every sync, and checks the
 * binary layout of the label preference.
 */
using System;
using System.Collections;
using System.IO;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using ActPalmSync;
using Xunit;

public class ConduitPreferencesTests
{
	[Fact]
	public void PickListItemsGoToTheirThreeHandheldDatabases()
	{
		ConduitHarness h = new ConduitHarness();
		// Each entity takes three entries in a row: type, action, record; the harness's own
		// contact is included first.
		ArrayList entities = new ArrayList(new object[] { EntityType.Contacts, EntityAction.New, h.MyContact() });
		string[] lists = { "Lead Origin", "Largest Competitor", "Missed Opportunity Reason", "Not On Handheld" };
		foreach (string listName in lists)
		{
			PickListRecord list = ConduitHarness.New<PickListRecord>();
			// Items point at their list through PickListID, so the list uses its own record id as
			// that key.
			list.PickListID = list.ActRecordID;
			list.Name = listName;
			entities.AddRange(new object[] { EntityType.PickListTable, EntityAction.New, list });
			// Largest Competitor has no items, so its database stays empty.
			foreach (string itemName in listName == lists[1] ? new string[0] : new string[] { "Zulu " + listName, "Alpha " + listName })
			{
				PickListItemRecord item = ConduitHarness.New<PickListItemRecord>();
				item.PickListID = list.PickListID;
				item.Name = itemName;
				entities.AddRange(new object[] { EntityType.PickListItem, EntityAction.New, item });
			}
		}
		h.Sync(entities.ToArray());

		DBType[] databases = { DBType.PICKLIST_LEAD_ORIGIN, DBType.PICKLIST_LARGEST_COMP, DBType.PICKLIST_MISSED_OPP_REASON };
		for (int i = 0; i < databases.Length; i++)
		{
			ArrayList names = new ArrayList();
			foreach (PickListItemRecord item in h.Database<PickListItemRecord>(databases[i]))
			{
				names.Add(item.Name);
			}
			// Items were added Zulu before Alpha, so the database is expected to return them
			// sorted by name; index 1, Largest Competitor, expects none.
			Assert.Equal(i == 1 ? new object[0] : new object[] { "Alpha " + lists[i], "Zulu " + lists[i] }, names.ToArray());
		}
	}

	static FieldDef Field(int index, string name)
	{
		FieldDef field = new FieldDef();
		field.IndexInRec = index;
		field.displayName = name;
		return field;
	}

	[Fact]
	public void PreferencesGetDefaultsOnceAndTheirPerSyncFieldsAndLabelsEachSync()
	{
		ConduitHarness h = new ConduitHarness();
		for (int i = 0; i < 12; i++)
		{
			h.Config.customTabFieldDefs.Add(Field(i, "Tab number " + i));
		}
		h.Config.customFieldDefs.Add(Field(0, "Birthday"));
		h.Api.DeviceSync.UserPreferences["GENERAL/EDITNOTE"] = true;
		h.Sync(EntityType.Contacts, EntityAction.New, h.MyContact());

		PreferencesRecord prefs = new PreferencesRecord();
		RecordPacker.Unpack(h.Preference(ePrefDatabases.Application), prefs, h.Maps);
		Assert.Equal(8, prefs.DayStartHour);
		Assert.Equal((uint)h.Maps.GuidToPalm[h.Me], prefs.MyContactRecord);
		Assert.True(prefs.EditNote);
		Assert.False(prefs.EditHistory);
		Assert.True(prefs.DBExpirationDate < DateTime.Today);

		prefs.DayStartHour = 7;
		prefs.CallDuration = 99;
		HotSync.Handheld.PrefWrite((int)ePrefDatabases.Application, RecordPacker.Pack(prefs, h.Maps));
		h.Api.DeviceSync.UserPreferences["GENERAL/EDITNOTE"] = false;
		h.Sync();

		RecordPacker.Unpack(h.Preference(ePrefDatabases.Application), prefs, h.Maps);
		Assert.Equal(7, prefs.DayStartHour);
		// DayStartHour keeps the handheld's 7 while CallDuration goes from 99 back to 10, so only
		// the second is rewritten on each sync.
		Assert.Equal(10, prefs.CallDuration);
		Assert.False(prefs.EditNote);
		BinaryReader labels = new BinaryReader(new MemoryStream(h.Preference(ePrefDatabases.Preference)));
		for (int i = 0; i < 10; i++)
		{
			Assert.Equal(i, labels.ReadInt32());
		}
		Assert.Equal("Tab number", labels.ReadString());
		for (int i = 1; i < 10; i++)
		{
			labels.ReadString();
		}
		Assert.Equal("Birthday", labels.ReadString());
		for (int i = 1; i < 15; i++)
		{
			Assert.Equal("<none>", labels.ReadString());
		}
		// The whole buffer must be consumed, so nothing follows the last label.
		Assert.Equal(labels.BaseStream.Length, labels.BaseStream.Position);
	}
}
