using System;
using System.Collections;
using System.IO;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Conduit.Records;
using Act.Devices.Synchronization;
using Act.Framework.Synchronization.Logger;
using HotSync;

namespace ActPalmSync
{
	/// <summary>
	/// The device side of a sync: one handheld database at a time, the relation maps, the handheld's log and
	/// the preference buffer. Records are stored through RecordPacker; maps.GuidToPalm and maps.PalmToGuid
	/// pair each desktop ID with its handheld record ID.
	/// </summary>
	public class PalmSyncBase
	{
		protected SyncProperties rProps;
		protected Maps maps;
		protected MemoryStream buffer = new MemoryStream();
		int handle = -1;
		DBType dbId;
		eDBFamily family;

		public PalmSyncBase(SyncProperties props, Maps maps, ConduitConfig config)
		{
			rProps = props;
			this.maps = maps;
		}

		/// <summary>
		/// Opens the handheld database, creating it if need be. Its records are kept, except that in a reset
		/// sync the records the desktop doesn't know are dropped, so the handheld holds what the desktop sends.
		/// </summary>
		public int DatabaseOpen(int dbId, eDBFamily family, bool reset)
		{
			this.dbId = (DBType)dbId;
			this.family = family;
			int retCode = Handheld.DBOpen(DBNameGet(), out handle);
			if (retCode == 0 && reset)
			{
				uint[] ids;
				Handheld.RecordIDs(handle, out ids);
				foreach (uint id in ids)
				{
					if (!maps.PalmToGuid.Contains(id))
					{
						Handheld.RecordDelete(handle, id);
					}
				}
			}
			return retCode;
		}

		public int DatabaseClose()
		{
			if (handle < 0)
			{
				return 0;
			}
			int retCode = Handheld.DBClose(handle);
			handle = -1;
			return retCode;
		}

		public string DBNameGet()
		{
			return family + "_" + dbId;
		}

		/// <summary>
		/// Writes the record to its handheld record, or to a new one entered in both ID maps.
		/// </summary>
		public int RecordWrite(ActBaseRecord rec)
		{
			uint id = maps.GuidToPalm.Contains(rec.ActRecordID) ? (uint)maps.GuidToPalm[rec.ActRecordID] : 0;
			int retCode = Handheld.RecordWrite(handle, ref id, RecordPacker.Pack(rec, maps));
			if (retCode == 0 && !maps.GuidToPalm.Contains(rec.ActRecordID))
			{
				maps.GuidToPalm[rec.ActRecordID] = id;
				maps.PalmToGuid[id] = rec.ActRecordID;
			}
			rec.PalmOSID = id;
			return retCode;
		}

		/// <summary>
		/// Fills rec from the handheld record. A record made on the handheld gets a new desktop ID. On failure
		/// rec is set to null.
		/// </summary>
		public int RecordReadByID(uint id, ref ActBaseRecord rec)
		{
			byte[] data;
			int retCode = Handheld.RecordRead(handle, id, out data);
			if (retCode != 0)
			{
				rec = null;
				return retCode;
			}
			if (!maps.PalmToGuid.Contains(id))
			{
				Guid newID = Guid.NewGuid();
				maps.PalmToGuid[id] = newID;
				maps.GuidToPalm[newID] = id;
			}
			rec.ActRecordID = (Guid)maps.PalmToGuid[id];
			rec.PalmOSID = id;
			RecordPacker.Unpack(data, rec, maps);
			return 0;
		}

		/// <summary>
		/// Deletes the handheld copy of a desktop record and forgets its handheld ID.
		/// </summary>
		public int RecordDeleteHH(ActBaseRecord rec)
		{
			if (!maps.GuidToPalm.Contains(rec.ActRecordID))
			{
				return Handheld.NotFound;
			}
			uint id = (uint)maps.GuidToPalm[rec.ActRecordID];
			maps.GuidToPalm.Remove(rec.ActRecordID);
			maps.PalmToGuid.Remove(id);
			return Handheld.RecordDelete(handle, id);
		}

		/// <summary>
		/// A record deleted on the handheld: finds its desktop ID from its handheld ID.
		/// </summary>
		public int RecordDeleteAct(ActBaseRecord rec)
		{
			if (!maps.PalmToGuid.Contains(rec.PalmOSID))
			{
				return Handheld.NotFound;
			}
			rec.ActRecordID = (Guid)maps.PalmToGuid[rec.PalmOSID];
			return 0;
		}

