using System;
using System.Collections;
using System.IO;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using Act.Devices.Entities.External;
using Act.Devices.Synchronization;
using ActConduit;
using ActPalmSync;

/// <summary>
/// Drives Conduit as the sync host does, with the desktop stand-in and the handheld in a new folder,
/// and plays the handheld user between syncs.
/// </summary>
class ConduitHarness
{
	public SyncProperties Props = new SyncProperties();
	public ExternalApi Api = new ExternalApi();
	public ConduitConfig Config = new ConduitConfig();
	public Guid Me = Guid.NewGuid();
	string handheld;

	public ConduitHarness()
	{
		string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		handheld = Path.Combine(folder, "handheld");
		Directory.CreateDirectory(handheld);
		Environment.SetEnvironmentVariable("PALM_HANDHELD_DIR", handheld);
		Props.m_PathName = folder + Path.DirectorySeparatorChar;
		Api.DeviceSync.MyContactID = Api.DeviceSync.MyUserID = Me;
	}

	public ArrayList Sync(params object[] entities)
	{
		return Sync(eSyncTypes.FastSync, entities);
	}

	/// <summary>
	/// One HotSync: takes every handheld change (each an object[] of type, action and record), then hands
	/// over the desktop entities, given as type, action, record in a row.
	/// </summary>
	public ArrayList Sync(eSyncTypes syncType, params object[] entities)
	{
		Conduit conduit = new Conduit();
		conduit.Open(Api, Props, Config, syncType, null);
		ArrayList changes = new ArrayList();
		EntityType type;
		EntityAction action;
		ActBaseRecord record;
		while (conduit.EntityToAPI(out type, out action, out record) == ConduitSyncStatus.ProcessData)
		{
			changes.Add(new object[] { type, action, record });
		}
		for (int i = 0; i < entities.Length; i += 3)
		{
			conduit.EntityFromAPI((EntityType)entities[i], (EntityAction)entities[i + 1], (ActBaseRecord)entities[i + 2]);
		}
		conduit.Close();
		return changes;
	}

	public Maps Maps
	{
		get { return Maps.Load(Props.m_PathName); }
	}

	public static T New<T>() where T : ActBaseRecord, new()
	{
		T rec = new T();
		rec.ActRecordID = Guid.NewGuid();
		return rec;
	}

	public static ContactRecord Contact(string first, string last)
	{
		ContactRecord rec = New<ContactRecord>();
		rec.CONTACTID = rec.ActRecordID;
		rec.FIRSTNAME = first;
		rec.LASTNAME = last;
		return rec;
	}

	public ContactRecord MyContact()
	{
		ContactRecord rec = Contact("Pat", "Owner");
		rec.ActRecordID = rec.CONTACTID = Me;
		return rec;
	}

	/// <summary>
	/// The handheld copy of a desktop record, read through the saved maps or, to see IDs they no longer map,
	/// an earlier sync's; null when it isn't on the handheld.
	/// </summary>
	public T Handheld<T>(Guid id, Maps maps = null) where T : new()
	{
		maps = maps ?? Maps;
		if (!maps.GuidToPalm.Contains(id))
		{
			return default(T);
		}
		foreach (string db in Directory.GetDirectories(handheld))
		{
			string file = Path.Combine(db, maps.GuidToPalm[id].ToString());
			if (File.Exists(file))
			{
				T rec = new T();
				RecordPacker.Unpack(File.ReadAllBytes(file), rec, maps);
				return rec;
			}
		}
		return default(T);
	}

	/// <summary>
	/// The records of a handheld database in the order they were made, unpacked.
	/// </summary>
	public ArrayList Database<T>(DBType db) where T : new()
	{
		ArrayList records = new ArrayList();
		int handle;
		uint[] ids;
		byte[] data;
		HotSync.Handheld.DBOpen("AFP_" + db, out handle);
		HotSync.Handheld.RecordIDs(handle, out ids);
		foreach (uint id in ids)
		{
			HotSync.Handheld.RecordRead(handle, id, out data);
			T rec = new T();
			RecordPacker.Unpack(data, rec, Maps);
			records.Add(rec);
		}
		HotSync.Handheld.DBClose(handle);
		return records;
	}

	public byte[] Preference(ePrefDatabases id)
	{
		return File.ReadAllBytes(Path.Combine(handheld, "Preference" + (int)id));
	}

	/// <summary>
	/// As the handheld user, writes a record (a new handheld record when the desktop doesn't know it) and
	/// gives its handheld ID.
	/// </summary>
	public uint HandheldWrite(DBType db, ActBaseRecord rec)
	{
		PalmSyncBase palm = new PalmSyncBase(Props, Maps, Config);
		palm.DatabaseOpen((int)db, eDBFamily.AFP, false);
		palm.RecordWrite(rec);
		palm.DatabaseClose();
		return rec.PalmOSID;
	}

	/// <summary>
	/// As the handheld, appends an entry to its log; field names a device field of the record type.
	/// </summary>
	public void Log(DBType db, Type recordType, uint palmID, PalmLogRecord.TransactionCodes code, string field, uint related, DateTime stamp)
	{
		PalmLogRecord log = new PalmLogRecord();
		log.DatabaseID = db;
		log.PalmRecordID = palmID;
		log.TransCode = (byte)code;
		log.FieldID = (ushort)Array.FindIndex(ActBaseRecord.DeviceFields(recordType), f => f.Name == field);
		log.TimeStamp = stamp;
		log.RelContactID = related;
		int handle;
		uint id = 0;
		HotSync.Handheld.DBOpen(PalmLogRecord.DBName, out handle);
		HotSync.Handheld.RecordWrite(handle, ref id, RecordPacker.Pack(log, Maps));
		HotSync.Handheld.DBClose(handle);
	}
}
