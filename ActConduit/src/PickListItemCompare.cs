using System;
using System.Collections;
using Act.Devices.Conduit.Records;

namespace ActPalmSync
{
	/// <summary>
	/// Orders pick list items by their handheld database index, items with none (a negative index) last,
	/// then by name.
	/// </summary>
	public class PickListItemCompare : IComparer
	{
		public int Compare(object x, object y)
		{
			PickListItemRecord left = (PickListItemRecord)x;
			PickListItemRecord right = (PickListItemRecord)y;
			if (left.AFPDBIndex != right.AFPDBIndex)
			{
				return (uint)left.AFPDBIndex < (uint)right.AFPDBIndex ? -1 : 1;
			}
			return (new CaseInsensitiveComparer()).Compare(left.Name, right.Name);
		}
	}
}
