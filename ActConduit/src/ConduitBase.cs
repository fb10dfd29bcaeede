using System;
using System.Collections;
using System.IO;
using System.Resources;
using Act.Devices.Entities;
using Act.Devices.Entities.External;
using Act.Devices.Conduit.Records;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.UI;
using Act.Framework.Synchronization.Logger;
using ActPalmSync;

namespace Act.Devices.Synchronization
{
	/// <summary>
	/// The state of a conduit and its start. The sync host calls, once per HotSync: Open; EntityToAPI until
	/// it answers NoData, taking each record it gives to the desktop; EntityFromAPI for each desktop entity;
	/// then Close.
	/// </summary>
	public abstract class ConduitBase
	{
		static ResourceManager res = new ResourceManager("ActConduit.ConduitStrings", typeof(ConduitBase).Assembly);

		protected Maps maps;
		protected PalmSyncBase palmSync;
		protected PalmSyncBase syncBase;
		protected ActBaseRecord currentRecord;
		protected EntityType currentEntity;
		protected EntityType previousEntity;
		protected EntityAction currentAction;
		protected DBType currentDBID;
		protected DBType previousDBID = (DBType)(-1);
		protected int currentFamily;
		protected bool firstEntity;
		protected int recordCount;
		protected string currentFunction;
		protected StreamWriter[] srFromAPI = new StreamWriter[Enum.GetValues(typeof(DBType)).Length];
		protected StreamWriter[] srFromHH = new StreamWriter[Enum.GetValues(typeof(DBType)).Length];
		protected SortedList LogList = new SortedList();
		// The desktop pick lists the handheld has, each to its handheld database index.
		protected Hashtable PickListsNeeded = new Hashtable();
		protected bool WriteLog;
		protected ExternalApi API;
		protected SyncProperties rProps;
		protected ConduitConfig Config;
		protected eSyncTypes syncType;
		ProgressCallback progressCallback;

		protected ConduitBase()
		{
			PickListsNeeded.Add("Lead Origin", 0);
			PickListsNeeded.Add("Largest Competitor", 1);
			PickListsNeeded.Add("Missed Opportunity Reason", 2);
		}

		/// <summary>
		/// Starts a sync: the maps of the last sync (none for a reset sync), the user's own contact and user
		/// IDs from the desktop, and the handheld's log. The record logs are written while tracing is on.
		/// </summary>
		public void Open(ExternalApi api, SyncProperties props, ConduitConfig config, eSyncTypes type, ProgressCallback callback)
		{
			API = api;
			rProps = props;
			Config = config;
			syncType = type;
			progressCallback = callback;
			WriteLog = PDAFileHelper.Trace != null;
			maps = (syncType == eSyncTypes.ResetSync) ? new Maps() : Maps.Load(rProps.m_PathName);
			maps.MyContactID = API.DeviceSync.MyContactID;
			maps.MyUserID = API.DeviceSync.MyUserID;
			syncBase = new PalmSyncBase(rProps, maps, Config);
			palmSync = syncBase;
			syncBase.LogRead(LogList);
		}

		/// <summary>
		/// Gives the next handheld change for the desktop: its entity type, action and record (its
		/// ActRecordID is the desktop ID). NoData ends the pass.
		/// </summary>
		public ConduitSyncStatus EntityToAPI(out EntityType type, out EntityAction action, out ActBaseRecord record)
		{
			Guid entityID;
			ConduitSyncStatus status = EntityToAPIHandler(out type, out action, out entityID);
			record = currentRecord;
			if (status == ConduitSyncStatus.NoData)
			{
				if (previousDBID >= 0)
				{
					palmSync.DatabaseClose();
				}
				previousDBID = (DBType)(-1);
			}
			else
			{
				// The next record is read into a new one, so the host keeps what it was given.
				currentRecord = (ActBaseRecord)Activator.CreateInstance(record.GetType());
			}
			return status;
		}

		/// <summary>
		/// Takes one desktop entity to the handheld.
		/// </summary>
		public void EntityFromAPI(EntityType type, EntityAction action, ActBaseRecord record)
		{
			// Pick lists are only gathered, so they open no database.
			if (type != EntityType.PickListTable && type != EntityType.PickListItem)
			{
				currentDBID = DBTypeFor(type);
				GenericPalmDatabaseOpen();
			}
			currentEntity = type;
			currentAction = action;
			currentRecord = record;
			EntityFromAPIDone();
			ContactRecord contact = record as ContactRecord;
			if (contact != null && currentAction != EntityAction.Delete)
			{
				// The contact writers take the desktop's contact, its companies and its groups from these maps.
				maps.ContactData[contact.ActRecordID] = contact;
				maps.ContactCompanys[contact.ActRecordID] = contact.ContactCompanys;
				maps.ContactGroups[contact.ActRecordID] = contact.ContactGroups;
			}
			// ActivityReboundSync writes the queued activities from ActivityData.
			if (record is ActivityRecord && currentAction == EntityAction.Write)
			{
				maps.ActivityData[record.ActRecordID] = record;
			}
		}

