/*
 * Holds a contact's device fields, whose declaration order gives the field IDs of the handheld's
 * log: CONTACTID is ID 0 and LASTNAME ID 2.
 */
using System;
using System.Collections;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// A desktop contact and the lists of records it is linked to.
	/// </summary>
	[Serializable]
	public class ContactRecord : ActBaseRecord
	{
		public Guid CONTACTID;
		public string FIRSTNAME;
		public string LASTNAME;
		public int TYPENUM;
		public bool ISPRIVATE;
		public bool IsLimitedAccess;
		public Guid MANAGEUSERID;
		public ArrayList SECONDARYCONTACTIDS = new ArrayList();
		public ArrayList ContactActivitys = new ArrayList();
		/// <summary>
		/// For every action but Delete, EntityFromAPI puts this list and ContactGroups into the
		/// maps under the contact's ActRecordID.
		/// </summary>
		public ArrayList ContactCompanys = new ArrayList();
		public ArrayList ContactGroups = new ArrayList();
		public ArrayList ContactHistorys = new ArrayList();
		public ArrayList ContactNotes = new ArrayList();
		public ArrayList ContactOpportunitys = new ArrayList();
	}
}
