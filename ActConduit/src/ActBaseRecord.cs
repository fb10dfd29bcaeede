using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// Base of every record the conduit moves. A record's device fields are the public fields its own
	/// class declares, in declaration order; a field ID in the handheld's log indexes that order.
	/// </summary>
	[Serializable]
	public class ActBaseRecord
	{
		public Guid ActRecordID;
		public uint PalmOSID;
		/// <summary>
		/// When set, the record is written with its lists left empty.
		/// </summary>
		public bool WriteDummy;
		/// <summary>
		/// Field ID to the time the handheld changed that field.
		/// </summary>
		public Hashtable FieldChangeMap = new Hashtable();
		/// <summary>
		/// Column name to the single adds and removes made on the handheld to that list, in order, each a
		/// DictionaryEntry of the desktop ID or date and its RelationAction, for the desktop to replay.
		/// </summary>
		public Hashtable RelationActions = new Hashtable();

		/// <summary>
		/// The device fields of a record type (or of any type packed the same way), in declaration order.
		/// </summary>
		public static FieldInfo[] DeviceFields(Type type)
		{
			FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
			Array.Sort(fields, delegate(FieldInfo x, FieldInfo y) { return x.MetadataToken.CompareTo(y.MetadataToken); });
			return fields;
		}

		public string FieldNameGet(int fieldId)
		{
			FieldInfo[] fields = DeviceFields(GetType());
			return (fieldId >= 0 && fieldId < fields.Length) ? fields[fieldId].Name : "";
		}

		public void AddRelationAction(string columnName, RelationAction action, Guid id)
		{
			ActionAdd(columnName, action, id);
		}

		public void AddDateArrayAction(string columnName, RelationAction action, DateTime date)
		{
			ActionAdd(columnName, action, date);
		}

		void ActionAdd(string columnName, RelationAction action, object value)
		{
			ArrayList actions = (ArrayList)RelationActions[columnName];
			if (actions == null)
			{
				actions = new ArrayList();
				RelationActions[columnName] = actions;
			}
			actions.Add(new DictionaryEntry(value, action));
		}

		/// <summary>
		/// Writes one tab-separated line of the device field names. A writer that is null or closed is skipped.
		/// </summary>
		public void LogWriteHeader(ref StreamWriter sw)
		{
			ArrayList names = new ArrayList();
			foreach (FieldInfo field in DeviceFields(GetType()))
			{
				names.Add(field.Name);
			}
			LogWrite(sw, names);
		}

		/// <summary>
		/// Writes one tab-separated line of the device field values, lists as comma-separated items.
		/// </summary>
		public void LogWriteRecord(ref StreamWriter sw)
		{
			ArrayList values = new ArrayList();
			foreach (FieldInfo field in DeviceFields(GetType()))
			{
				object value = field.GetValue(this);
				if (value is ArrayList)
				{
					ArrayList items = new ArrayList();
					foreach (object item in (ArrayList)value)
					{
						items.Add(Convert.ToString(item));
					}
					value = string.Join(",", (string[])items.ToArray(typeof(string)));
				}
				values.Add(Convert.ToString(value));
			}
			LogWrite(sw, values);
		}

		static void LogWrite(StreamWriter sw, ArrayList items)
		{
			if (sw == null || sw.BaseStream == null)
			{
				return;
			}
			sw.WriteLine(string.Join("\t", (string[])items.ToArray(typeof(string))));
		}
	}
}
