/*
 * Packs records into handheld record bytes and back by reflection over ActBaseRecord.DeviceFields.
 * Pack and Unpack walk the same field list in the same order and cast by the same type codes, so a
 * change to one case needs the matching change in the other, or every later field is read from the
 * wrong offset. Desktop IDs pass through the Maps pairs, so a record's related records must be
 * paired before it is packed.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// Packs any record's device fields, in field order, into the bytes of a handheld record and back:
	/// integers little-endian, strings length-prefixed, dates as seconds since 1 Jan 1904, desktop IDs as
	/// handheld record IDs, and lists as a kind byte (0 IDs, 1 dates), a count and the items.
	/// </summary>
	public class RecordPacker
	{
		/// <summary>
		/// The handheld's time origin; every date is stored as whole seconds after it.
		/// </summary>
		static readonly DateTime Palm1904 = new DateTime(1904, 1, 1);

		public static byte[] Pack(object rec, Maps maps)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			ActBaseRecord baseRec = rec as ActBaseRecord;
			foreach (FieldInfo field in ActBaseRecord.DeviceFields(rec.GetType()))
			{
				object value = field.GetValue(rec);
				switch (Type.GetTypeCode(field.FieldType))
				{
					case TypeCode.Boolean: w.Write((bool)value); break;
					case TypeCode.Byte: w.Write((byte)value); break;
					case TypeCode.Int16: w.Write((short)value); break;
					case TypeCode.UInt16: w.Write((ushort)value); break;
					// Convert.ToInt32 also accepts an int-backed enum, which a plain (int)
					// unboxing cast would reject.
					case TypeCode.Int32: w.Write(Convert.ToInt32(value)); break;
					case TypeCode.UInt32: w.Write((uint)value); break;
					case TypeCode.Double: w.Write((double)value); break;
					// A null string is packed as empty, so it reads back as "" and not null.
					case TypeCode.String: w.Write(value == null ? "" : (string)value); break;
					case TypeCode.DateTime: w.Write(Seconds((DateTime)value)); break;
					default:
						if (field.FieldType == typeof(Guid))
						{
							// A desktop ID with no handheld pair is written as 0.
							w.Write(PalmID(maps, (Guid)value));
						}
						else
						{
							// A dummy write leaves the lists empty: their records may not be on the handheld yet.
							ListWrite(w, (value == null || (baseRec != null && baseRec.WriteDummy)) ? new ArrayList() : (ArrayList)value, maps);
						}
						break;
				}
			}
			// The fields are packed with no names or separators, only in DeviceFields order.
			return ms.ToArray();
		}

		public static void Unpack(byte[] data, object rec, Maps maps)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(data));
			foreach (FieldInfo field in ActBaseRecord.DeviceFields(rec.GetType()))
			{
				object value;
				switch (Type.GetTypeCode(field.FieldType))
				{
					case TypeCode.Boolean: value = r.ReadBoolean(); break;
					case TypeCode.Byte: value = r.ReadByte(); break;
					case TypeCode.Int16: value = r.ReadInt16(); break;
					case TypeCode.UInt16: value = r.ReadUInt16(); break;
					case TypeCode.Int32:
						int number = r.ReadInt32();
						// SetValue needs the enum type itself, so an enum field's number is turned
						// back into that enum.
						value = field.FieldType.IsEnum ? Enum.ToObject(field.FieldType, number) : number;
						break;
					case TypeCode.UInt32: value = r.ReadUInt32(); break;
					case TypeCode.Double: value = r.ReadDouble(); break;
					case TypeCode.String: value = r.ReadString(); break;
					// Dates come back to the second; a date before 1904 was packed as 0 and reads
					// back as 1 Jan 1904.
					case TypeCode.DateTime: value = Palm1904.AddSeconds(r.ReadUInt32()); break;
					default:
						// Any field whose type is neither a listed type code nor Guid is read as a
						// list, just as Pack writes it.
						value = (field.FieldType == typeof(Guid)) ? (object)DesktopID(maps, r.ReadUInt32()) : ListRead(r, maps);
						break;
				}
				field.SetValue(rec, value);
			}
		}

		static void ListWrite(BinaryWriter w, ArrayList list, Maps maps)
		{
			ArrayList items = new ArrayList();
			// The first item decides the kind, so an empty list is written as kind 0 with a count
			// of 0.
			bool dates = list.Count > 0 && list[0] is DateTime;
			foreach (object item in list)
			{
				uint palmID = dates ? Seconds((DateTime)item) : PalmID(maps, (Guid)item);
				// A desktop ID with no handheld record is left out.
				if (palmID != 0 || dates)
				{
					items.Add(palmID);
				}
			}
			// For two dates this writes 1, then 2 as an Int32, then two UInt32 values: 13 bytes.
			w.Write(dates ? (byte)1 : (byte)0);
			w.Write(items.Count);
			foreach (uint item in items)
			{
				w.Write(item);
			}
		}

		static ArrayList ListRead(BinaryReader r, Maps maps)
		{
			bool dates = r.ReadByte() == 1;
			int count = r.ReadInt32();
			ArrayList list = new ArrayList();
			for (int i = 0; i < count; i++)
			{
				uint item = r.ReadUInt32();
				if (dates)
				{
					list.Add(Palm1904.AddSeconds(item));
				}
				else if (maps.PalmToGuid.Contains(item))
				{
					list.Add(maps.PalmToGuid[item]);
				}
			}
			return list;
		}

		static uint Seconds(DateTime date)
		{
			// Fractions are cut off and earlier dates clamp to 0: 1 Jan 1904 00:01:30.5 gives 90.
			return (uint)Math.Max(0, (date - Palm1904).TotalSeconds);
		}

		static uint PalmID(Maps maps, Guid id)
		{
			return maps.GuidToPalm.Contains(id) ? (uint)maps.GuidToPalm[id] : 0;
		}

		static Guid DesktopID(Maps maps, uint palmID)
		{
			return maps.PalmToGuid.Contains(palmID) ? (Guid)maps.PalmToGuid[palmID] : Guid.Empty;
		}
	}
}
