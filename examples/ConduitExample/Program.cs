using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;
using Act.Devices.Entities;
using Act.Devices.Entities.External;
using ActConduit;
using ActPalmSync;
using HotSync;

namespace ConduitExample
{
	/// <summary>
	/// Plays the sync host: a desktop with a few records, two HotSyncs with the handheld in a folder, and the
	/// handheld user's changes in between. Usage: ConduitExample.exe [folder] (default: conduit-example).
	/// </summary>
	class Program
	{
		/// <summary>
		/// New IDs on each run; me stands for both the user's own contact and user.
		/// </summary>
		static Guid me = Guid.NewGuid(), ann = Guid.NewGuid(), bob = Guid.NewGuid(), group = Guid.NewGuid();

		static void Main(string[] args)
		{
			string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "conduit-example");
			Directory.CreateDirectory(Path.Combine(folder, "handheld"));
			// Handheld reads this variable on each call, so it must be set before the first sync.
			Environment.SetEnvironmentVariable("PALM_HANDHELD_DIR", Path.Combine(folder, "handheld"));
			SyncProperties props = new SyncProperties();
			// The trailing separator lets file names be appended straight onto m_PathName.
			props.m_PathName = folder + Path.DirectorySeparatorChar;
			ExternalApi api = new ExternalApi();
			api.DeviceSync.MyContactID = me;
			api.DeviceSync.MyUserID = me;

			Console.WriteLine("== First sync: the desktop to the handheld");
			Conduit conduit = new Conduit();
			conduit.Open(api, props, new ConduitConfig(), eSyncTypes.FastSync, Console.WriteLine);
			ActBaseRecord record;
			EntityType type;
			EntityAction action;
			// The loop has no body: the first sync's records from the handheld are read and not
			// used.
			while (conduit.EntityToAPI(out type, out action, out record) != Act.Devices.Synchronization.ConduitSyncStatus.NoData)
			{
			}
			foreach (ActBaseRecord rec in DesktopRecords())
			{
				conduit.EntityFromAPI(TypeOf(rec), EntityAction.New, rec);
			}
			conduit.Close();
			HandheldPrint(folder);

			Console.WriteLine("== The handheld user renames Ann, puts her in the group and adds a contact");
			// Reloads the ID pairs from the folder so the edits below find the handheld IDs the
			// first sync gave out.
			Maps maps = Maps.Load(props.m_PathName);
			PalmContact contacts = new PalmContact(props, maps, new ConduitConfig());
			// Not a reset, so the records already on the handheld are kept.
			contacts.DatabaseOpen((int)DBType.CONTACT, eDBFamily.AFP, false);
			// RecordReadByID fills the instance it is given, so it must not be null.
			ActBaseRecord annRec = new ContactRecord();
			contacts.RecordReadByID((uint)maps.GuidToPalm[ann], ref annRec);
			((ContactRecord)annRec).LASTNAME = "Smith-Jones";
			((ContactRecord)annRec).ContactGroups.Add(group);
			// Ann's ID is already paired, so this rewrites her existing handheld record.
			contacts.RecordWrite(annRec);
			ContactRecord newRec = new ContactRecord();
			newRec.ActRecordID = Guid.NewGuid();
			newRec.FIRSTNAME = "Cid";
			newRec.LASTNAME = "Moss";
			// Its desktop ID is unpaired, so the handheld gives it a new record ID and both maps
			// get the pair.
			contacts.RecordWrite(newRec);
			contacts.DatabaseClose();
			LogAppend(maps, annRec.PalmOSID, PalmLogRecord.TransactionCodes.CHANGE, "LASTNAME", 0);
			// The related handheld ID is the group's, the member that was added.
			LogAppend(maps, annRec.PalmOSID, PalmLogRecord.TransactionCodes.ADD_ID_MAP, "ContactGroups", (uint)maps.GuidToPalm[group]);
			LogAppend(maps, newRec.PalmOSID, PalmLogRecord.TransactionCodes.NEW, "FIRSTNAME", 0);

			Console.WriteLine("== Second sync: the handheld to the desktop");
			conduit = new Conduit();
			// A null callback shows no progress messages.
			conduit.Open(api, props, new ConduitConfig(), eSyncTypes.FastSync, null);
			while (conduit.EntityToAPI(out type, out action, out record) != Act.Devices.Synchronization.ConduitSyncStatus.NoData)
			{
				Console.WriteLine("{0} {1} {2}", type, action, record.ActRecordID);
				foreach (DictionaryEntry change in record.FieldChangeMap)
				{
					// A FieldChangeMap key is a field index, named here through FieldNameGet.
					Console.WriteLine("  changed {0} at {1}", record.FieldNameGet((int)change.Key), change.Value);
				}
				foreach (DictionaryEntry column in record.RelationActions)
				{
					// Each column's value is a list of entries, printed as column, entry value,
					// entry key.
					foreach (DictionaryEntry relation in (ArrayList)column.Value)
					{
						Console.WriteLine("  {0} {1} {2}", column.Key, relation.Value, relation.Key);
					}
				}
			}
			conduit.Close();
		}

