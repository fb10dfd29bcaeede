// Stand-in for a Palm handheld reached through HotSync, which cannot be had here.
// The handheld's databases and application preferences are kept as files in the folder that the environment
// variable PALM_HANDHELD_DIR names, so that syncs in a row see the same handheld: one folder a database, one
// file a record named by its record ID, one file a preference. Record IDs are unique on the whole handheld.
// Every call answers 0 on success and NotFound (0x4003) for a database, record or preference that isn't there.
using System;
using System.Collections;
using System.IO;

namespace HotSync
{
	public class Handheld
	{
		public const int NotFound = 0x4003;

		static Hashtable openDatabases = new Hashtable();
		static int lastHandle;

		static string Folder
		{
			get { return Environment.GetEnvironmentVariable("PALM_HANDHELD_DIR"); }
		}

		/// <summary>
		/// Opens a database by name, creating it when the handheld doesn't have it.
		/// </summary>
		public static int DBOpen(string name, out int handle)
		{
			string path = Path.Combine(Folder, name);
			Directory.CreateDirectory(path);
			handle = ++lastHandle;
			openDatabases[handle] = path;
			return 0;
		}

		public static int DBClose(int handle)
		{
			if (!openDatabases.Contains(handle))
			{
				return NotFound;
			}
			openDatabases.Remove(handle);
			return 0;
		}

		/// <summary>
		/// The IDs of every record in the database, in the order they were created.
		/// </summary>
		public static int RecordIDs(int handle, out uint[] ids)
		{
			ArrayList found = new ArrayList();
			if (openDatabases.Contains(handle))
			{
				foreach (string file in Directory.GetFiles((string)openDatabases[handle]))
				{
					found.Add(uint.Parse(Path.GetFileName(file)));
				}
				found.Sort();
			}
			ids = (uint[])found.ToArray(typeof(uint));
			return openDatabases.Contains(handle) ? 0 : NotFound;
		}

		public static int RecordRead(int handle, uint id, out byte[] data)
		{
			data = null;
			string path = RecordPath(handle, id);
			if (path == null || !File.Exists(path))
			{
				return NotFound;
			}
			data = File.ReadAllBytes(path);
			return 0;
		}

		/// <summary>
		/// Writes a record; an ID of 0 makes a new record and gives back its ID.
		/// </summary>
		public static int RecordWrite(int handle, ref uint id, byte[] data)
		{
			if (!openDatabases.Contains(handle))
			{
				return NotFound;
			}
			if (id == 0)
			{
				string counter = Path.Combine(Folder, "LastRecordID");
				id = (File.Exists(counter) ? uint.Parse(File.ReadAllText(counter)) : 0) + 1;
				File.WriteAllText(counter, id.ToString());
			}
			File.WriteAllBytes(RecordPath(handle, id), data);
			return 0;
		}

		public static int RecordDelete(int handle, uint id)
		{
			string path = RecordPath(handle, id);
			if (path == null || !File.Exists(path))
			{
				return NotFound;
			}
			File.Delete(path);
			return 0;
		}

		/// <summary>
		/// Deletes every record of the database.
		/// </summary>
		public static int RecordPurgeAll(int handle)
		{
			uint[] ids;
			int ret = RecordIDs(handle, out ids);
			foreach (uint id in ids)
			{
				RecordDelete(handle, id);
			}
			return ret;
		}

		public static int PrefRead(int prefId, out byte[] data)
		{
			string path = Path.Combine(Folder, "Preference" + prefId);
			data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
			return File.Exists(path) ? 0 : NotFound;
		}

		public static int PrefWrite(int prefId, byte[] data)
		{
			File.WriteAllBytes(Path.Combine(Folder, "Preference" + prefId), data);
			return 0;
		}

		static string RecordPath(int handle, uint id)
		{
			return openDatabases.Contains(handle) ? Path.Combine((string)openDatabases[handle], id.ToString()) : null;
		}
	}
}