		/// <summary>
		/// Writes what the desktop entities left to do, empties the handheld's log and saves the maps.
		/// </summary>
		public void Close()
		{
			// The rebound passes go first, so the opportunity and contact writers after them see what they wrote
			// and deleted.
			ActivityReboundSync();
			OpportunityReboundSync();
			// OpportunityReboundSync closed the database UpdateOpportunities opens again.
			previousDBID = (DBType)(-1);
			UpdateOpportunities();
			UpdateOpportunityProcesses();
			UpdateAllOrChangedContacts();
			UpdatePickLists();
			syncBase.LogClear();
			maps.Save(rProps.m_PathName);
			for (int i = 0; i < srFromAPI.Length; i++)
			{
				if (srFromAPI[i] != null)
				{
					srFromAPI[i].Close();
				}
				if (srFromHH[i] != null)
				{
					srFromHH[i].Close();
				}
			}
		}

		protected abstract void ActivityReboundSync();
		protected abstract void OpportunityReboundSync();
		protected abstract void UpdateAllOrChangedContacts();
		protected abstract void UpdateOpportunities();
		protected abstract void UpdateOpportunityProcesses();
		protected abstract void UpdatePickLists();
		protected abstract void EntityFromAPIDone();
		protected abstract int GenericPalmDatabaseOpen();

		/// <summary>
		/// The base answers NoData when there is no handheld change to send: an empty log, or a reset sync.
		/// </summary>
		protected virtual ConduitSyncStatus EntityToAPIHandler(out EntityType type, out EntityAction action, out Guid EntityID)
		{
			type = currentEntity;
			action = currentAction;
			EntityID = Guid.Empty;
			if (LogList.Count == 0 || syncType == eSyncTypes.ResetSync)
			{
				return ConduitSyncStatus.NoData;
			}
			return ConduitSyncStatus.ProcessData;
		}

		internal static string GetString(string name)
		{
			return res.GetString(name);
		}

		protected void progress(string text)
		{
			if (progressCallback != null)
			{
				progressCallback(text);
			}
		}

		protected EntityAction ActionGet(ActionKeys key)
		{
			return (key == ActionKeys.Create) ? EntityAction.New : EntityAction.Write;
		}

		/// <summary>
		/// Opens the database of currentEntity; for pick list items, the one currentDBID names.
		/// </summary>
		protected int PalmDatabaseOpenFromAPI()
		{
			if (currentEntity != EntityType.PickListItem)
			{
				currentDBID = DBTypeFor(currentEntity);
			}
			return GenericPalmDatabaseOpen();
		}

		/// <summary>
		/// Removes currentRecord from its entity's desktop data. A record deleted on the handheld also loses its
		/// handheld ID here; a desktop delete lost it when RecordDeleteHH deleted the handheld copy.
		/// </summary>
		protected void DeleteFromMaps(bool fromAPI)
		{
			Guid id = currentRecord.ActRecordID;
			if (!fromAPI && maps.GuidToPalm.Contains(id))
			{
				maps.PalmToGuid.Remove(maps.GuidToPalm[id]);
				maps.GuidToPalm.Remove(id);
			}
			Hashtable data = DataFor(currentEntity);
			if (data != null)
			{
				data.Remove(id);
			}
		}

		Hashtable DataFor(EntityType type)
		{
			switch (type)
			{
				case EntityType.Contacts: return maps.ContactData;
				case EntityType.Activities: return maps.ActivityData;
				case EntityType.Histories: return maps.HistoryData;
				case EntityType.Notes: return maps.NoteData;
				case EntityType.Groups: return maps.GroupData;
				case EntityType.Companies: return maps.CompanyData;
				case EntityType.Opportunities: return maps.opportunityData;
				case EntityType.OpportunityProducts: return maps.opportunityProdData;
				case EntityType.OpportunityStages: return maps.StageData;
				case EntityType.OpportunityProcesses: return maps.opportunityProcessesData;
				default: return null;
			}
		}

		static DBType DBTypeFor(EntityType type)
		{
			switch (type)
			{
				case EntityType.Contacts: return DBType.CONTACT;
				case EntityType.Histories: return DBType.HISTORY;
				case EntityType.HistoryTypes: return DBType.HISTORY_TYPE;
				case EntityType.Notes: return DBType.NOTE;
				case EntityType.Groups: return DBType.GROUP;
				case EntityType.GroupCriteria: return DBType.GROUP_CRITERIA;
				case EntityType.Companies: return DBType.COMPANY;
				case EntityType.CompanyCriteria: return DBType.COMPANY_CRITERIA;
				case EntityType.Opportunities: return DBType.OPPORTUNITY;
				case EntityType.OpportunityProducts: return DBType.OPPORTUNITY_PRODUCT;
				case EntityType.Products: return DBType.OPPORTUNITY_PRODUCT_ITEM;
				case EntityType.OpportunityStages: return DBType.STAGE;
				case EntityType.OpportunityProcesses: return DBType.PROCESS;
				// Activity types and priorities have no database of their own.
				default: return DBType.ACTIVITY;
			}
		}
	}
}