		/// <summary>
		/// Adds id to the list that map holds for key.
		/// </summary>
		public void AddToRelMap(ref Hashtable map, Guid key, Guid id)
		{
			ArrayList list = (ArrayList)map[key];
			if (list == null)
			{
				list = new ArrayList();
				map[key] = list;
			}
			if (!list.Contains(id))
			{
				list.Add(id);
			}
		}

		/// <summary>
		/// Links id with each of keys both ways: id in keyMap's list for each key, each key in idMap's list for id.
		/// </summary>
		public void AddToRelMaps(ref Hashtable keyMap, ref Hashtable idMap, ArrayList keys, Guid id)
		{
			foreach (Guid key in keys)
			{
				AddToRelMap(ref keyMap, key, id);
				AddToRelMap(ref idMap, id, key);
			}
		}

		/// <summary>
		/// Removes id from the list that map holds for key; an emptied list stays, so that "none left" is told
		/// apart from "no list".
		/// </summary>
		public void DeleteFromRelMap(ref Hashtable map, Guid key, Guid id)
		{
			ArrayList list = (ArrayList)map[key];
			if (list == null)
			{
				return;
			}
			list.Remove(id);
		}

		/// <summary>
		/// Undoes AddToRelMaps for every key linked with id.
		/// </summary>
		public void DeleteFromRelMaps(Hashtable keyMap, Hashtable idMap, Guid id)
		{
			ArrayList keys = (ArrayList)idMap[id];
			if (keys == null)
			{
				return;
			}
			foreach (Guid key in keys)
			{
				DeleteFromRelMap(ref keyMap, key, id);
			}
			idMap.Remove(id);
		}

		/// <summary>
		/// Reads the handheld's log into logList, grouped by database, then record, then log order.
		/// </summary>
		public int LogRead(SortedList logList)
		{
			int logHandle;
			uint[] ids;
			Handheld.DBOpen(PalmLogRecord.DBName, out logHandle);
			int retCode = Handheld.RecordIDs(logHandle, out ids);
			for (int i = 0; i < ids.Length; i++)
			{
				byte[] data;
				Handheld.RecordRead(logHandle, ids[i], out data);
				PalmLogRecord logRec = new PalmLogRecord();
				RecordPacker.Unpack(data, logRec, maps);
				logList.Add(string.Format("{0:D5}{1:D10}{2:D10}", (int)logRec.DatabaseID, logRec.PalmRecordID, i), logRec);
			}
			Handheld.DBClose(logHandle);
			return retCode;
		}

		/// <summary>
		/// Empties the handheld's log once its changes have been taken.
		/// </summary>
		public int LogClear()
		{
			int logHandle;
			Handheld.DBOpen(PalmLogRecord.DBName, out logHandle);
			int retCode = Handheld.RecordPurgeAll(logHandle);
			Handheld.DBClose(logHandle);
			return retCode;
		}

		/// <summary>
		/// Appends an error to the log in the user's conduit folder, and to the trace when tracing.
		/// </summary>
		public void LogError(string errorName, string message, bool isError)
		{
			string line = (isError ? "Error " : "Warning ") + ConduitBase.GetString(errorName) + ": " + message;
			File.AppendAllText(rProps.m_PathName + "ConduitErrors.log", line + Environment.NewLine);
			PDATrace.WriteLine(line);
		}

		// The preference buffer: a preference record built field by field and written with PreferencesWrite.
		public void BufClear()
		{
			buffer = new MemoryStream();
		}

		public void BufStart()
		{
			buffer.Position = 0;
		}

		public void RecSizeSet(int size)
		{
			buffer.SetLength(size);
		}

		public int RecSizeGet()
		{
			return (int)buffer.Length;
		}

		public void IntSet(int value)
		{
			new BinaryWriter(buffer).Write(value);
		}

		public void LabelSet(string label)
		{
			new BinaryWriter(buffer).Write(label);
		}

		public int PreferencesWrite(ePrefDatabases prefId)
		{
			return Handheld.PrefWrite((int)prefId, buffer.ToArray());
		}
	}
}
