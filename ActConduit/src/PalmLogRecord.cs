using System;

namespace ActPalmSync
{
	/// <summary>
	/// One entry of the handheld's change log, a record of the log database packed in field order.
	/// For the date-list codes RelContactID holds the date in seconds since 1 Jan 1904.
	/// </summary>
	public class PalmLogRecord
	{
		public const string DBName = "AFP_LOG";

		public enum TransactionCodes : byte
		{
			NEW,
			CHANGE,
			DELETE,
			ADD_ID_MAP,
			DELETE_ID_MAP,
			ADD_DATE_MAP,
			DELETE_DATE_MAP
		}

		public DBType DatabaseID;
		public uint PalmRecordID;
		public byte TransCode;
		public ushort FieldID;
		public DateTime TimeStamp;
		public uint RelContactID;
	}
}
