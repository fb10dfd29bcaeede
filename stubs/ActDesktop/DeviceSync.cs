// Stand-in for the desktop contact manager's device-sync interface, which is not part of this project.
// It answers from the data its caller gives it: the user's own contact and user IDs, the user's preferences
// and rights, the cleared activities and the database columns.
using System;
using System.Collections;

namespace Act.Devices.Entities.External
{
	public class DeviceSync
	{
		public Guid MyContactID;
		public Guid MyUserID;
		public bool CanCurrentUserDeleteRecords;
		/// <summary>
		/// The date the handheld database expires, a licence value: already expired unless a caller sets another.
		/// </summary>
		public DateTime ExpirationDate = DateTime.MinValue;
		/// <summary>
		/// Preference name to its bool value.
		/// </summary>
		public Hashtable UserPreferences = new Hashtable();
		/// <summary>
		/// The IDs of the cleared activities, as keys.
		/// </summary>
		public Hashtable ClearedActivities = new Hashtable();
		/// <summary>
		/// Column ID to its table and column name, as a string[] { table, column }.
		/// </summary>
		public Hashtable Columns = new Hashtable();

		public DateTime GetDeviceExpirationDate()
		{
			return ExpirationDate;
		}

		public bool GetUserPreferenceBool(string name)
		{
			return UserPreferences.Contains(name) && (bool)UserPreferences[name];
		}

		public bool IsActivityCleared(Guid activityId)
		{
			return ClearedActivities.Contains(activityId);
		}

		public string GetTableNameFromColumnGuid(Guid columnId)
		{
			return Columns.Contains(columnId) ? ((string[])Columns[columnId])[0] : "";
		}

		public string GetColumnNameFromGuid(Guid columnId)
		{
			return Columns.Contains(columnId) ? ((string[])Columns[columnId])[1] : "";
		}
	}
}
