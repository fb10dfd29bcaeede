using System;
using System.Collections;
using Act.Devices.Conduit.Records;

namespace ActConduit
{
	/// <summary>
	/// Defines a comparer for sorting the Company Criteria objects.
	/// </summary>
	public class CompanyCriteriaSorter : IComparer
	{
		/// <summary>
		/// Comparer for Sort, 
		/// </summary>
		/// <SUMMARY>
		/// Comparer for the Company sort. The ISyncDesktop object uses a sort operation
		/// on the lists of Company Criteria when the Company Domain has been modified.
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
			CompanyCriteriaRecord leftCompCriteriaRec = (CompanyCriteriaRecord)x;
			// Both casts throw InvalidCastException unless x and y are CompanyCriteriaRecord
			// instances; a null argument casts to null and then fails when Ordinal is read.
			CompanyCriteriaRecord rightCompCriteriaRec = (CompanyCriteriaRecord)y;
			// Only Ordinal decides the order. Equal ordinals return zero, so those records keep no
			// fixed relative order after Sort.
			return (new CaseInsensitiveComparer()).Compare(leftCompCriteriaRec.Ordinal, rightCompCriteriaRec.Ordinal);  
		}
	}
}