		static ArrayList DesktopRecords()
		{
			ArrayList records = new ArrayList();
			records.Add(Contact(me, "Pat", "Owner"));
			ContactRecord annRec = Contact(ann, "Ann", "Smith");
			annRec.SECONDARYCONTACTIDS.Add(bob);
			records.Add(annRec);
			ContactRecord bobRec = Contact(bob, "Bob", "Baker");
			bobRec.TYPENUM = 2;
			records.Add(bobRec);
			HistoryRecord history = new HistoryRecord();
			history.ActRecordID = Guid.NewGuid();
			history.HistoryContacts.Add(ann);
			records.Add(history);
			ActivityRecord activity = new ActivityRecord();
			// The activity's own ID doubles as its record ID.
			activity.ActRecordID = activity.ActivityId = Guid.NewGuid();
			activity.SourceId = 1;
			activity.ActivityContacts.Add(ann);
			records.Add(activity);
			GroupRecord groupRec = new GroupRecord();
			groupRec.ActRecordID = group;
			groupRec.GroupStaticContacts.Add(ann);
			records.Add(groupRec);
			return records;
		}

		static ContactRecord Contact(Guid id, string first, string last)
		{
			ContactRecord rec = new ContactRecord();
			rec.ActRecordID = rec.CONTACTID = id;
			rec.FIRSTNAME = first;
			rec.LASTNAME = last;
			return rec;
		}

		/// <summary>
		/// Anything that is not a contact, history or activity counts as a group, which holds for
		/// DesktopRecords.
		/// </summary>
		static EntityType TypeOf(ActBaseRecord rec)
		{
			if (rec is ContactRecord) return EntityType.Contacts;
			if (rec is HistoryRecord) return EntityType.Histories;
			if (rec is ActivityRecord) return EntityType.Activities;
			return EntityType.Groups;
		}

		static void LogAppend(Maps maps, uint palmID, PalmLogRecord.TransactionCodes code, string field, uint related)
		{
			PalmLogRecord log = new PalmLogRecord();
			log.DatabaseID = DBType.CONTACT;
			log.PalmRecordID = palmID;
			log.TransCode = (byte)code;
			// FieldID is the field's index in DeviceFields, the same order RecordPacker packs.
			log.FieldID = (ushort)Array.FindIndex(ActBaseRecord.DeviceFields(typeof(ContactRecord)), f => f.Name == field);
			log.TimeStamp = DateTime.Now;
			log.RelContactID = related;
			int handle;
			uint id = 0;
			// DBOpen creates the log database if need be, and an ID of 0 makes a new log record.
			Handheld.DBOpen(PalmLogRecord.DBName, out handle);
			Handheld.RecordWrite(handle, ref id, RecordPacker.Pack(log, maps));
			Handheld.DBClose(handle);
		}

		/// <summary>
		/// Prints each record of the handheld databases the example fills, IDs as handheld record IDs.
		/// </summary>
		static void HandheldPrint(string folder)
		{
			Maps maps = Maps.Load(folder);
			Type[] types = { typeof(ContactRecord), typeof(ActivityRecord), typeof(HistoryRecord), typeof(GroupRecord) };
			DBType[] databases = { DBType.CONTACT, DBType.ACTIVITY, DBType.HISTORY, DBType.GROUP };
			for (int i = 0; i < types.Length; i++)
			{
				string db = Path.Combine(Path.Combine(folder, "handheld"), "AFP_" + databases[i]);
				Console.WriteLine(Path.GetFileName(db));
				foreach (string file in Directory.GetFiles(db))
				{
					// Each record type needs a constructor without parameters.
					object rec = Activator.CreateInstance(types[i]);
					RecordPacker.Unpack(File.ReadAllBytes(file), rec, maps);
					Console.Write("  " + Path.GetFileName(file) + ":");
					foreach (FieldInfo field in ActBaseRecord.DeviceFields(types[i]))
					{
						Console.Write(" {0}={1}", field.Name, Show(field.GetValue(rec), maps));
					}
					Console.WriteLine();
				}
			}
		}

		static string Show(object value, Maps maps)
		{
			if (value is Guid)
			{
				// Prints a Guid as its handheld ID; an unpaired Guid prints as empty.
				return Convert.ToString(maps.GuidToPalm[value]);
			}
			if (value is ArrayList)
			{
				ArrayList ids = new ArrayList();
				foreach (object item in (ArrayList)value)
				{
					ids.Add(Show(item, maps));
				}
				// List items go through Show one by one, so IDs in a list also print as handheld
				// IDs.
				return "[" + string.Join(",", (string[])ids.ToArray(typeof(string))) + "]";
			}
			return Convert.ToString(value);
		}
	}
}
