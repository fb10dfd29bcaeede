using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using ActConduit;

namespace Act.Devices.Conduit.Records
{
	/// <summary>
	/// What the conduit knows between syncs: the desktop records, the relations between them and the
	/// handheld record IDs. Saved in the user's conduit folder after each sync and read back before the
	/// next. The tables marked NonSerialized hold the work of one sync and start empty each time.
	/// </summary>
	[Serializable]
	public class Maps
	{
		public const uint MAX_UINT = uint.MaxValue;
		const string FileName = "RecordMaps.dat";

		public class Mapping
		{
			public class CriteriaFor
			{
				public const int Invalid = 0;
				public const int ContactRecord = 1;
				public const int OpportunityRecord = 2;
			}
		}

		public Guid MyContactID;
		public Guid MyUserID;

		// Desktop ID to boxed uint handheld record ID, and back.
		public Hashtable GuidToPalm = new Hashtable();
		public Hashtable PalmToGuid = new Hashtable();

		public Hashtable ContactData = new Hashtable();
		public Hashtable ActivityData = new Hashtable();
		public Hashtable ActivityPriorityData = new Hashtable();
		public Hashtable HistoryData = new Hashtable();
		public Hashtable HistoryTypeData = new Hashtable();
		public Hashtable NoteData = new Hashtable();
		public Hashtable GroupData = new Hashtable();
		public Hashtable GroupCriteria = new Hashtable();
		public Hashtable CompanyData = new Hashtable();
		public Hashtable CompanyCriteria = new Hashtable();
		public Hashtable opportunityData = new Hashtable();
		public Hashtable opportunityProdData = new Hashtable();
		public Hashtable opportunityProcessesData = new Hashtable();
		public Hashtable StageData = new Hashtable();

		// Relations: each key to an ArrayList of desktop IDs.
		public Hashtable ContactActivitys = new Hashtable();
		public Hashtable ActivityContacts = new Hashtable();
		public Hashtable ContactHistorys = new Hashtable();
		public Hashtable HistoryContacts = new Hashtable();
		public Hashtable ContactNotes = new Hashtable();
		public Hashtable NoteContacts = new Hashtable();
		public Hashtable ContactGroups = new Hashtable();
		public Hashtable GroupContacts = new Hashtable();
		public Hashtable ContactCompanys = new Hashtable();
		public Hashtable CompanyStaticContacts = new Hashtable();
		public Hashtable ContactOpportunitys = new Hashtable();
		public Hashtable OpportunityContacts = new Hashtable();
		public Hashtable OpportunityProducts = new Hashtable();
		public Hashtable ContactSecContacts = new Hashtable();
		public Hashtable opportunityProcesses = new Hashtable();
		// Secondary contact to its primary, stage to its process.
		public Hashtable SecondaryContactContact = new Hashtable();
		public Hashtable opportunityStages = new Hashtable();

		public Hashtable excludedOpportunities = new Hashtable();
		public Hashtable excludedProducts = new Hashtable();
		// Entity to field ID to the latest handheld change time.
		public Hashtable ConflictChecking = new Hashtable();

		[NonSerialized] public Hashtable ModifiedContacts;
		[NonSerialized] public Hashtable ModifiedGroups;
		[NonSerialized] public Hashtable ModifiedCompanies;
		[NonSerialized] public Hashtable modifiedOpportunities;
		[NonSerialized] public Hashtable ReboundActivity;
		[NonSerialized] public Hashtable ForceModifiedContacts;
		[NonSerialized] public Hashtable ForceModifiedNotes;
		[NonSerialized] public Hashtable ForceModifiedHistories;
		[NonSerialized] public Hashtable ForceModifiedSecondaryContacts;
		[NonSerialized] public Hashtable ActivityTypeData;
		[NonSerialized] public Hashtable PickListData;
		[NonSerialized] public ArrayList PickListItemList;
		[NonSerialized] public ArrayList ForceRemoveContactFromGroup;
		[NonSerialized] public ArrayList ForceRemoveContactFromCompany;

		public Maps()
		{
			SyncStart();
		}

		[OnDeserialized]
		void Restored(StreamingContext context)
		{
			SyncStart();
		}

		void SyncStart()
		{
			ModifiedContacts = new Hashtable();
			ModifiedGroups = new Hashtable();
			ModifiedCompanies = new Hashtable();
			modifiedOpportunities = new Hashtable();
			ReboundActivity = new Hashtable();
			ForceModifiedContacts = new Hashtable();
			ForceModifiedNotes = new Hashtable();
			ForceModifiedHistories = new Hashtable();
			ForceModifiedSecondaryContacts = new Hashtable();
			ActivityTypeData = new Hashtable();
			PickListData = new Hashtable();
			PickListItemList = new ArrayList();
			ForceRemoveContactFromGroup = new ArrayList();
			ForceRemoveContactFromCompany = new ArrayList();
		}

		/// <summary>
		/// Reads the maps saved in the folder, or gives empty maps when none were saved.
		/// </summary>
		public static Maps Load(string folder)
		{
			string path = Path.Combine(folder, FileName);
			if (!File.Exists(path))
			{
				return new Maps();
			}
			using (FileStream fs = File.OpenRead(path))
			{
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new RecordMapBinder();
				return (Maps)formatter.Deserialize(fs);
			}
		}

		public void Save(string folder)
		{
			using (FileStream fs = File.Create(Path.Combine(folder, FileName)))
			{
				new BinaryFormatter().Serialize(fs, this);
			}
		}
	}
}
