using System;
using System.Collections;
using Act.Devices.Conduit.Records;

namespace ActConduit
{
	/// <summary>
	/// Defines a comparer for sorting the Group Criteria objects.
	/// </summary>
	public class GroupCriteriaSorter : IComparer
	{
		/// <summary>
		/// Comparer for Sort, 
		/// </summary>
		/// <SUMMARY>
		/// Comparer for the Group sort. The ISyncDesktop object uses a sort operation
		/// on the lists of Group Criteria when the Group Domain has been modified.
		/// This sorting is done the # of times the Conduit calls us with the PageUpdate
		/// event handler.
		/// </SUMMARY>
		/// <PARAM name="x"></PARAM>
		/// <PARAM name="y"></PARAM>
		/// <RETURNS>
		/// TYPE:System.Int32
		/// Unknown
		/// </RETURNS>
		public int Compare(object x, object y)
		{
			/*
				Returns:
				Value Condition 
				Less than zero	x is less than y. 
				Zero	x equals y. 
				Greater than zero	x is greater than y.
			*/
			GroupCriteriaRecord leftGrpCriteriaRec = (GroupCriteriaRecord)x;
			// Any argument that is not a GroupCriteriaRecord makes the cast throw
			// InvalidCastException. A null fails when Ordinal is read.
			GroupCriteriaRecord rightGrpCriteriaRec = (GroupCriteriaRecord)y;
			// The order rests on Ordinal alone, ignoring case when it is a string. Ties return
			// zero and may end up in either order.
			return (new CaseInsensitiveComparer()).Compare(leftGrpCriteriaRec.Ordinal, rightGrpCriteriaRec.Ordinal);  
		}
	}
}
