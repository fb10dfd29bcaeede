using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A sales process and its stages.
	/// </summary>
	[Serializable]
	public class ProcessRecord : ActBaseRecord
	{
		public Guid PROCESSID;
		public ArrayList STAGES = new ArrayList();
	}
}
