using System;
using System.Collections;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// Orders the stage IDs of a process by the stages' ORDINAL, looked up in the stage data.
	/// </summary>
	public class CProcessStageRelationComparer : IComparer
	{
		Hashtable stageData;

		public CProcessStageRelationComparer(Hashtable stageData)
		{
			this.stageData = stageData;
		}

		public int Compare(object x, object y)
		{
			StageRecord left = (StageRecord)stageData[x];
			StageRecord right = (StageRecord)stageData[y];
			return (left == null ? 0 : left.ORDINAL).CompareTo(right == null ? 0 : right.ORDINAL);
		}
	}
}
