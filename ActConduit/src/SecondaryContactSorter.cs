using System;
using System.Collections;
using Act.Devices.Conduit.Records;

namespace ActConduit
{
	/// <summary>
	/// Comparer class for Sorting Keys of Hashtable
	/// </summary>
	public class SecondaryContactSorter : IComparer  
	{
		public Hashtable m_ContactData = null;

		/// <summary>
		/// Hashtable.Clone is shallow. Later changes to the caller's table are not seen, but the
		/// ContactRecord objects are shared.
		/// </summary>
		public SecondaryContactSorter(ref Hashtable contactData)
		{
			// clone the hashtable. We don't want to change the collection
			//	that 'contactData' refers to while sorting it.
			m_ContactData = (Hashtable)contactData.Clone();
		}


		/// <SUMMARY>
		/// Summary of Compare.
		/// </SUMMARY>
		/// <RETURNS>
		/// Unknown
		/// </RETURNS>
		/// <PARAM name="x"></PARAM>
		/// <PARAM name="y"></PARAM>
		public int Compare(Object x, Object y)  
		{
			// Conduit calls comparer for each guid key. The guid keys must be unique.
			// The data pointed to by each key can be null so we have to work around that fact.
			int ret = 0;
			ContactRecord leftCntRec = new ContactRecord();
			ContactRecord rightCntRec = new ContactRecord();
			Guid leftGuid = (Guid)x;
			Guid rightGuid = (Guid)y;
			// A key whose entry is missing or null keeps the empty string, so it sorts before
			// every named contact.
			string csLeftKey="", csRightKey="";

			if(m_ContactData[leftGuid] != null)
			{
				leftCntRec = (ContactRecord)m_ContactData[leftGuid];
				// Last and first names are joined with no separator, e.g. "Smith"+"Al" gives
				// "SmithAl". A null part acts as an empty string.
				csLeftKey = leftCntRec.LASTNAME+leftCntRec.FIRSTNAME;
			}

			if(m_ContactData[rightGuid] != null)
			{
				rightCntRec = (ContactRecord)m_ContactData[rightGuid];
				csRightKey = rightCntRec.LASTNAME+rightCntRec.FIRSTNAME;
			}
	
			// Case is ignored, so "SMITHAL" and "smithal" compare equal and return zero.
			ret = (new CaseInsensitiveComparer()).Compare(csLeftKey, csRightKey);  

			return(ret);
		}
	}


}
