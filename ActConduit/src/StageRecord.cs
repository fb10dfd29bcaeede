using System;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A stage of a sales process; ORDINAL is its place in the process.
	/// </summary>
	[Serializable]
	public class StageRecord : ActBaseRecord
	{
		public Guid STAGEID;
		public Guid PROCESSID;
		public string NAME;
		public int ORDINAL;
	}
}
