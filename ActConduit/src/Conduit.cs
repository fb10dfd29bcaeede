/*
 * Moves records in both directions between the desktop data held in the shared maps and the device
 * databases reached through palmSync. From the desktop side, EntityFromAPIDone receives one entity
 * at a time. A per-type Handle method updates the maps and may change currentAction or
 * currentRecord, and the device copy is then written or deleted. Later Update and rebound methods
 * rewrite contacts, groups, companies, opportunities, processes, pick lists and preferences, with
 * relation lists taken from the maps. Toward the desktop, EntityToAPIHandler walks the device
 * change log and folds every entry for one record into a single create, write or delete. Opening a
 * database replaces palmSync, currentRecord and currentEntity, so callers set currentDBID first
 * and keep their own reference to any record they still need.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Globalization;

using Act.Devices.Entities;
using Act.Devices.Entities.External;
using Act.Devices.Conduit.Records;
using Act.Devices.Conduit.Config;
using Act.Devices.Conduit.Endpoints;
using Act.Devices.Synchronization;
using Act.Devices.UI;

using Act.Framework.Synchronization.Logger;

using ActPalmSync;

using HotSync;

namespace ActConduit
{  
	/// <summary>
	/// The class keeps no desktop data of its own. Every step reads and writes inherited state such
	/// as maps, palmSync, currentDBID, previousDBID, currentRecord, currentEntity and
	/// currentAction, so a step that reopens a database changes what the next step sees.
	/// </summary>
	public class Conduit : ConduitBase
    {
        /// <summary>
        /// Position in LogList of the next device log entry that EntityToAPIHandler has not yet
        /// consumed. In the shown code it only moves forward, and once it reaches LogList.Count the
        /// handler reports NoData on every call.
        /// </summary>
        int currentLogIndex;
        /// <summary>
        /// Device record ID of the record whose log entries are being folded together. The inner
        /// loop of EntityToAPIHandler compares each later entry with this value and with
        /// currentDBID to find where that record's entries end.
        /// </summary>
        uint currentRecPalmID;
  
		/// <summary>
		/// No setup is done here. The two log-walk fields start at zero, so the first call to
		/// EntityToAPIHandler begins with the first entry of LogList.
		/// </summary>
		public Conduit()
		{
		}
      
        /// <summary>
        /// Pushes each activity queued in ReboundActivity back to the device, with a contact list
        /// that matches ContactData. Activities are queued by HandleActivityFromAPI for new,
        /// written and removed activities, and by HandleContactFromAPI when a deleted contact was
        /// one of their attendees.
        /// </summary>
        protected override void ActivityReboundSync()
        {            
            // With no activities queued for rebound, the device activity database is never opened.
            if (maps.ReboundActivity.Count == 0)
            {
                return;
            }

            // currentDBID must be set before the open, because GenericPalmDatabaseOpen picks the
            // handler and record type from it and returns at once when it already equals
            // previousDBID.
            currentDBID = DBType.ACTIVITY;
            GenericPalmDatabaseOpen();

            // The label is set after the open because GenericPalmDatabaseOpen overwrites
            // currentFunction with its own label.
            currentFunction = GetString("ActivityReboundSyncAfterDBOpen");
            // Each queued activity is rewritten from its current contact list. Contacts no longer
            // present in ContactData are dropped first, and activities left with no contacts are
            // deleted from the device.
            foreach (DictionaryEntry de in maps.ReboundActivity)
            {
                Guid id = (Guid)de.Key;
                // A queued activity that no longer has an ActivityData entry, for example one
                // removed by a desktop delete after it was queued, gives null and is skipped
                // without any device call.
                ActivityRecord actRec = (ActivityRecord)maps.ActivityData[id];
                if (actRec == null)
                {
                    continue;
                }
                // The as cast gives null when ActivityContacts has no entry for this activity.
                // That case falls to the final else branch, which writes the activity with an
                // empty list.
                ArrayList actContacts = maps.ActivityContacts[id] as ArrayList;
                // The record and the ActivityContacts map now share one list object, so the
                // pruning below also changes the list stored in the map.
                actRec.ActivityContacts = actContacts;                        
                if (actContacts != null)
                {
                    if (actContacts.Count > 0)
                    {
                        // i is stepped back after each removal so that the element moved into slot
                        // i is still checked.
                        for (int i = 0; i < actContacts.Count; i++)
                        {
                            Guid conId = (Guid)actContacts[i];
                            if (!maps.ContactData.Contains(conId))
                            {
                                // Any earlier copy of the same ID would already have been removed
                                // on an earlier pass, so Remove takes out the element at i, and
                                // the following elements shift down by one.
                                actContacts.Remove(conId);
                                i--;
                            }
                        }
                    }
                    // Example: contacts {A, B, C} where B is no longer in ContactData become {A,
                    // C}. Two contacts remain, so the activity is written with no further checks.
                    if (actContacts.Count > 1)
                    {
                        palmSync.RecordWrite(actRec);
                    }
                    else if (actContacts.Count == 1)
                    {
                        // When the only attendee is the user's own contact or user ID, the
                        // activity is kept unless the organizer check below asks for it to be
                        // deleted.
                        if ((Guid)actContacts[0] == maps.MyContactID || (Guid)actContacts[0] == maps.MyUserID)
                        {
                            // All three conditions are needed for a delete: the organizer is set,
                            // the organizer is not the user's own contact, and SourceId lies
                            // outside 1 to 3. Example: organizer X, the user as the only attendee
                            // and SourceId 0 give a delete, while the same activity with SourceId
                            // 2 is written.
                            if (actRec.OrganizeUserId != maps.MyContactID && actRec.OrganizeUserId != Guid.Empty && 
                                (actRec.SourceId < 1 || actRec.SourceId > 3))
                            {
                                palmSync.RecordDeleteHH(actRec);
                                continue;
                            }
                        }
                        // Reached for a single attendee who is someone else, and for a sole user
                        // attendee that the organizer test above did not delete.
                        palmSync.RecordWrite(actRec);
                    }
                    else
                    {                        
                        // Every contact was pruned, so the device copy is removed. ActivityData
                        // still holds the activity.
                        palmSync.RecordDeleteHH(actRec);                        
                    }
                }
                else
                {
                    // An activity with no contact list is still written, with an empty list,
                    // rather than deleted.
                    actRec.ActivityContacts = new ArrayList();
                    palmSync.RecordWrite(actRec);
                }
            }

            // The activity database is closed once all queued entries are done. ReboundActivity
            // itself is not cleared here.
            palmSync.DatabaseClose();
        }

        /// <summary>
        /// Writes every opportunity whose products changed in this pass, with its product list
        /// attached, so the device totals match.
        /// </summary>
        protected override void OpportunityReboundSync()
        { 
            // Makes sure the log column header goes out once, before the first opportunity logged
            // in this pass.
            bool firstOpp = true;
            currentDBID = DBType.OPPORTUNITY;
            GenericPalmDatabaseOpen();

            int ct = 0;
            // modifiedOpportunities gets an entry from HandleOpportunityProductFromAPI for each
            // product added or deleted. Only opportunities whose products changed are rewritten
            // here, in the enumeration order of that table.
            foreach (Guid oppID in maps.modifiedOpportunities.Keys)
            {   
                // An opportunity that was deleted, dropped as private, or removed with its last
                // contact is no longer in opportunityData. The null result skips it.
                OpportunityRecord oppRec = (OpportunityRecord)maps.opportunityData[oppID];
                if (oppRec == null)
                {
                    continue;
                }
                // Without an OpportunityProducts entry, the record is written with the Products
                // list it already holds. No totals are recomputed here, unlike in
                // UpdateOpportunities.
                if (maps.OpportunityProducts.ContainsKey(oppID))
                {
                    oppRec.Products = (ArrayList)maps.OpportunityProducts[oppID];
                }

                palmSync.RecordWrite(oppRec);

                ct++;
                // ct counts only the records of this pass. It fills the localized ToHH message
                // together with the device database name.
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    // The ToHH log for this database is created the first time a record is logged,
                    // and it is left open when this method returns.
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }

                    if (firstOpp)
                    {
                        firstOpp = false;
                        oppRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                    }

                    oppRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                }               
            }

            palmSync.DatabaseClose();
        }
		
		/// <summary>
		/// Returns one desktop-bound change per call: NoData when the device log is used up,
		/// otherwise the entity type, action and desktop ID of the next device record.
		/// </summary>
		protected override ConduitSyncStatus EntityToAPIHandler(out EntityType type, out EntityAction action, out Guid EntityID)
        {   
            // The base class gets the first chance to end the pass, and its NoData is passed
            // straight through before any log entry is read.
            if (ConduitSyncStatus.NoData == base.EntityToAPIHandler(out type , out action, out EntityID))
            {
                return ConduitSyncStatus.NoData;
            }
            // Returned once every entry has been consumed. NoData is also how a failed open or a
            // failed read ends the pass further down, so the caller cannot tell these cases apart
            // by the result.
            if (currentLogIndex >= LogList.Count)
            {
                return ConduitSyncStatus.NoData;
            }

            // The log is walked in index order. Every entry for the same database and device
            // record is folded into one entity before it is returned, so currentLogIndex always
            // points at the first entry of the next record.
            PalmLogRecord logRec = (PalmLogRecord)LogList.GetByIndex(currentLogIndex++);
            // This first entry defines the group. Its database and device record ID are what later
            // entries must match to be folded into the same returned entity.
            currentDBID          = logRec.DatabaseID;
            currentRecPalmID     = logRec.PalmRecordID;

            // The bTrans* flags keep the transaction code of the first log entry for this record.
            // The bNew/bDel/bChg flags are overwritten by each later entry, so after the loop they
            // hold the code of the last entry.
            bool bTransNew = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.NEW) ? true : false;
            bool bTransDel = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.DELETE) ? true : false;
            bool bTransChg = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.CHANGE) ? true : false;

            // Example: entries NEW, CHANGE, DELETE for one record leave bTransNew true and, after
            // the loop, bDel true, so the record is skipped as created and deleted. Entries
            // CHANGE, CHANGE leave both false and give a write.
            bool bNew = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.NEW) ? true : false;
            bool bDel = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.DELETE) ? true : false;
            bool bChg = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.CHANGE) ? true : false;

            // The device database is reopened only when the log moves to another database, so that
            // consecutive entries reuse the open handle and currentRecord.
            if ((previousDBID != currentDBID))
            {
                // For the database types it lists, PalmDatabaseOpenFromAFP replaces palmSync and
                // sets currentRecord to an empty record of the new type, which the read further
                // down fills. A nonzero result stops the whole pass rather than skipping this
                // database's entries.
                if (PalmDatabaseOpenFromAFP() != 0)
                {
                    return ConduitSyncStatus.NoData;
                }
            }

            // If the very first entry is a delete, the record cannot be read back from the device,
            // so the delete is returned at once. Later entries for that record are then handled as
            // a separate record on the next call.
            if (bDel)
            {
                // Only the device ID is put on currentRecord before RecordDeleteAct, and EntityID
                // is then read from currentRecord.ActRecordID after that call.
                type = currentEntity;
                currentAction = action = EntityAction.Delete;
                currentRecord.PalmOSID = logRec.PalmRecordID;

                palmSync.RecordDeleteAct(currentRecord);
                EntityID = currentRecord.ActRecordID;                

                // The false argument marks a delete that came from the device log.
                // EntityFromAPIDone passes true for deletes that came from the desktop.
                DeleteFromMaps(false);
                
                if (PDAFileHelper.Trace != null)
                {
                    PDATrace.WriteLine("Type: " + type + " Action: " + action.ToString() + " Guid: " + EntityID.ToString());
                }

                // The deleted entity's field stamps are dropped, so they no longer take part in
                // conflict checking against desktop changes.
                if (maps.ConflictChecking.Contains(EntityID))
                {
                    if (PDAFileHelper.Trace != null)
                    {
                        PDAFileHelper.Trace.WriteLine("Removing EntityID from Conflict checking maps.  Entity ID is: " + EntityID.ToString());
                    }

                    maps.ConflictChecking.Remove(EntityID);
                }
                
                return ConduitSyncStatus.ProcessData;
            }
            
            // For anything other than a delete, the record is read fresh by its device ID. A null
            // result ends the whole pass with NoData instead of skipping the entry.
            palmSync.RecordReadByID(currentRecPalmID, ref currentRecord);

            if (currentRecord == null)
            {
                return ConduitSyncStatus.NoData;
            }

            // EntityID is taken from the freshly read record before logging, so every conflict
            // stamp and trace line for this group uses the same desktop ID.
            EntityID = currentRecord.ActRecordID;
            // The FromHH writer used here was created by the open that made this database current,
            // provided logging was on at that time.
            if (WriteLog)
            {   
                currentRecord.LogWriteRecord(ref srFromHH[(int)currentDBID]);
            }            
            // Each field touched on the device is stamped with its log time in UTC. Later entries
            // for the same field overwrite it, so the last entry in the log wins.
            currentRecord.FieldChangeMap [(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
            // BuildRelationMaps acts only on the four ID-map and date-map transaction codes. For
            // any other code it does nothing, and only the field stamp above is kept.
            BuildRelationMaps(logRec);

            // Only CHANGE entries get a conflict stamp. NEW entries are traced but never stamped,
            // so a newly created record cannot conflict field by field.
            if (bChg)
            {
                UpdateConflictCheckingMap(EntityID, logRec.FieldID, logRec.TimeStamp.ToUniversalTime());
                if (PDAFileHelper.Trace != null)
                {
                    PDATrace.WriteLine("Modifying " + currentRecord.GetType() + " Guid: " + EntityID.ToString() + " Field Id: " + logRec.FieldID + " Field Name: " + this.currentRecord.FieldNameGet((int)logRec.FieldID));
                }
            }
            else if (bNew)
            {
                if (PDAFileHelper.Trace != null)
                {
                    PDATrace.WriteLine("Creating " + currentRecord.GetType() + " Guid: " + EntityID.ToString() + " Field Id: " + logRec.FieldID + " Field Name: " + this.currentRecord.FieldNameGet((int)logRec.FieldID));
                }
            }
        
            // This loop consumes further entries while they share the same database and device
            // record ID, and stops at the first entry that differs.
            for (; currentLogIndex < LogList.Count; )
            {
                // GetByIndex does not advance. currentLogIndex moves only when the entry belongs
                // to this record, so the first foreign entry is left in place for the next call.
                logRec = (PalmLogRecord)LogList.GetByIndex(currentLogIndex);
                if ((currentDBID == logRec.DatabaseID) && (currentRecPalmID == logRec.PalmRecordID))
                {
                    currentLogIndex++;
                    // Each folded entry stamps its own field, so a record with entries for fields
                    // 3 and 5 ends with stamps for both, and a second entry for field 3 overwrites
                    // the first stamp.
                    currentRecord.FieldChangeMap [(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
                    BuildRelationMaps(logRec);

                    bNew =  (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.NEW) ? true : false;                    
                    bDel =  (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.DELETE) ? true : false;
                    bChg = (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.CHANGE) ? true : false;
                    
                    if (bChg)
                    {
                        UpdateConflictCheckingMap(EntityID, logRec.FieldID, logRec.TimeStamp.ToUniversalTime());
                        if (PDAFileHelper.Trace != null)
                        {
                            PDATrace.WriteLine("Modifying " + currentRecord.GetType() + " Guid: " + EntityID.ToString() + " Field Id: " + logRec.FieldID + " Field Name: " + this.currentRecord.FieldNameGet((int)logRec.FieldID));
                        }
                    }
                    else if (bNew)
                    {
                        if (PDAFileHelper.Trace != null)
                        {
                            PDATrace.WriteLine("Creating " + currentRecord.GetType() + " Guid: " + EntityID.ToString() + " Field Id: " + logRec.FieldID + " Field Name: " + this.currentRecord.FieldNameGet((int)logRec.FieldID));
                        }
                    }                    
                }
                else
                {
                    break;
                }
            }

            // A record that was both created and deleted on the device since the last sync never
            // reaches the desktop, so the next record is returned in its place.
            if (bTransNew)
            {                
                if (bDel)
                {
                    // currentRecord becomes a new empty record of the same type, so the next
                    // record's read starts from a clean object. Each created-then-deleted record
                    // adds one level of recursion, and the recursive call's result is returned for
                    // the next group.
                    currentRecord = (ActBaseRecord)Activator.CreateInstance(currentRecord.GetType());
                    return EntityToAPIHandler(out type, out action, out EntityID);
                }
            }

            // The record ended deleted after earlier changes. It is removed from the desktop, from
            // the maps and from conflict checking, in the same way as the early delete path.
            if (bDel)
            {
                type = currentEntity;
                currentAction = action = EntityAction.Delete;
                // currentRecPalmID is used rather than logRec, because logRec now holds either the
                // first entry of the next record or the last folded entry.
                currentRecord.PalmOSID = currentRecPalmID;
     
                palmSync.RecordDeleteAct(currentRecord);
                EntityID = currentRecord.ActRecordID;

                DeleteFromMaps(false);                
                if (PDAFileHelper.Trace != null)
                {
                    PDATrace.WriteLine("Type: " + type + " Action: " + action.ToString() + " Guid: " + EntityID.ToString());
                }

                if (maps.ConflictChecking.Contains(EntityID))
                {   
                    if (PDAFileHelper.Trace != null)
                    {
                        PDATrace.WriteLine("Type: " + type + " Action: " + action.ToString() + " Guid: " + EntityID.ToString());
                    }

                    maps.ConflictChecking.Remove(EntityID);
                }
                                
                return ConduitSyncStatus.ProcessData;
            }
            
            // The first transaction code decides between create and write, even when later entries
            // were changes.
            if (bTransNew )
            {   
                // ActionGet turns the key into the action kept in currentAction, and that same
                // value is returned through the action parameter below.
                currentAction = ActionGet(ActionKeys.Create);
            }
            else  
            {   
                currentAction = ActionGet(ActionKeys.Write);
            }

            // type comes from currentEntity, which the open of this record's database set.
            type = currentEntity;
            action = currentAction;
            return ConduitSyncStatus.ProcessData;
		}
        
        /// <summary>
        /// Desktop-to-device contact phase for the one family handled here. The order is contacts,
        /// then groups, then companies, then forced notes and histories outside a reset, then
        /// preferences.
        /// </summary>
        protected override void UpdateAllOrChangedContacts()
		{
			// Family 0 is the only family this conduit pushes contacts for. The other families
			// return without writing anything.
			if (currentFamily == (int)Family.AFP)
			{			
                // UpdateAllContacts does not set currentDBID itself and indexes its log writer by
                // it. UpdateChangedContacts sets it again before opening.
                currentDBID = DBType.CONTACT;

                // A reset sync rewrites every contact. Otherwise only the modified ones are
                // written, and notes and histories forced dirty by contact deletes are rewritten
                // as well.
                if (syncType == Act.Devices.Conduit.Config.eSyncTypes.ResetSync)
                {
                    UpdateAllContacts();
                }
                else
                {
                    UpdateChangedContacts();
                }                

                // Groups and companies are written on both sync types, but only those listed in
                // ModifiedGroups and ModifiedCompanies.
                UpdateGroups();
                UpdateCompanys();

                if (syncType != Act.Devices.Conduit.Config.eSyncTypes.ResetSync)
                {
                    // In a reset sync these forced sets are not read by this method.
                    UpdateForceModifiedNotes();
                    UpdateForceModifiedHistories();
                }

                // Preferences are written last, so that MyContactRecord can be resolved through
                // the GuidToPalm entries made by the contact writes.
                ActPreferencesWrite();              
            }
		}
        
        /// <summary>
        /// Pushes every opportunity to the device, or deletes it there when it is excluded or has
        /// been closed for more than 30 days.
        /// </summary>
        protected override void UpdateOpportunities()
        {
            // currentFunction names this step. currentEntity is set before PalmDatabaseOpenFromAPI
            // is called, and currentDBID is not changed in this method before its log writers are
            // indexed by it.
            currentFunction = "UpdateOpportunities";
            currentEntity = EntityType.Opportunities;

            // retCode keeps the result of the last device call. Only delete results are tested.
            int retCode = 0;

            bool firstOpp = true;
            bool bRemoveOpp = false;

            int prodCount = 0;

            ArrayList oppArray = new ArrayList();

            // The keys are copied first, so the loop walks a fixed list of IDs taken before any
            // device call is made.
            Guid oppID;
            foreach (DictionaryEntry de in maps.opportunityData)
            {
                oppID = (Guid)de.Key;
                oppArray.Add(oppID);
            }
            
            PalmDatabaseOpenFromAPI();

            int ct = 0;

            for (int i = 0; i < oppArray.Count; i++)
            {
                // Each opportunity is judged in three steps: closed for more than 30 days,
                // excluded by its own ID, or excluded through one of its products. Any one of them
                // sends it to the delete branch.
                OpportunityRecord oppRec = (OpportunityRecord)maps.opportunityData[(Guid)oppArray[i]];
                bRemoveOpp = false;

                // StatusNum 1 or 2 is treated as closed. For example, with an actual close date of
                // 1 March, the opportunity stays on the device until 31 March and is removed from
                // 1 April.
                if (oppRec.StatusNum == 1 || oppRec.StatusNum == 2)
                {
                    DateTime fixedDate = (oppRec.ActualCloseDate).Date;
                    // The 30 days are added to the close date, not subtracted from today, and the
                    // comparison is strict.
                    if (fixedDate.AddDays(30) < DateTime.Today)
                    {
                        bRemoveOpp = true;     
                    }
                }

                if (!bRemoveOpp)
                {
                    // Products must not be null here, since Count is read without a check.
                    prodCount = oppRec.Products.Count;

                    if (maps.excludedOpportunities.Contains(oppRec.ActRecordID))
                    {
                        bRemoveOpp = true;
                    }
                    else
                    {
                        // If any product on the opportunity is excluded, the whole opportunity is
                        // excluded.
                        for (int x = 0; x < prodCount; x++)
                        {
                            // The loop does not stop at the first excluded product. Later matches
                            // only set the flag again.
                            Guid prodID = (Guid)oppRec.Products[x];
                            if (maps.excludedProducts.ContainsKey(prodID))
                            {
                                bRemoveOpp = true;
                            }
                        }
                    }
                }

                if (!bRemoveOpp)
                {
                    // A stage ID missing from StageData leaves the Stage text as it was.
                    if (maps.StageData.ContainsKey(oppRec.StageID))
                    {
                        StageRecord stageRec = (StageRecord)maps.StageData[oppRec.StageID];
                        oppRec.Stage = stageRec.NAME;
                    }
                    
                    // An empty OpportunityID is recovered through the device ID. This assumes
                    // PalmOSID is present in PalmToGuid, otherwise the unboxing throws.
                    if (oppRec.OpportunityID == Guid.Empty)
                    {
                        oppRec.OpportunityID = (Guid)maps.PalmToGuid[oppRec.PalmOSID];
                    }

                    // With an OpportunityProducts entry, the record takes that list and its totals
                    // are recomputed from opportunityProdData. Without one, the record keeps its
                    // current list and totals.
                    if (oppRec.OpportunityID != Guid.Empty && maps.OpportunityProducts.ContainsKey (oppRec.OpportunityID))
                    {
                        oppRec.Products = (ArrayList)maps.OpportunityProducts[oppRec.OpportunityID];
                        SetOppRecProductTotal(oppRec);
                    }
                    
                    oppRec.WriteDummy = false;                    
                    // The write result is stored in retCode but not tested, so a failed write
                    // gives no trace line.
                    retCode = palmSync.RecordWrite(oppRec);

                    ct++;
                    string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                    progress(progStr);
                }
                else
                {                    
                    // WriteDummy is cleared on the delete path as well.
                    oppRec.WriteDummy = false;
                    
                    if (maps.OpportunityProducts.ContainsKey(oppRec.OpportunityID))
                    {
                        // After this, later OpportunityProducts lookups for the opportunity find
                        // no products.
                        maps.OpportunityProducts.Remove(oppRec.OpportunityID);
                    }
                   
                    // Removed opportunities are recorded as excluded, so the contact writers strip
                    // them from ContactOpportunitys.
                    if (!maps.excludedOpportunities.Contains(oppRec.ActRecordID))
                    {
                        maps.excludedOpportunities.Add(oppRec.ActRecordID, null);    
                    }
                    
                    // A nonzero code is treated as a failed delete and is only traced. The loop
                    // goes on, and the opportunity has already been recorded in
                    // excludedOpportunities either way.
                    retCode = palmSync.RecordDeleteHH(oppRec);

                    if (retCode != 0)
                    {
                        if (PDAFileHelper.Trace != null)
                        {
                            PDATrace.WriteLine("Deletion of Opportunity From Device failed. Return code :" + retCode.ToString() + " - " + oppRec.ActRecordID.ToString());
                        }
                    }
                    else
                    {
                        if (PDAFileHelper.Trace != null)
                        {
                            PDATrace.WriteLine("Excluding Opportunity From Device: " + oppRec.ActRecordID.ToString());
                        }
                    }                    
                }

                // Logging covers written and deleted opportunities alike, with the header before
                // the first one.
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (firstOpp)
                    {
                        firstOpp = false;
                        oppRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                    }                    
                    oppRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);               
                }
            }

            // The null check covers a pass in which no opportunity was logged, so no writer was
            // created.
            if (WriteLog && srFromAPI[(int)currentDBID] != null)
            {
                srFromAPI[(int)currentDBID].Close();
            }

            palmSync.DatabaseClose();
        }

        /// <summary>
        /// Rewrites one contact after stripping excluded opportunities from its opportunity list.
        /// The contact is written only when it has an opportunity entry.
        /// </summary>
        void UpdateThisContact(Guid contactID)
        {
            // A contact that is not in ContactData is ignored before any database is opened.
            ContactRecord conRec = (ContactRecord)maps.ContactData[contactID];
            if (conRec == null)
            {
                return;
            }
            currentEntity = EntityType.Contacts;
            // currentRecord, currentEntity and currentDBID are all set before the base-class open,
            // so the open sees the contact database and this contact.
            currentRecord = conRec;

            currentDBID = DBType.CONTACT;
            PalmDatabaseOpenFromAPI();

            Guid oppId;

            if (maps.ContactOpportunitys.Contains(contactID))
            {
                // Every excluded opportunity is tried against this contact's list, whether or not
                // it appears on it.
                IEnumerator en = maps.excludedOpportunities.GetEnumerator();
                while (en.MoveNext())
                {
                    oppId = (Guid)((DictionaryEntry)en.Current).Key;
                    syncBase.DeleteFromRelMap(ref maps.ContactOpportunitys, contactID, oppId);
                }
                
                // The list is read back after the deletions, which may have emptied it.
                conRec.ContactOpportunitys = (ArrayList)maps.ContactOpportunitys[contactID];
                if (conRec.ContactOpportunitys.Count == 0)
                {
                    maps.ContactOpportunitys.Remove(contactID);
                }
                // The contact is written even if its opportunity list has just become empty.
                palmSync.RecordWrite(conRec);
            }            
           
            // The close goes through syncBase here, while most methods in this class close through
            // palmSync.
            syncBase.DatabaseClose();
        }

        /// <summary>
        /// Deletes each given opportunity product from the device and from opportunityProdData. IDs
        /// that have no device ID are skipped.
        /// </summary>
        void RemoveTheseProducts(ArrayList productArray)
        {
            // The caller in HandleContactFromAPI has already set currentDBID to
            // OPPORTUNITY_PRODUCT and opened it. currentEntity is set here before the base-class
            // open.
            currentEntity = EntityType.OpportunityProducts;
            PalmDatabaseOpenFromAPI();

            // Any exception stops the remaining products without reporting it, but the database is
            // still closed afterwards.
            try
            {
                // When the caller's OpportunityProducts lookup found no entry, productArray is
                // null. The foreach then throws into the empty catch, so no product is deleted.
                foreach (Guid prodID in productArray)
                {
                    uint prodPalmID = 0;
                    if (maps.GuidToPalm.Contains(prodID))
                    {
                        prodPalmID = (uint)maps.GuidToPalm[prodID];
                        // A new OpportunityProductRecord is passed by ref, so the read can fill it
                        // with the device copy that is then deleted.
                        ActBaseRecord oppProdRec = new OpportunityProductRecord();

                        int retInt = palmSync.RecordReadByID(prodPalmID, ref oppProdRec);
                        // The device delete follows only a read that returned 0. The
                        // opportunityProdData entry is removed whatever the read returned.
                        if (retInt == 0)
                        {
                            palmSync.RecordDeleteHH(oppProdRec);
                        }

                        if (maps.opportunityProdData.Contains(prodID))
                        {
                            maps.opportunityProdData.Remove(prodID);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
           
            syncBase.DatabaseClose();
        }
        
        /// <summary>
        /// Sums ExtendedAmt over the opportunity's known products into TotalExtendedAmt and
        /// ActualAmt, and stops adding once the sum would reach Maps.MAX_UINT.
        /// </summary>
        void SetOppRecProductTotal(OpportunityRecord oppRec)
        {
            // The total restarts at 0, so calling this again after Products changes does not add
            // onto an old sum.
            oppRec.TotalExtendedAmt = 0;

            foreach (Guid prodID in oppRec.Products)
            {
                // Product IDs with no opportunityProdData entry add nothing and do not stop the
                // loop.
                if (maps.opportunityProdData.Contains(prodID))
                {
                    OpportunityProductRecord prodRec = (OpportunityProductRecord)maps.opportunityProdData[prodID];
                    // When the next product would push the running total to MAX_UINT or above,
                    // summing stops and the total keeps the amount built so far.
                    if (oppRec.TotalExtendedAmt + prodRec.ExtendedAmt < Maps.MAX_UINT)
                    {
                        oppRec.TotalExtendedAmt += prodRec.ExtendedAmt;
                    }
                    else
                    {
                        // Example with limit L: amounts L-10, 5 and 20 give L-5 after two
                        // products. L-5 plus 20 is not below L, so ProductTotal is set to 0, the
                        // loop stops, and TotalExtendedAmt stays at L-5.
                        oppRec.ProductTotal = 0;
                        break;
                    }
                }
            }
            // ActualAmt always takes the computed total, including a partial total left by an
            // overflow stop.
            oppRec.ActualAmt = oppRec.TotalExtendedAmt;
        }

        /// <summary>
        /// Writes every process in opportunityProcessesData with its stage list, for the one family
        /// handled here.
        /// </summary>
        protected override void UpdateOpportunityProcesses()
        {
            if (currentFamily == (int)Family.AFP)
            {
                // currentDBID selects the log slot used below. currentEntity is set before the
                // base-class open.
                currentDBID = DBType.PROCESS;

                currentFunction = "UpdateOpportunityProcesses";
                currentEntity = EntityType.OpportunityProcesses;

                bool firstProc = true;

                PalmDatabaseOpenFromAPI();

                int ct = 0;

                // Every stored process is written on each call, whether or not it changed during
                // this sync.
                IDictionaryEnumerator hashEnum = maps.opportunityProcessesData.GetEnumerator();
                while (hashEnum.MoveNext())
                {
                    ProcessRecord procRec = (ProcessRecord)hashEnum.Entry.Value;
                    Guid procID = procRec.PROCESSID;
                    // A process with no opportunityProcesses entry keeps its existing STAGES list,
                    // unsorted.
                    if (maps.opportunityProcesses.ContainsKey(procID))
                    {
                        // Stages are sorted with the comparer built on StageData before the
                        // process is written, so the device receives them in comparer order.
                        CProcessStageRelationComparer sorter = new CProcessStageRelationComparer(maps.StageData);
                        // STAGES and the opportunityProcesses entry become one list object, so the
                        // in-place Sort also reorders the list kept in the map.
                        procRec.STAGES = (ArrayList)maps.opportunityProcesses[procID];
                        procRec.STAGES.Sort(sorter);
                    }

                    procRec.WriteDummy = false;
                    palmSync.RecordWrite(procRec);

                    ct++;
                    string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                    progress(progStr);

                    if (WriteLog)
                    {
                        if (srFromAPI[(int)currentDBID] == null)
                        {
                            srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                        }
                        if (firstProc)
                        {
                            firstProc = false;
                            procRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                        }

                        procRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                    }
                }

                if (WriteLog && srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
                palmSync.DatabaseClose();
            }
        }

        /// <summary>
        /// Writes pick list items, one device database per pick list, the one at the item's
        /// AFPDBIndex from PICKLIST_LEAD_ORIGIN on.
        /// </summary>
        protected override void UpdatePickLists()
        {
            // ct counts items across all pick list databases, so the progress count keeps rising
            // when the database changes.
            int ct = 0;

            bool firstRec = true;
            // -1 never equals a kept AFPDBIndex, because negative indexes end the loop first. The
            // first kept item therefore always opens a database.
            int lastItemIndex = -1;

            IComparer pickListItemSorter = new ActPalmSync.PickListItemCompare();
            currentFunction = "UpdatePickLists";
            currentEntity = EntityType.PickListItem;
            // Each database ID is this base value plus the item's AFPDBIndex. Index 0 gives
            // PICKLIST_LEAD_ORIGIN itself, and index 2 gives the enum value two above it.
            currentDBID = DBType.PICKLIST_LEAD_ORIGIN;

            // The sort groups items by AFPDBIndex. Each new index closes the current database and
            // opens the one of that index, so the pick list DBType values must be consecutive and
            // in the same order as the indexes.
            maps.PickListItemList.Sort(pickListItemSorter);
            IEnumerator listEnum = maps.PickListItemList.GetEnumerator();
            while (listEnum.MoveNext())
            {
                PickListItemRecord pickRec = (PickListItemRecord)listEnum.Current;
                // A negative AFPDBIndex marks an item with no device database. Such items are
                // expected to sort last, so the first one ends the loop.
                if (pickRec.AFPDBIndex < 0)
                {
                    break;
                }

                if (lastItemIndex != pickRec.AFPDBIndex)
                {
                    // On the first item nothing has been opened by this method yet, so nothing is
                    // closed.
                    if (firstRec == false)
                    {
                        palmSync.DatabaseClose();
                    }
                    currentDBID = DBType.PICKLIST_LEAD_ORIGIN + pickRec.AFPDBIndex;
                    PalmDatabaseOpenFromAPI();
                    lastItemIndex = pickRec.AFPDBIndex;
                }

                pickRec.WriteDummy = false;
                // Only items that reach this point are written. Items from the first negative
                // index onward are never written.
                palmSync.RecordWrite(pickRec);
                ct++;
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (firstRec)
                    {
                        // The header goes out only before the very first record, so the logs of
                        // later pick list databases get records without a header.
                        pickRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                    }
                    pickRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                }

                if (firstRec)
                {
                    firstRec = false;
                }
            }

            // Closes the last pick list database opened in the loop.
            palmSync.DatabaseClose();
            if (WriteLog)
            {
                // Only the log writer of the last database used is closed here.
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }
        }

        /// <summary>
        /// Called once for each entity read from the desktop. It updates the maps through the type
        /// handler, then writes the record to the device or deletes it there.
        /// </summary>
        protected override void EntityFromAPIDone()
        {
            // Entities of other families return before any map or device change.
            if (currentFamily != (int)Family.AFP)
            {
                return;
            }

            currentFunction = "AFPEntityFromAPIDone";

            string progStr = "";

            // The counter is reset whenever the entity type changes from the previous call.
            if ((firstEntity == false) || (previousEntity != currentEntity))
            {
                // The counter is zeroed here for the handlers, which count through recordCount,
                // and it is zeroed again after the open below.
                recordCount = 0;
            }            

            // Each handler updates the shared maps and may change currentAction. The activity
            // handler may also replace currentRecord. The steps below act on whatever the handler
            // leaves.
            switch (currentEntity)
            {
                case EntityType.Contacts:
                    HandleContactFromAPI();
                    break;
                case EntityType.Histories:
                    HandleHistoryFromAPI();
                    break;
                case EntityType.Notes:
                    HandleNoteFromAPI();
                    break;
                case EntityType.HistoryTypes:
                    HandleHistoryTypeFromAPI();
                    break;
                case EntityType.Activities:
                    HandleActivityFromAPI();
                    break;
                case EntityType.Opportunities:
                    HandleOpportunityFromAPI();                    
                    break;
                case EntityType.OpportunityProducts:
                    HandleOpportunityProductFromAPI(); 
                    break;
                case EntityType.OpportunityStages:
                    HandleStageFromAPI();                    
                    break;
                case EntityType.OpportunityProcesses:
                    HandleProcessFromAPI();                    
                    break;                
                case EntityType.Groups:
                    HandleGroupFromAPI();
                    break;
                case EntityType.Companies:
                    HandleCompanyFromAPI();
                    break;
                case EntityType.GroupCriteria:
                    HandleGroupCriteriaFromAPI();
                    break;
                case EntityType.CompanyCriteria:
                    HandleCompanyCriteriaFromAPI();
                    break;
                case EntityType.ActivityPriorities:
                    HandleActivityPriorityFromAPI();
                    break;
                case EntityType.ActivityTypes:
                    HandleActivityTypeFromAPI();
                    break;
                case EntityType.PickListTable:
                    HandlePickListFromAPI();
                    break;
                case EntityType.PickListItem:
                    HandlePickListItemFromAPI();
                    break;            
                        
                // Types with no case here skip the map updates and go straight to the open and
                // write steps below.
                default:
                    break;
            }   
        
            // Pick lists are only gathered here. UpdatePickLists writes them later, once every
            // item's database index is known.
            if ((EntityType.PickListTable == currentEntity) || (EntityType.PickListItem == currentEntity))
            {
                return;
            }
        
            if ((firstEntity == false) || (previousEntity != currentEntity))
            {
                // Setting firstEntity and previousEntity makes later calls for the same type skip
                // this block and keep using the open database.
                firstEntity = true;
                previousEntity = currentEntity;
                // A nonzero open result returns before the record is logged, deleted or written.
                if (GenericPalmDatabaseOpen() != 0)
                {
                    return;
                }
                currentFunction = GetString("AFPEntityFromAPIDoneAfterDBOpen");
                recordCount = 0;
            }    
    		
            recordCount++;
            // The progress text shows the device database name and the running count for the
            // current type.
            progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), recordCount);
            progress(progStr);
            if (WriteLog)
            {
                currentRecord.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
            }
            
            // A handler may have changed currentAction. For example, a private contact owned by
            // someone else becomes Delete, and its device copy is then removed.
            if (currentAction == EntityAction.Delete)
            {
                // The device delete comes first, then DeleteFromMaps(true) cleans up the maps for
                // a delete that came from the desktop.
                palmSync.RecordDeleteHH(currentRecord);
                DeleteFromMaps(true);
            }
            else if (currentEntity == EntityType.Opportunities || currentEntity == EntityType.OpportunityProducts)
            {
                if (currentAction == EntityAction.Remove)
                {
                    return;
                }
            }
            // After a delete, currentAction is still Delete, so this block does not also write.
            if ((currentAction == EntityAction.New) || (currentAction == EntityAction.Write) || (currentAction == EntityAction.Remove))
            {   
                if (currentEntity == EntityType.Contacts && currentRecord != null)
                {
                    // Contacts are sent with WriteDummy set on this path. UpdateChangedContacts
                    // clears it when it sends the full contact later.
                    currentRecord.WriteDummy = true;
                }

                // No write is tried when currentRecord is null.
                if (currentRecord != null)
                {
                    palmSync.RecordWrite(currentRecord);
                }                
            }
        }
        
        /// <summary>
        /// Turns device log entries for list fields into relation or date-list actions on
        /// currentRecord, so that a single add or remove is replayed instead of the whole list.
        /// </summary>
        void BuildRelationMaps(PalmLogRecord logRec)
        {
            // For the two ID-map codes, RelContactID holds the related record's device ID, which
            // is turned into a desktop ID through PalmToGuid. Entries whose device ID is not there
            // are skipped. For the date-map codes, the same field holds a count of seconds.
            if (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.ADD_ID_MAP)
            {
                // The field number is turned into the column name that the relation action is
                // recorded under.
                string columnName = currentRecord.FieldNameGet((int)logRec.FieldID);
                if (maps.PalmToGuid.ContainsKey(logRec.RelContactID))
                {
                    Guid conID = (Guid)maps.PalmToGuid[logRec.RelContactID];
                    currentRecord.AddRelationAction(columnName, RelationAction.Add, conID);
                    // The field is stamped again here, with the same time the caller already used
                    // for this entry.
                    currentRecord.FieldChangeMap[(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
                }
            }
            else if (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.DELETE_ID_MAP)
            {
                string columnName = currentRecord.FieldNameGet((int)logRec.FieldID);
                if (maps.PalmToGuid.ContainsKey(logRec.RelContactID))
                {
                    Guid conID = (Guid)maps.PalmToGuid[logRec.RelContactID];
                    currentRecord.AddRelationAction(columnName, RelationAction.Remove, conID);
                    currentRecord.FieldChangeMap[(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
                }
            }
            else if (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.ADD_DATE_MAP)
            {
                string columnName = currentRecord.FieldNameGet((int)logRec.FieldID);

                // Device log dates count whole seconds from 1 Jan 1904, so multiplying by
                // 10,000,000 turns them into .NET ticks. For example, a value of 86400 gives 2 Jan
                // 1904.
                DateTime palmDate1904 = new DateTime(1904, 1, 1);
                DateTime date = new DateTime(logRec.RelContactID * TimeSpan.TicksPerSecond + palmDate1904.Ticks);
                // The action records the single date added to the list, so only that date is
                // replayed.
                currentRecord.AddDateArrayAction(columnName, RelationAction.Add, date);
                currentRecord.FieldChangeMap[(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
            }
            else if (logRec.TransCode == (byte)PalmLogRecord.TransactionCodes.DELETE_DATE_MAP)
            {
                string columnName = currentRecord.FieldNameGet((int)logRec.FieldID);

                DateTime palmDate1904 = new DateTime(1904, 1, 1);
                DateTime date = new DateTime(logRec.RelContactID * TimeSpan.TicksPerSecond + palmDate1904.Ticks);
                // The same seconds-to-ticks conversion as the add case is used, and the action
                // removes that single date.
                currentRecord.AddDateArrayAction(columnName, RelationAction.Remove, date);
                currentRecord.FieldChangeMap[(int)logRec.FieldID] = logRec.TimeStamp.ToUniversalTime();
            }
        }

        /// <summary>
        /// Writes contacts marked modified during this sync, together with primaries whose
        /// secondary contacts changed, with every relation list taken from the maps.
        /// </summary>
        void UpdateChangedContacts()
        {   
            currentFunction = "UpdateChangedContacts";            
            // needsHead makes sure the log header is written once, before the first logged
            // contact.
            bool needsHead = true;
            currentDBID = DBType.CONTACT;            
            // The open may return at once if contacts were the last database opened.
            GenericPalmDatabaseOpen();   
  
            // Force-modified primaries are added to the modified set only when they have a device
            // ID. The record read here is thrown away, and only the set entry is used.
            if (maps.ForceModifiedContacts.Count > 0)
            {
                IDictionaryEnumerator fmEnum = maps.ForceModifiedContacts.GetEnumerator();
                while (fmEnum.MoveNext())
                {
                    DictionaryEntry de = fmEnum.Entry;
                    Guid contactID = (Guid)de.Key;
                    if (!maps.ModifiedContacts.Contains(contactID))
                    {
                        ActBaseRecord conBase = new ContactRecord();
                        uint contPalmID = 0;
                        if (maps.GuidToPalm.Contains(contactID))
                        {
                            contPalmID = (uint)maps.GuidToPalm[contactID];
                            palmSync.RecordReadByID(contPalmID, ref conBase);
                            // The contact goes into ModifiedContacts only after its device ID is
                            // found. Force-modified contacts with no device ID are never written
                            // by this method.
                            maps.ModifiedContacts.Add(contactID, null);
                        }
                    }
                }                
            }
			
            // One sorter is built for all contacts and is given ContactData by reference for its
            // lookups.
            SecondaryContactSorter sorter = new SecondaryContactSorter(ref maps.ContactData);

            int ct = 0;
            IDictionaryEnumerator modEnum = maps.ModifiedContacts.GetEnumerator();
            while (modEnum.MoveNext())
            {
                DictionaryEntry de = modEnum.Entry;
                Guid contactID = (Guid)de.Key;
                // An ID in ModifiedContacts with no ContactData entry is not written, but it still
                // counts toward progress.
                ContactRecord conRec = (ContactRecord)maps.ContactData[contactID];
                if (conRec != null)
                {
                    if (maps.ContactSecContacts.ContainsKey(contactID))
                    {
                        // The list stored by HandleContactFromAPI replaces the record's secondary
                        // list when there is one. Otherwise the record's own list is used.
                        conRec.SECONDARYCONTACTIDS = (ArrayList)maps.ContactSecContacts[contactID];
                    }

                    // Secondary contacts queued for this primary are merged in, stale ones are
                    // removed, and the list is sorted before writing.
                    AddNewSecondaryContacts(ref conRec);
                    RemoveOrphanSecondaryContacts(ref conRec);

                    // SECONDARYCONTACTIDS must not be null here, since Sort is called without a
                    // check.
                    conRec.SECONDARYCONTACTIDS.Sort(sorter);

                    if (maps.ContactActivitys.ContainsKey(contactID))
                    {
                        conRec.ContactActivitys = (ArrayList)maps.ContactActivitys[contactID];
                    }

                    ArrayList compList = new ArrayList();
                    if (maps.ContactCompanys.ContainsKey(contactID))
                    {
                        // compList is the same list object held in ContactCompanys, so removals
                        // change the stored list directly.
                        compList = (ArrayList)maps.ContactCompanys[contactID];
                        // A company link is kept only if the company's static contact list still
                        // includes this contact. Companies that have no static list keep the link.
                        for (int i = 0; i < compList.Count; i++)
                        {
                            ArrayList compContacts = (ArrayList)maps.CompanyStaticContacts[compList[i]];
                            if (compContacts != null && !compContacts.Contains(contactID))
                            {
                                compList.Remove(compList[i]);
                                // i is stepped back because Remove shifted the next company into
                                // slot i. Example: with {C1, C2} where C1's static list lacks this
                                // contact, C1 is removed, i returns to 0, and C2 is checked next.
                                i--;
                                if (compList.Count == 0)
                                {
                                    // After the last company is removed, the map entry goes too,
                                    // and the test below then gives the contact an empty list.
                                    maps.ContactCompanys.Remove(contactID);
                                }
                                else
                                {
                                    maps.ContactCompanys[contactID] = compList;
                                }
                            }
                        }
                    }

                    if (maps.ContactCompanys.ContainsKey(contactID))
                    {
                        conRec.ContactCompanys = (ArrayList)maps.ContactCompanys[contactID];
                    }
                    else
                    {
                        conRec.ContactCompanys = new ArrayList();
                    }

                    if (maps.ContactGroups.ContainsKey(contactID))
                    {
                        // This list and the two after it replace the record's list only when the
                        // map has an entry. Otherwise the record keeps the list it arrived with.
                        conRec.ContactGroups = (ArrayList)maps.ContactGroups[contactID];
                    }

                    if (maps.ContactHistorys.ContainsKey(contactID))
                    {
                        conRec.ContactHistorys = (ArrayList)maps.ContactHistorys[contactID];
                    }

                    if (maps.ContactNotes.ContainsKey(contactID))
                    {
                        conRec.ContactNotes = (ArrayList)maps.ContactNotes[contactID];
                    }

                    if (maps.ContactOpportunitys.ContainsKey(contactID))
                    {
                        IEnumerator en = maps.excludedOpportunities.GetEnumerator();
                        Guid oppId;
                        while (en.MoveNext())
                        {
                            oppId = (Guid)((DictionaryEntry)en.Current).Key;
                            // Each excluded opportunity is taken out of this contact's list, so
                            // excluded opportunities never appear on the device contact.
                            syncBase.DeleteFromRelMap(ref maps.ContactOpportunitys, contactID, oppId);
                        }

                        conRec.ContactOpportunitys = (ArrayList)maps.ContactOpportunitys[contactID];
                    }

                    conRec.WriteDummy = false;
                    // The record is written only when the open handle is the contact database,
                    // because earlier steps may have reopened other databases.
                    if (palmSync.GetType() == typeof(PalmContact))
                    {
                        palmSync.RecordWrite(conRec);
                    }
                }

                ct++;
                // ct counts every modified ID, including those with no record.
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (conRec != null)
                    {
                        // Contacts skipped for a missing record are not logged, and the header
                        // goes before the first one that is.
                        if (needsHead)
                        {
                            needsHead = false;
                            conRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                        }
                        conRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                    }
                }
            }

            if (WriteLog)
            {
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }

            palmSync.DatabaseClose();
        }
        
        /// <summary>
        /// A reset sync rewrites every contact in ContactData with its relation lists, including
        /// those not marked modified.
        /// </summary>
        void UpdateAllContacts()
        {    
            // Unlike UpdateChangedContacts, this path sets currentEntity and opens through the
            // base class. currentDBID is still read for the log slot, so the caller sets it to
            // CONTACT first.
            currentFunction = "UpdateAllContacts";            
            bool needsHead = true;
            currentEntity = EntityType.Contacts;

            PalmDatabaseOpenFromAPI();
            
            SecondaryContactSorter sorter = new SecondaryContactSorter(ref maps.ContactData);

            int ct = 0;
            // The keys are copied first, so the loop walks a fixed list of IDs.
            ArrayList conArray = new ArrayList();

            Guid conID;
            foreach (DictionaryEntry de in maps.ContactData)
            {
                conID = (Guid)de.Key;
                conArray.Add(conID);
            }

            for (int i = 0; i < conArray.Count; i++)
            {
                // ContactData entries must not be null here, because the record is used without a
                // check.
                ContactRecord conRec = (ContactRecord)maps.ContactData[(Guid)conArray[i]];

                // The relation maps are keyed by the CONTACTID read from the record, not by the
                // ContactData key.
                Guid ourConID = conRec.CONTACTID;

                // Queued secondaries are not merged in on this path. Only orphans are removed
                // before sorting.
                RemoveOrphanSecondaryContacts(ref conRec);

                conRec.SECONDARYCONTACTIDS.Sort(sorter);

                if (maps.ContactActivitys.ContainsKey(ourConID))
                {
                    conRec.ContactActivitys = (ArrayList)maps.ContactActivitys[ourConID];
                }

                if (maps.ContactCompanys.ContainsKey(ourConID))
                {
                    // Company links are copied without the static-list filter that
                    // UpdateChangedContacts applies.
                    conRec.ContactCompanys = (ArrayList)maps.ContactCompanys[ourConID];
                }
                                
                if (maps.ContactGroups.ContainsKey(ourConID))
                {
                    conRec.ContactGroups = (ArrayList)maps.ContactGroups[ourConID];
                }

                if (maps.ContactHistorys.ContainsKey(ourConID))
                {                    
                    conRec.ContactHistorys = (ArrayList)maps.ContactHistorys[ourConID];
                }                

                if (maps.ContactNotes.ContainsKey(ourConID))
                {
                    conRec.ContactNotes = (ArrayList)maps.ContactNotes[ourConID];                    
                }
                
                if (maps.ContactOpportunitys.ContainsKey(ourConID))
                {
                    IEnumerator en = maps.excludedOpportunities.GetEnumerator();
                    Guid oppId;
                    while (en.MoveNext())
                    {
                        oppId = (Guid)((DictionaryEntry)en.Current).Key;
                        syncBase.DeleteFromRelMap(ref maps.ContactOpportunitys, ourConID, oppId);
                    }

                    conRec.ContactOpportunitys = (ArrayList)maps.ContactOpportunitys[ourConID];
                }

                conRec.WriteDummy = false; 
                // Every contact is written without the contact-database type check made in
                // UpdateChangedContacts.
                palmSync.RecordWrite(conRec);

                ct++;
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (needsHead)
                    {
                        needsHead = false;
                        conRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                    }
                    conRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                }
            }

            // With no contact written, the log was never opened.
            if (WriteLog && srFromAPI[(int)currentDBID] != null)
            {
                srFromAPI[(int)currentDBID].Close();
            }
            
            palmSync.DatabaseClose();
        }
        
        /// <summary>
        /// Rewrites the notes queued in ForceModifiedNotes after a contact they were linked to was
        /// deleted. Each note is read back from the device, stored in NoteData, and written with
        /// its updated NoteContacts.
        /// </summary>
        void UpdateForceModifiedNotes()                     
        {
            currentFunction = "UpdateForceModifiedNotes";          
            // firstNote controls the one-time log header.
            bool firstNote = true;

            currentDBID = DBType.NOTE;
            
            GenericPalmDatabaseOpen();

            int ct = 0;

            IDictionaryEnumerator fmEnum = maps.ForceModifiedNotes.GetEnumerator();
            while (fmEnum.MoveNext())
            {
                Guid noteID = (Guid)fmEnum.Entry.Key;
                // notePalmID is filled from GuidToPalm only after the membership check below.
                uint notePalmID = 0;
                
                // The first note without a device ID or with a failed read stops the whole loop
                // instead of skipping that note.
                if(!maps.GuidToPalm.Contains(noteID))
                {
                    break;
                }

                NoteRecord tempNote = new NoteRecord();
                // noteBase is the base-typed variable handed to the read by ref. tempNote, not
                // noteBase, is what goes into NoteData.
                ActBaseRecord noteBase = tempNote;

                notePalmID = (uint)maps.GuidToPalm[noteID];
                int retCode = palmSync.RecordReadByID(notePalmID, ref noteBase);
                if (retCode != 0)
                {
                    break;
                }

                // The note read back from the device replaces the desktop copy in NoteData before
                // its contact list is reattached and it is written out.
                maps.NoteData[noteID] = tempNote;
                // This reads back the note that was just stored.
                NoteRecord noteRec = (NoteRecord)maps.NoteData[noteID];

                if (noteRec != null && maps.NoteContacts.ContainsKey(noteID))
                {
                    noteRec.NoteContacts = (ArrayList)maps.NoteContacts[noteID];
                }
                
                noteRec.WriteDummy = false;
                // The note is written even when NoteContacts has no entry for it, in which case
                // the device copy's own contact list is kept.
                palmSync.RecordWrite(noteRec);

                ct++;
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (noteRec != null)
                    {
                        if (firstNote)
                        {
                            firstNote = false;
                            noteRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                        }
                        noteRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                    }
                }
            }

            if (WriteLog)
            {
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }            

            palmSync.DatabaseClose();
        }

        /// <summary>
        /// The same pass as UpdateForceModifiedNotes, for histories queued in
        /// ForceModifiedHistories, using HistoryData and HistoryContacts.
        /// </summary>
        void UpdateForceModifiedHistories()                      
        {
            currentFunction = "UpdateForceModifiedHistories";            
            bool firstHist = true;

            // currentDBID selects the history database for the open and the log slot.
            currentDBID = DBType.HISTORY;
            
            GenericPalmDatabaseOpen();

            int ct = 0;

            IDictionaryEnumerator fmEnum = maps.ForceModifiedHistories.GetEnumerator();
            while (fmEnum.MoveNext())
            {
                Guid histID = (Guid)fmEnum.Entry.Key;
                uint histPalmID = 0;

                // As with notes, the first history that cannot be resolved or read stops all
                // remaining forced histories.
                if (!maps.GuidToPalm.Contains(histID))
                {
                    break;
                }

                HistoryRecord tempHist = new HistoryRecord();
                // histBase is passed by ref to the read. tempHist is the object stored in
                // HistoryData.
                ActBaseRecord histBase = tempHist;

                histPalmID = (uint)maps.GuidToPalm[histID];
                int retCode = palmSync.RecordReadByID(histPalmID, ref histBase);
                if (retCode != 0)
                {
                    break;
                }

                // The device copy replaces the desktop copy in HistoryData before it is written
                // back.
                maps.HistoryData[histID] = tempHist;
                HistoryRecord histRec = (HistoryRecord)maps.HistoryData[histID];

                if (histRec != null && maps.HistoryContacts.ContainsKey(histID))
                {
                    // The updated contact list replaces the one read from the device, so the
                    // deleted contact is left off.
                    histRec.HistoryContacts = (ArrayList)maps.HistoryContacts[histID];
                }

                histRec.WriteDummy = false;
                // The history is written even when HistoryContacts has no entry, keeping the
                // device copy's list.
                palmSync.RecordWrite(histRec);

                ct++;
                string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                progress(progStr);
                if (WriteLog)
                {
                    if (srFromAPI[(int)currentDBID] == null)
                    {
                        srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                    }
                    if (histRec != null)
                    {
                        if (firstHist)
                        {
                            firstHist = false;
                            histRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                        }

                        histRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                    }
                }
            }

            if (WriteLog)
            {
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }   
            
            palmSync.DatabaseClose();
        }               

        /// <summary>
        /// Opens the device database for currentDBID while reading the device log. Unlike
        /// GenericPalmDatabaseOpen, it always reopens, even when the ID is unchanged.
        /// </summary>
        int PalmDatabaseOpenFromAFP()
        {
            // This label is a fixed string, unlike the localized label in GenericPalmDatabaseOpen.
            currentFunction = "PalmDatabaseOpenFromAFP";

            int retCode = 0;
            if (previousDBID >= 0)
            {
                // The close is skipped only before the first open of the sync.
                palmSync.DatabaseClose();
            }
            // previousDBID is updated before the open call, so a failed open still counts as the
            // open database when EntityToAPIHandler compares the next entry.
            previousDBID = currentDBID;
            // firstEntity is set here as well as in GenericPalmDatabaseOpen.
            firstEntity = true;

            currentFamily = (int)Family.AFP;
            // There are no pick list cases here, unlike GenericPalmDatabaseOpen. An ID with no
            // case keeps the previous palmSync and currentRecord.
            switch (currentDBID)
            {
                case DBType.ACTIVITY:
                    palmSync = new PalmActivity(rProps, maps, Config);
                    currentRecord = new ActivityRecord();
                    currentEntity = EntityType.Activities;
                    break;
                case DBType.COMPANY:
                    palmSync = new PalmCompany(rProps, maps, Config);
                    currentRecord = new CompanyRecord();
                    currentEntity = EntityType.Companies;
                    break;
                case DBType.CONTACT:
                    palmSync = new PalmContact(rProps, maps, Config);
                    currentRecord = new ContactRecord();
                    currentEntity = EntityType.Contacts;
                    break;
                case DBType.GROUP:
                    palmSync = new PalmGroup(rProps, maps, Config);
                    currentRecord = new GroupRecord();
                    currentEntity = EntityType.Groups;
                    break;
                case DBType.GROUP_CRITERIA:
                    palmSync = new PalmGroupCriteria(rProps, maps, Config);
                    currentRecord = new GroupCriteriaRecord();
                    currentEntity = EntityType.GroupCriteria;
                    break;
                case DBType.COMPANY_CRITERIA:
                    palmSync = new PalmCompanyCriteria(rProps, maps, Config);
                    currentRecord = new CompanyCriteriaRecord();
                    currentEntity = EntityType.CompanyCriteria;
                    break;               
                case DBType.HISTORY:
                    palmSync = new PalmHistory(rProps, maps, Config);
                    currentRecord = new HistoryRecord();
                    currentEntity = EntityType.Histories;
                    break;
                case DBType.HISTORY_TYPE:
                    palmSync = new PalmHistoryType(rProps, maps, Config);
                    currentRecord = new HistoryTypeRecord();
                    currentEntity = EntityType.HistoryTypes;
                    break;
                case DBType.NOTE:
                    palmSync = new PalmNote(rProps, maps, Config);
                    currentRecord = new NoteRecord();
                    currentEntity = EntityType.Notes;
                    break;
                case DBType.OPPORTUNITY:
                    palmSync = new PalmOpportunity(rProps, maps, Config);
                    currentRecord = new OpportunityRecord();
                    currentEntity = EntityType.Opportunities;
                    break;
                case DBType.OPPORTUNITY_PRODUCT:
                    palmSync = new PalmOpportunityProduct(rProps, maps, Config);
                    currentRecord = new OpportunityProductRecord();
                    currentEntity = EntityType.OpportunityProducts;
                    break;
                case DBType.OPPORTUNITY_PRODUCT_ITEM:
                    palmSync = new PalmProduct(rProps, maps, Config);
                    currentRecord = new ProductRecord();
                    currentEntity = EntityType.Products;
                    break;
                case DBType.PROCESS:
                    palmSync = new PalmProcess(rProps, maps, Config);
                    currentRecord = new ProcessRecord();
                    currentEntity = EntityType.OpportunityProcesses;
                    break;
                case DBType.STAGE:
                    palmSync = new PalmStage(rProps, maps, Config);
                    currentRecord = new StageRecord();
                    currentEntity = EntityType.OpportunityStages;
                    break;              
                default:
                    break;
            }

            // The last argument tells the open whether this is a reset sync.
            retCode = palmSync.DatabaseOpen((int)currentDBID, (eDBFamily)currentFamily, syncType == Act.Devices.Conduit.Config.eSyncTypes.ResetSync);

            // A FromHH header is written on every call, so a database reopened later gets another
            // header line in the same log.
            if (WriteLog)
            {
                if (srFromHH[(int)currentDBID] == null)
                {
                    srFromHH[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "FromHH.log");
                }

                if (currentRecord != null)
                {
                    currentRecord.LogWriteHeader(ref srFromHH[(int)currentDBID]);
                }
                else
                {
                    srFromHH[(int)currentDBID].WriteLine(GetString("currentRecordNull"));
                }
            }
               
            // EntityToAPIHandler ends the pass on a nonzero result.
            return retCode;
        }

        /// <summary>
        /// Opens the device database for currentDBID and resets currentRecord and currentEntity to
        /// match. It returns 0 straight away when that database is already open.
        /// </summary>
        protected override int GenericPalmDatabaseOpen()
        {
            // The label comes from the localized strings, unlike the fixed label used by
            // PalmDatabaseOpenFromAFP.
            currentFunction = GetString("GenericPalmDatabaseOpen");

            int retCode = 0;
            // On this early return currentRecord is left as it is, so callers rely on it still
            // holding the record of the open database.
            if (previousDBID == currentDBID)
            {
                return 0;
            }			
            // A negative previousDBID means no database is open yet, so there is nothing to close.
            if (previousDBID >= 0)
            {
                palmSync.DatabaseClose();
            }
            previousDBID = currentDBID;
            // firstEntity is set true on each real open. EntityFromAPIDone tests it to decide
            // whether to open again.
            firstEntity = true;

            currentFamily = (int)Family.AFP;
            // Each case picks the device handler, a new empty record and the entity type for that
            // database.
            switch (currentDBID)
            {
                case DBType.ACTIVITY:
                    palmSync = new PalmActivity(rProps, maps, Config);
                    currentRecord = new ActivityRecord();
                    currentEntity = EntityType.Activities;
                    break;
                case DBType.COMPANY:
                    palmSync = new PalmCompany(rProps, maps, Config);
                    currentRecord = new CompanyRecord();
                    currentEntity = EntityType.Companies;
                    break;
                case DBType.CONTACT:
                    palmSync = new PalmContact(rProps, maps, Config);
                    currentRecord = new ContactRecord();
                    currentEntity = EntityType.Contacts;
                    break;
                case DBType.GROUP:
                    palmSync = new PalmGroup(rProps, maps, Config);
                    currentRecord = new GroupRecord();
                    currentEntity = EntityType.Groups;
                    break;
                case DBType.GROUP_CRITERIA:
                    palmSync = new PalmGroupCriteria(rProps, maps, Config);
                    currentRecord = new GroupCriteriaRecord();
                    currentEntity = EntityType.GroupCriteria;
                    break;
                case DBType.COMPANY_CRITERIA:
                    palmSync = new PalmCompanyCriteria(rProps, maps, Config);
                    currentRecord = new CompanyCriteriaRecord();
                    currentEntity = EntityType.CompanyCriteria;
                    break;
                case DBType.HISTORY:
                    palmSync = new PalmHistory(rProps, maps, Config);
                    currentRecord = new HistoryRecord();
                    currentEntity = EntityType.Histories;
                    break;
                case DBType.HISTORY_TYPE:
                    palmSync = new PalmHistoryType(rProps, maps, Config);
                    currentRecord = new HistoryTypeRecord();
                    currentEntity = EntityType.HistoryTypes;
                    break;
                case DBType.NOTE:
                    palmSync = new PalmNote(rProps, maps, Config);
                    currentRecord = new NoteRecord();
                    currentEntity = EntityType.Notes;
                    break;
                case DBType.OPPORTUNITY:
                    palmSync = new PalmOpportunity(rProps, maps, Config);
                    currentRecord = new OpportunityRecord();
                    currentEntity = EntityType.Opportunities;
                    break;
                case DBType.OPPORTUNITY_PRODUCT:
                    palmSync = new PalmOpportunityProduct(rProps, maps, Config);
                    currentRecord = new OpportunityProductRecord();
                    currentEntity = EntityType.OpportunityProducts;
                    break;
                case DBType.OPPORTUNITY_PRODUCT_ITEM:
                    palmSync = new PalmProduct(rProps, maps, Config);
                    currentRecord = new ProductRecord();
                    currentEntity = EntityType.Products;
                    break;
                case DBType.PROCESS:
                    palmSync = new PalmProcess(rProps, maps, Config);
                    currentRecord = new ProcessRecord();
                    currentEntity = EntityType.OpportunityProcesses;
                    break;
                case DBType.STAGE:
                    palmSync = new PalmStage(rProps, maps, Config);
                    currentRecord = new StageRecord();
                    currentEntity = EntityType.OpportunityStages;
                    break;
                // The three pick list databases share one handler and one record type.
                // DatabaseOpen tells them apart by the ID.
                case DBType.PICKLIST_LEAD_ORIGIN:
                case DBType.PICKLIST_LARGEST_COMP:
                case DBType.PICKLIST_MISSED_OPP_REASON:
                    palmSync = new PalmPickListItem(rProps, maps, Config);
                    currentRecord = new PickListItemRecord();
                    currentEntity = EntityType.PickListItem;
                    break;
                // An ID with no case keeps the previous palmSync, which is then asked to open this
                // ID.
                default:
                    break;
            }

            retCode = palmSync.DatabaseOpen((int)currentDBID, (eDBFamily)currentFamily, syncType == Act.Devices.Conduit.Config.eSyncTypes.ResetSync);

            if (WriteLog)
            {
                if (srFromHH[(int)currentDBID] == null)
                {
                    srFromHH[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "FromHH.log");
                }
                if (currentRecord != null)
                {
                    currentRecord.LogWriteHeader(ref srFromHH[(int)currentDBID]);
                }
                else
                {
                    srFromHH[(int)currentDBID].WriteLine(GetString("currentRecordNull"));
                }
            }
               
            // EntityFromAPIDone stops on a nonzero result. Most Update methods here do not check
            // it.
            return retCode;
        }

        /// <summary>
        /// Writes the device preferences record, then the custom field tab layout. Defaults are
        /// filled in only when the device has no preferences record yet.
        /// </summary>
        public int ActPreferencesWrite()
        {   
            currentFunction = "ActPreferencesWrite";

            // buildNum and verNum are written into the preferences record on every sync, not only
            // with the defaults.
            ushort buildNum = 233;
            ushort verNum = 2;
            int retCode = 0;
            // max_cust and max_cust_fields fix how many tab slots and how many custom field labels
            // go into the layout buffer.
            int max_cust = 10;
            int max_cust_fields = 15;
            int extraSlots = 0;

            PreferencesRecord prefRec = new PreferencesRecord();

            // prefPalm is a separate handler, so the preferences read and write do not use
            // palmSync or its open database.
            PalmPreferences prefPalm = new PalmPreferences(rProps, maps, Config);

            // Every date default below is local midnight of today.
            DateTime databaseCurrentDate = DateTime.Now.Date;

            // A read that throws is logged and leaves retCode at 0, so the method carries on as if
            // the read had succeeded.
            try
            {
                retCode = prefPalm.PreferencesRead(prefRec);
            }
            catch (Exception ex)
            {
                syncBase.LogError("prefReadError", ex.Message, true);
            }

            // NotFound is accepted along with 0 as a read result that still allows the preferences to
            // be written.
            if (0 == retCode || Handheld.NotFound == retCode)
            {
                // A zero record size means the device has no preferences yet, so every field gets
                // a starting value before the user-dependent fields below are set.
                if (0 == prefPalm.RecSizeGet())
                {
                    prefRec.CurrentDate = databaseCurrentDate;
                    prefRec.DBExpirationDate = API.DeviceSync.GetDeviceExpirationDate();
                    prefRec.LastDesktopOverwritesHHDate = databaseCurrentDate;
                    prefRec.LastSyncDate = databaseCurrentDate;
                    prefRec.OppListDateRangeEndTime = DateTime.MinValue;
                    prefRec.OppListDateRangeStartTime = DateTime.MinValue;
                    prefRec.TrialStartDate = databaseCurrentDate;

                    prefRec.BusinessCardRecord = 0;
                    prefRec.LastContactListGroupIndex = 0;
                    prefRec.LastContactSortDbModNum = uint.MaxValue;
                    // This lookup needs MyContactID to be in GuidToPalm. The same four fields are
                    // set again below for every sync.
                    prefRec.MyContactRecord = (uint)maps.GuidToPalm[maps.MyContactID];
                    prefRec.SchedulingPriorityDefault = 0;
                    prefRec.CurrentContactRecordID = 0;
                    prefRec.BuildNumber = buildNum;
                    prefRec.VersionNumber = verNum;

                    prefRec.CalandarContactFormat = 0;
                    prefRec.CalandarDailyIntervalIncrements = 5;
                    prefRec.CalandarDayShow = 0;
                    // The start time is packed with the hour in the high byte, so 8 * 256 = 2048
                    // means 08:00.
                    prefRec.CalandarStartTime = (ushort)(8 * 256);
                    prefRec.CallDuration = 10;
                    prefRec.DayEndHour = 18;
                    prefRec.DayStartHour = 8;
                    prefRec.LastContactListSecondColIndex = 0;
                    prefRec.LastContactListSortIndex = 2;
                    prefRec.LastContactRecord = -1;
                    prefRec.LastFieldPanel = 0;
                    prefRec.LastListPanel = 0;
                    prefRec.LastLookupIndex = 3;
                    prefRec.LastSplashScreenDisplay = ushort.MaxValue;
                    prefRec.LastTaskListSecondColIndex = 3;
                    prefRec.LastTaskListSortIndex = 0;
                    prefRec.MeetingDuration = 60;
                    prefRec.MonthType_TopLeftX = 0;
                    prefRec.MonthType_TopLeftY = 0;
                    prefRec.MonthType_ExtentX = 0;
                    prefRec.MonthType_ExtentY = 0;
                    prefRec.OldLookupIndex = 0;
                    prefRec.OppListSortOrder = 7;
                    prefRec.RemainingDays = 30;
                    prefRec.SchedulingAlarmPresetAmount = 5;
                    prefRec.SchedulingAlarmPresetUnits = 0;
                    prefRec.SplitterState = 1;
                    prefRec.StartDayOfWeek = 0;
                    prefRec.TaskListDateRange = 1;
                    prefRec.ToDoDuration = 5;
                    prefRec.ActForm_CurrentForm = 1;
                    prefRec.TimeFormat = 1;

                    prefRec.ACTIsRunning = false;
                    prefRec.AlreadyShownOverwriteHHPrompt = false;
                    prefRec.CallTimeless = false;
                    prefRec.CompressDayView = false;
                    prefRec.MeetingTimeless = false;
                    prefRec.RanOnce = false;
                    prefRec.Registered = false;
                    prefRec.SchedulingAlarmPreset = true;
                    prefRec.SchedulingPublicDefault = true;
                    prefRec.ShowInactive = true;
                    prefRec.ShowLost = true;
                    prefRec.ShowOpen = true;
                    prefRec.ShowTimeBars = true;
                    prefRec.ShowWon = true;
                    prefRec.AllUsers = true;
                    prefRec.SortAsc = true;
                    prefRec.ToDoTimeless = true;

                    prefRec.CalendarFilter_bCalls = true;
                    prefRec.CalendarFilter_bMtgs = true;
                    prefRec.CalendarFilter_bToDos = true;
                    prefRec.CalendarFilter_bCustom = true;
                    prefRec.CalendarFilter_bHigh = true;
                    prefRec.CalendarFilter_bMedHigh = true;
                    prefRec.CalendarFilter_bMed = true;
                    prefRec.CalendarFilter_bMedLow = true;
                    prefRec.CalendarFilter_bLow = true;
                    prefRec.CalendarFilter_bCleared = false;
                    prefRec.CalendarFilter_bTimeless = true;

                    prefRec.TasklistFilter_bCalls = true;
                    prefRec.TasklistFilter_bMtgs = true;
                    prefRec.TasklistFilter_bToDos = true;
                    prefRec.TasklistFilter_bCustom = true;
                    prefRec.TasklistFilter_bHigh = true;
                    prefRec.TasklistFilter_bMedHigh = true;
                    prefRec.TasklistFilter_bMed = true;
                    prefRec.TasklistFilter_bMedLow = true;
                    prefRec.TasklistFilter_bLow = true;
                    prefRec.TasklistFilter_bCleared = true;
                    prefRec.TasklistFilter_StartTime = databaseCurrentDate;
                    // The task list filter covers today from 00:00:00 to 23:59:59.
                    prefRec.TasklistFilter_EndTime = databaseCurrentDate.Date.Add(new TimeSpan(23, 59, 59));

                    prefRec.ContactFilter_Type1 = 65535;
                    prefRec.ContactFilter_For1 = "";
                    prefRec.ContactFilter_Type2 = 65535;
                    prefRec.ContactFilter_For2 = "";
                    prefRec.ContactFilter_Type3 = 65535;
                    prefRec.ContactFilter_For3 = "";
                    prefRec.ContactFilter_Group1 = -1;
                    prefRec.ContactFilter_Group2 = -1;
                    prefRec.ContactFilter_Company1 = -1;
                    prefRec.ContactFilter_Company2 = -1;
                    prefRec.KeywordFilter_History = true;
                    prefRec.KeywordFilter_Contact = true;
                    prefRec.KeywordFilter_Activity = true;
                    prefRec.KeywordFilter_Sales = true;
                    prefRec.KeywordFilter_Notes = true;
                    prefRec.KeywordFilter_For = "";

                    prefRec.LastLookupValue = "";
                    prefRec.OldLookupValue = "";
                    prefRec.SerialNumber = "";
                    prefRec.TopOfContactList = 0;
                    prefRec.StickyOpp = 0;

                    prefRec.EditNote = true;
                    prefRec.EditHistory = true;
                    prefRec.DeleteRecords = true;
                }

                // These fields are refreshed on every sync, whether or not defaults were just
                // written. The lookup assumes MyContactID already has a device ID.
                prefRec.MyContactRecord = (uint)maps.GuidToPalm[maps.MyContactID];
                prefRec.BusinessCardRecord = 0;
                prefRec.BuildNumber = buildNum;
                prefRec.VersionNumber = verNum;
                prefRec.DBExpirationDate = API.DeviceSync.GetDeviceExpirationDate();

                // These three permissions come from the desktop user on every sync and replace the
                // defaults above.
                prefRec.EditNote = API.DeviceSync.GetUserPreferenceBool("GENERAL/EDITNOTE");
                prefRec.EditHistory = API.DeviceSync.GetUserPreferenceBool("GENERAL/EDITHISTORY");
                prefRec.DeleteRecords = API.DeviceSync.CanCurrentUserDeleteRecords;

                // These values are reset on every sync, so a value changed on the device does not
                // last past the next sync.
                prefRec.CallDuration = 10;
                prefRec.MeetingDuration = 60;
                prefRec.ToDoDuration = 5;
                prefRec.CallTimeless = false;
                prefRec.MeetingTimeless = false;
                prefRec.ToDoTimeless = true;
                prefRec.LastContactRecord = -1;
                
                // A reset sync restores several view fields and both sync dates. A fast sync moves
                // only LastSyncDate. Other sync types move neither date.
                if (syncType == eSyncTypes.ResetSync)
                {
                    prefRec.LastDesktopOverwritesHHDate = databaseCurrentDate;
                    prefRec.LastSyncDate = databaseCurrentDate;
                    prefRec.SplitterState = 1;
                    prefRec.LastSplashScreenDisplay = ushort.MaxValue;
                    prefRec.LastContactSortDbModNum = uint.MaxValue;
                    prefRec.LastLookupIndex = 3;
                }
                else if (syncType == eSyncTypes.FastSync)
                {
                    prefRec.LastSyncDate = databaseCurrentDate;
                }

                retCode = prefPalm.PreferencesWrite(prefRec);
               
                // A failed preferences write returns before the tab layout is built.
                if (retCode != 0)
                {
                    return retCode;
                }
    
                // The shared buffer is cleared and restarted so the layout record starts empty.
                // The values below are appended in this order: tab indexes, tab labels, then field
                // labels.
                syncBase.BufClear();
                syncBase.BufStart();
                syncBase.RecSizeSet(0);
    
                // Exactly max_cust (10) tab slots are always written. For example, 7 custom tabs
                // give 7 real indexes and 3 entries of -1, while 12 tabs keep only the first 10.
                extraSlots = max_cust - Config.customTabFieldDefs.Count;
                // extraSlots is 0 for exactly 10 tabs, so every tab is written with no padding.
                if (extraSlots >= 0)
                {						
                    foreach (FieldDef tabField in Config.customTabFieldDefs)
                    {						
                        syncBase.IntSet(tabField.IndexInRec);
                    }
					
                    for(int i = 0; i < extraSlots; i++)
                    {						
                        syncBase.IntSet(-1); 
                    }
                }
                else
                {
                    for (int i = 0; i < max_cust; i++)
                    {
                        // Only the first max_cust entries are read when there are more tabs than
                        // slots.
                        FieldDef tabField = (FieldDef)Config.customTabFieldDefs[i];
                        syncBase.IntSet(tabField.IndexInRec);
                    }
                }

                if (extraSlots >= 0)
                {						
                    foreach (FieldDef tabField in Config.customTabFieldDefs)
                    {
                        string stabName = tabField.displayName;
                        // Names longer than 10 characters keep their first 10, so a 14-character
                        // name loses its last 4.
                        if (stabName.Length > 10)
                        {
                            stabName = stabName.Substring(0, 10);
                        }
                        syncBase.LabelSet(stabName);
                    }

                    for (int i = 0; i < extraSlots; i++)
                    {
                        syncBase.LabelSet("<none>");
                    }
                }
                else
                {
                    for (int i = 0; i < max_cust; i++)
                    {
                        FieldDef tabField = (FieldDef)Config.customTabFieldDefs[i];
                        string stabName = tabField.displayName;
                        if (stabName.Length > 10)
                        {
                            stabName = stabName.Substring(0, 10);
                        }
                        syncBase.LabelSet(stabName);                         
                    }
                }

                // The same padding or truncation applies to the 15 custom field labels.
                extraSlots = max_cust_fields - Config.customFieldDefs.Count;
                // Example: 15 fields give extraSlots 0 and no padding. 17 fields give -2, and only
                // the first 15 are used.
                if (extraSlots >= 0)
                {
                    foreach (FieldDef prefField in Config.customFieldDefs)
                    {
                        string sfieldName = prefField.displayName;
                        if (sfieldName.Length > 10)
                        {
                            sfieldName = sfieldName.Substring(0, 10);
                        }
                        syncBase.LabelSet(sfieldName);
                    }

                    for (int i = 0; i < extraSlots; i++)
                    {
                        syncBase.LabelSet("<none>");
                    }
                }
                else
                {
                    for (int i = 0; i < max_cust_fields; i++)
                    {
                        FieldDef prefField = (FieldDef)Config.customFieldDefs[i];
                        string sfieldName = prefField.displayName;
                        if (sfieldName.Length > 10)
                        {
                            sfieldName = sfieldName.Substring(0, 10);
                        }

                        syncBase.LabelSet(sfieldName);

                    }
                }

                // The buffer is written as the preference record, and its result becomes the
                // method's result.
                retCode = syncBase.PreferencesWrite(ePrefDatabases.Preference);
                return retCode;
            }

            // Any other read result skips both writes and is returned to the caller.
            return retCode;
        }

        /// <summary>
        /// Updates the contact maps for one desktop contact. Limited-access contacts, and private
        /// contacts owned by someone else, are turned into deletes.
        /// </summary>
        private void HandleContactFromAPI()
        {
            // The as cast gives null for a record of another type, and then none of the contact
            // maps change.
            ContactRecord ourConRec = currentRecord as ContactRecord;
            bool processPrivateSecondary = false;

            if (ourConRec != null)
            {
                // Limited-access contacts become deletes, whatever action the desktop sent.
                if (ourConRec.IsLimitedAccess)
                {
                    currentAction = EntityAction.Delete;
                }
                if (ourConRec.ISPRIVATE == true &&
                    ourConRec.MANAGEUSERID != maps.MyContactID)
                {
                    currentAction = EntityAction.Delete;

                    // A private secondary contact (TYPENUM 2) also marks its primary for
                    // rewriting, so the primary's secondary list is refreshed on the device.
                    if (ourConRec.TYPENUM == 2)
                    {
                        processPrivateSecondary = true;                        
                    }
                }

                // A new contact joins ContactData and ModifiedContacts, so UpdateChangedContacts
                // writes it in full later. Its secondary list is stored in ContactSecContacts.
                if (currentAction == EntityAction.New)
                {                    
                    if (false == maps.ContactData.Contains(currentRecord.ActRecordID))
                    {
                        maps.ContactData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    if (false == maps.ModifiedContacts.Contains(currentRecord.ActRecordID))
                    {                        
                        maps.ModifiedContacts.Add(currentRecord.ActRecordID, null);
                    }                    

                    if (!maps.ContactSecContacts.ContainsKey(ourConRec.ActRecordID))
                    {
                        maps.ContactSecContacts.Add(ourConRec.ActRecordID, ourConRec.SECONDARYCONTACTIDS);
                    }
                    else
                    {
                        maps.ContactSecContacts[ourConRec.ActRecordID] = ourConRec.SECONDARYCONTACTIDS;
                    }

                    if (ourConRec.SECONDARYCONTACTIDS.Count > 0)
                    {
                        for (int i = 0; i < ourConRec.SECONDARYCONTACTIDS.Count; i++)
                        {
                            Guid secID = (Guid)ourConRec.SECONDARYCONTACTIDS[i];
                            // Empty secondary IDs are skipped.
                            if (secID != Guid.Empty)
                            {
                                if (!maps.SecondaryContactContact.Contains(secID))
                                {
                                    // A secondary seen for the first time records this contact as
                                    // its primary.
                                    maps.SecondaryContactContact[secID] = ourConRec.ActRecordID;
                                }
                                else if (Guid.Empty == (Guid)maps.SecondaryContactContact[secID] && maps.ContactData.Contains(secID))
                                {
                                    // A secondary registered earlier with an empty primary gets
                                    // this contact as its primary.
                                    // ProcessForceModifiedSecContactAdd then forces this primary
                                    // to be rewritten, with that secondary queued.
                                    ContactRecord secContactRec = (ContactRecord)maps.ContactData[secID];
                                    maps.SecondaryContactContact[secID] = ourConRec.ActRecordID;
                                    ProcessForceModifiedSecContactAdd(ref secContactRec);
                                }
                            }
                        }
                    }

                    if (ourConRec.TYPENUM == 2)
                    {
                        // A new contact that is itself a secondary is registered, or its known
                        // primary is forced to be rewritten.
                        ProcessForceModifiedSecContactAdd(ref ourConRec);
                    }                    
                }
                else if (currentAction == EntityAction.Delete)
                {
                    // Before a contact is deleted, each related activity, history and note drops
                    // it. Activities are queued for rebound, and histories and notes are forced to
                    // be rewritten.
                    if (maps.ContactActivitys.ContainsKey(currentRecord.ActRecordID))
                    {
                        ArrayList actList = maps.ContactActivitys[currentRecord.ActRecordID] as ArrayList;

                        foreach (Guid aID in actList)
                        {
                            syncBase.DeleteFromRelMap(ref maps.ActivityContacts, aID, currentRecord.ActRecordID);
                            if (!maps.ReboundActivity.Contains(aID))
                            {
                                maps.ReboundActivity.Add(aID, null);
                            }
                        }
                    }

                    if (maps.ContactHistorys.ContainsKey(currentRecord.ActRecordID))
                    {
                        ArrayList hisList = maps.ContactHistorys[currentRecord.ActRecordID] as ArrayList;

                        foreach (Guid hID in hisList)
                        {
                            syncBase.DeleteFromRelMap(ref maps.HistoryContacts, hID, currentRecord.ActRecordID);
                            if (!maps.ForceModifiedHistories.Contains(hID))
                            {
                                maps.ForceModifiedHistories.Add(hID, null);
                            }
                        }
                    }

                    if (maps.ContactNotes.ContainsKey(currentRecord.ActRecordID))
                    {
                        ArrayList noteList = maps.ContactNotes[currentRecord.ActRecordID] as ArrayList;
                        foreach (Guid nID in noteList)
                        {
                            syncBase.DeleteFromRelMap(ref maps.NoteContacts, nID, currentRecord.ActRecordID);
                            if (!maps.ForceModifiedNotes.Contains(nID))
                            {
                                maps.ForceModifiedNotes.Add(nID, null);
                            }
                        }
                    }

                    // saveRec.ActRecordID is used inside the loop because the first reopen
                    // replaces currentRecord.
                    ActBaseRecord saveRec = currentRecord;

                    if (maps.ContactOpportunitys.ContainsKey(currentRecord.ActRecordID))
                    {
                        ArrayList oppList = maps.ContactOpportunitys[currentRecord.ActRecordID] as ArrayList;
                        OpportunityRecord localOppRec;

                        foreach (Guid oID in oppList)
                        {                            
                            // An opportunity already missing from opportunityData gives null. It
                            // is then neither deleted nor rewritten, though the databases are
                            // still reopened.
                            localOppRec = (OpportunityRecord)maps.opportunityData[oID];
                            // The contact is dropped from the opportunity's links before the
                            // contact count below is read.
                            syncBase.DeleteFromRelMap(ref maps.OpportunityContacts, oID, saveRec.ActRecordID);

                            // The product database is opened and closed while this contact's
                            // opportunities are handled. currentDBID is set back to CONTACT and
                            // reopened at the end, so the caller still has the contact database
                            // open.
                            currentDBID = DBType.OPPORTUNITY_PRODUCT;
                            GenericPalmDatabaseOpen();
                            
                            // An opportunity whose only contact is this one is deleted from the
                            // device together with its products. Shared opportunities are
                            // rewritten without this contact.
                            if ((localOppRec != null) && (localOppRec.OpportunityContacts.Count == 1))
                            {
                                RemoveTheseProducts((ArrayList)maps.OpportunityProducts[oID]);
                            }
                            // The product database opened above is closed whether or not any
                            // products were removed.
                            palmSync.DatabaseClose();
                            
                            currentDBID = DBType.OPPORTUNITY;
                            
                            if ((localOppRec != null) && (localOppRec.OpportunityContacts.Count == 1))
                            {
                                GenericPalmDatabaseOpen();                                
                                palmSync.RecordDeleteHH(localOppRec);
                                palmSync.DatabaseClose();
                                // Once removed from opportunityData, the opportunity is skipped by
                                // later passes over that table.
                                if (maps.opportunityData.Contains(oID))
                                {
                                    maps.opportunityData.Remove(oID);
                                }
                            }
                            else if ((localOppRec != null) && (localOppRec.OpportunityContacts.Count > 1))
                            {
                                ((OpportunityRecord)maps.opportunityData[oID]).OpportunityContacts.Remove(saveRec.ActRecordID);
                                // For a shared opportunity, this contact has just been removed
                                // from the stored record's list. The record is then written with
                                // its products attached.
                                GenericPalmDatabaseOpen();

                                if (maps.OpportunityProducts.ContainsKey(oID))
                                {
                                    localOppRec.Products = (ArrayList)maps.OpportunityProducts[oID];
                                }
                                palmSync.RecordWrite(localOppRec);
                                palmSync.DatabaseClose();
                            }
                            // Each loop pass ends with the contact database reopened and
                            // currentRecord set to a new empty contact record.
                            currentDBID = DBType.CONTACT;
                            GenericPalmDatabaseOpen();
                        }
                    }

                    if (processPrivateSecondary && maps.SecondaryContactContact.ContainsKey(ourConRec.ActRecordID))
                    {
                        Guid pID = (Guid)maps.SecondaryContactContact[ourConRec.ActRecordID];
                        if (!maps.ForceModifiedContacts.Contains(pID))
                        {
                            // The primary of a private secondary is forced to be rewritten, so
                            // UpdateChangedContacts sends it again with a refreshed secondary
                            // list.
                            maps.ForceModifiedContacts.Add(pID, null);
                        }
                    }

                    // currentRecord is put back because the reopen calls above replace it with an
                    // empty record.
                    currentRecord = saveRec;
                }

                // Write and Remove mark the contact modified and refresh ContactSecContacts. The
                // full write comes later, in UpdateChangedContacts.
                if (currentAction == EntityAction.Write || currentAction == EntityAction.Remove)
                {
                    if (false == maps.ModifiedContacts.Contains(currentRecord.ActRecordID))
                    {                        
                        maps.ModifiedContacts.Add(currentRecord.ActRecordID, null);
                    }

                    if (ourConRec.ISPRIVATE == false)
                    {
                        // For a public secondary, ProcessForceModifiedSecContactAdd runs only when
                        // the ContactData entry under this contact's ID is private and managed by
                        // someone else.
                        if (ourConRec.TYPENUM == 2)
                        {
                            ContactRecord priRec = (ContactRecord)maps.ContactData[ourConRec.ActRecordID];
                            if (priRec != null && priRec.ISPRIVATE == true &&
                                priRec.MANAGEUSERID != maps.MyContactID)
                            {
                                ProcessForceModifiedSecContactAdd(ref ourConRec);
                            }
                        }
                    }

                    if (!maps.ContactSecContacts.ContainsKey(ourConRec.ActRecordID))
                    {
                        maps.ContactSecContacts.Add(ourConRec.ActRecordID, ourConRec.SECONDARYCONTACTIDS);
                    }
                    else
                    {
                        maps.ContactSecContacts[ourConRec.ActRecordID] = ourConRec.SECONDARYCONTACTIDS;
                    }
                }
            }
        }
        
        /// <summary>
        /// Keeps HistoryData and the contact-history maps current, and marks every contact the
        /// history touches as modified.
        /// </summary>
        private void HandleHistoryFromAPI()
        {
        
            string progStr = "";
            
            HistoryRecord histRec = currentRecord as HistoryRecord;
            // recordCount feeds the progress text of this handler.
            recordCount++;
            switch (currentAction)
            {
                case EntityAction.New:
                    if (false == maps.HistoryData.Contains(currentRecord.ActRecordID))
                    {
                        maps.HistoryData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    progStr = string.Format(GetString("HistoriesToMap"), recordCount);
                    break;

                case EntityAction.Delete:
                    // The contacts of the deleted history are taken from the incoming record's
                    // HistoryContacts and marked modified, so they are rewritten without it.
                    maps.HistoryData.Remove(currentRecord.ActRecordID);                   
                    syncBase.DeleteFromRelMaps(maps.ContactHistorys, maps.HistoryContacts, currentRecord.ActRecordID);
                    foreach (Guid conID in histRec.HistoryContacts)
                    {
                        if (!maps.ModifiedContacts.Contains(conID))
                        {
                            maps.ModifiedContacts.Add(conID, null);
                        }
                    }
                    progStr = string.Format(GetString("HistoriesFromMap"), recordCount);
                    break;
                
                case EntityAction.Write:
                case EntityAction.Remove:
                    // The old links are cleared first, and the block below adds the current ones.
                    syncBase.DeleteFromRelMaps(maps.ContactHistorys, maps.HistoryContacts, currentRecord.ActRecordID);                    
                    progStr = string.Format(GetString("HistoryUpdateMap"), recordCount);
                    break;
            }            
            if ((currentAction == EntityAction.New) || (currentAction == EntityAction.Write) || (currentAction == EntityAction.Remove))
            {   
                // Private histories are linked to contacts only when the current user manages
                // them.
                if (histRec.IsPrivate == false || (histRec.IsPrivate == true && histRec.ManageUserID == maps.MyContactID))
                {
                    // Links are added from the incoming HistoryContacts, and each of those
                    // contacts is marked modified.
                    syncBase.AddToRelMaps(ref maps.ContactHistorys, ref maps.HistoryContacts, histRec.HistoryContacts, currentRecord.ActRecordID);
                    foreach (Guid conID in histRec.HistoryContacts)
                    {
                        if (!maps.ModifiedContacts.Contains(conID))
                        {
                            maps.ModifiedContacts.Add(conID, null);
                        }
                    }
                }
            }
        
            // For any other action, progStr stays empty and an empty progress message is sent.
            progress(progStr);
        }
        
        private void HandleNoteFromAPI()
        {
        
            string progStr = "";

            NoteRecord noteRec = currentRecord as NoteRecord;
            NoteRecord tempNote = null;
            recordCount++;
            Guid manageUserID;
            switch (currentAction)
            {
                case EntityAction.New:
                    if (false == maps.NoteData.Contains(currentRecord.ActRecordID))
                    {
                        maps.NoteData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    progStr = string.Format(GetString("NotesToMap"), recordCount);
                    break;

                case EntityAction.Delete:
                    maps.NoteData.Remove(currentRecord.ActRecordID);                    
                    syncBase.DeleteFromRelMaps(maps.ContactNotes, maps.NoteContacts, currentRecord.ActRecordID);
                    foreach (Guid conID in noteRec.NoteContacts)
                    {
                        if (!maps.ModifiedContacts.Contains(conID))
                        {
                            maps.ModifiedContacts.Add(conID, null);
                        }
                    }
                    progStr = string.Format(GetString("NotesFromMap"), recordCount);
                    break;
                
                case EntityAction.Write:
                case EntityAction.Remove:
                    manageUserID = Guid.Empty;                    
                    // The stored note is read before the old links are cleared, so its manager can
                    // be kept.
                    tempNote = (NoteRecord)maps.NoteData[currentRecord.ActRecordID];
                    
                    if (tempNote != null)
                    {
                        manageUserID = tempNote.ManageUserID;
                    }
                    syncBase.DeleteFromRelMaps(maps.ContactNotes, maps.NoteContacts, currentRecord.ActRecordID);
                    // A write that arrives without a manager keeps the manager of the stored note,
                    // so that the privacy check below still passes.
                    if (noteRec.ManageUserID == Guid.Empty && manageUserID != Guid.Empty)
                    {
                        noteRec.ManageUserID = manageUserID;
                    }
                    progStr = string.Format(GetString("NotesUpdateMap"), recordCount);
                    break;
            }            
            if ((currentAction == EntityAction.New) || (currentAction == EntityAction.Write) || (currentAction == EntityAction.Remove))
            {   
                if (noteRec.IsPrivate == false || (noteRec.IsPrivate == true && noteRec.ManageUserID == maps.MyContactID))
                {
                    // Links are rebuilt from the incoming NoteContacts, and each contact is marked
                    // modified so it is rewritten with the note.
                    syncBase.AddToRelMaps(ref maps.ContactNotes, ref maps.NoteContacts, noteRec.NoteContacts, currentRecord.ActRecordID);
                    foreach (Guid conID in noteRec.NoteContacts)
                    {
                        if (!maps.ModifiedContacts.Contains(conID))
                        {
                            maps.ModifiedContacts.Add(conID, null);
                        }
                    }
                }
            }            
            progress(progStr);
        }
        
        private void HandleHistoryTypeFromAPI()
        {   
            HistoryTypeRecord htRec = currentRecord as HistoryTypeRecord;

            recordCount++;
            switch (currentAction)
            {
                case EntityAction.New:
                    // A type that is already stored is left in place, and no progress is reported.
                    if (false == maps.HistoryTypeData.Contains(htRec.HistoryTypeId))
                    {
                        maps.HistoryTypeData.Add(htRec.HistoryTypeId, htRec);
                        string progStr = string.Format(GetString("HistoryTypeToMap"), recordCount);
                        progress(progStr);
                    }                
                    break;

                case EntityAction.Delete:
                    if (maps.HistoryTypeData.Contains(htRec.HistoryTypeId))
                    {
                        maps.HistoryTypeData.Remove(htRec.HistoryTypeId);
                    }                                    
                    break;
                
                // Writes replace the stored type, so that a later New with the same ID is not
                // added twice.
                case EntityAction.Write:
                {
                    if (maps.HistoryTypeData.Contains(htRec.HistoryTypeId))
                    {
                        maps.HistoryTypeData.Remove(htRec.HistoryTypeId);
                    }          
                    maps.HistoryTypeData.Add(htRec.HistoryTypeId, htRec);
                    break;
                }
            }            
        }
        
        private void HandleActivityFromAPI()
        {
            ActivityRecord actRec = currentRecord as ActivityRecord;

            // A contactless activity with SourceId 1 to 3 gets the user's contact, so it has an
            // attendee before the maps are updated.
            if (actRec.ActivityContacts.Count == 0)
            {
                if (actRec.SourceId >= 1 && actRec.SourceId <= 3)
                {
                    actRec.ActivityContacts.Add(maps.MyContactID);
                }
            }

            switch (currentAction)
            {
                case EntityAction.New:
                    // Every branch swallows any exception, so a failure partway through leaves the
                    // maps partly updated and the action unchanged.
                    try
                    {
                        if (false == maps.ActivityData.ContainsKey(currentRecord.ActRecordID))
                        {
                            maps.ActivityData.Add(currentRecord.ActRecordID, currentRecord);
                        }
                        syncBase.AddToRelMaps(ref maps.ContactActivitys, ref maps.ActivityContacts, actRec.ActivityContacts, currentRecord.ActRecordID);
                        
                        // Queued activities are written later by ActivityReboundSync, with their
                        // contacts pruned.
                        if (!maps.ReboundActivity.Contains(currentRecord.ActRecordID))
                        {
                            maps.ReboundActivity.Add(currentRecord.ActRecordID, null);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;

                case EntityAction.Delete:
                    try
                    {
                        maps.ActivityData.Remove(currentRecord.ActRecordID);                       
                        syncBase.DeleteFromRelMaps(maps.ContactActivitys, maps.ActivityContacts, currentRecord.ActRecordID);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                
                case EntityAction.Remove:
                    try
                    {
                        // The old links are dropped and the incoming contacts are linked again
                        // before the merge below.
                        syncBase.DeleteFromRelMaps(maps.ContactActivitys, maps.ActivityContacts, currentRecord.ActRecordID);
                        if (actRec.ActivityContacts != null && 0 < actRec.ActivityContacts.Count)
                        {                            
                            syncBase.AddToRelMaps(ref maps.ContactActivitys, ref maps.ActivityContacts, actRec.ActivityContacts, currentRecord.ActRecordID);
                        }

                        ArrayList devContacts;
                        if (actRec.ActivityContacts != null &&
                            actRec.ActivityContacts.Count > 0)
                        {
                            // devContacts is a copy, so the changes to actRec.ActivityContacts
                            // below do not disturb the loop.
                            devContacts = new ArrayList(actRec.ActivityContacts);
                        }
                        else
                        {
                            devContacts = new ArrayList();
                        }

                        // The list built here starts from the shadow contacts and adds each device
                        // contact except the user's own.
                        ArrayList devShadowContacts = (ArrayList)maps.ActivityContacts[currentRecord.ActRecordID];
                        ArrayList newContacts;
                        if (devShadowContacts != null &&
                            devShadowContacts.Count > 0)
                        {
                            newContacts = new ArrayList(devShadowContacts);
                        }
                        else
                        {
                            newContacts = new ArrayList();
                        }

                        // Example: shadow list {A} and device list {A, Me, B}. A is already there,
                        // Me is the user's own contact and is skipped, and B is added, giving {A,
                        // B}.
                        foreach (Guid dID in devContacts)
                        {
                            if (dID != maps.MyContactID && !newContacts.Contains(dID))
                            {
                                newContacts.Add(dID);
                                syncBase.AddToRelMaps(ref maps.ContactActivitys, ref maps.ActivityContacts, newContacts, currentRecord.ActRecordID);
                            }
                        }
                        // The merged list is stored both in the map and on the record. If it is
                        // empty, the user's contact is added to both at once, since they share the
                        // list.
                        maps.ActivityContacts[currentRecord.ActRecordID] = newContacts;
                        actRec.ActivityContacts = newContacts;
                        if (actRec.ActivityContacts.Count == 0)
                        {
                            actRec.ActivityContacts.Add(maps.MyContactID);
                        }

                        ActivityRecord forcedClearedActivity;
                        // For an activity the desktop reports as cleared, the stored record with
                        // its cleared dates emptied is sent in place of the incoming one.
                        if (API.DeviceSync.IsActivityCleared(actRec.ActivityId))
                        {
                            // The stored record, not the incoming one, becomes currentRecord, so
                            // EntityFromAPIDone writes the stored copy with no cleared dates. If
                            // the activity is missing from ActivityData, the assignment throws
                            // into the catch and the queueing below is skipped.
                            forcedClearedActivity = (ActivityRecord)maps.ActivityData[actRec.ActivityId];
                            forcedClearedActivity.ActivityClearedDates = new ArrayList();
                            currentRecord = forcedClearedActivity;
                        }
						
                        if (!maps.ReboundActivity.Contains(currentRecord.ActRecordID))
                        {
                            maps.ReboundActivity.Add(currentRecord.ActRecordID, null);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case EntityAction.Write:
                    try
                    {
                        syncBase.DeleteFromRelMaps(maps.ContactActivitys, maps.ActivityContacts, currentRecord.ActRecordID);
                        // Example: an incoming write with contacts {A} relinks A and queues a
                        // rebound. A write with no contacts becomes a delete below.
                        if (0 < actRec.ActivityContacts.Count)
                        {
                            syncBase.AddToRelMaps(ref maps.ContactActivitys, ref maps.ActivityContacts, actRec.ActivityContacts, currentRecord.ActRecordID);
                            if (!maps.ReboundActivity.Contains(currentRecord.ActRecordID))
                            {
                                maps.ReboundActivity.Add(currentRecord.ActRecordID, null);
                            }
                        }
                        else
                        {
                            // A write that leaves the activity with no contacts is turned into a
                            // delete.
                            currentAction = EntityAction.Delete;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;				
            }
        }

        private void HandleOpportunityFromAPI()
        {
            OpportunityRecord oppRec = currentRecord as OpportunityRecord;
            OpportunityRecord shadowRec = null;
            switch (currentAction)
            {
                case EntityAction.New:                    
                    // Private opportunities managed by another user are kept off the device and
                    // out of opportunityData.
                    if (oppRec.MANAGEUSERID != maps.MyUserID && oppRec.IsPrivate)
                    {
                        // Remove makes EntityFromAPIDone return without writing to the device.
                        currentAction = EntityAction.Remove;

                        if (maps.opportunityData.ContainsKey(currentRecord.ActRecordID))
                        {
                            maps.opportunityData.Remove(currentRecord.ActRecordID);
                        }

                        return;
                    }
                    else
                    {
                        if (false == maps.opportunityData.ContainsKey(currentRecord.ActRecordID))
                        {
                            maps.opportunityData.Add(currentRecord.ActRecordID, currentRecord);
                        }
                        // The incoming contact list is linked in both directions, through
                        // ContactOpportunitys and OpportunityContacts.
                        syncBase.AddToRelMaps(ref maps.ContactOpportunitys, ref maps.OpportunityContacts, oppRec.OpportunityContacts, currentRecord.ActRecordID);
                    }
                    break;

                case EntityAction.Delete:                    
                    // On a delete only opportunityData changes. The contact links are not touched
                    // here.
                    maps.opportunityData.Remove(currentRecord.ActRecordID);
                    break;
                
                case EntityAction.Write:
                    if (oppRec.MANAGEUSERID != maps.MyUserID && oppRec.IsPrivate)
                    {
                        // A write of another user's private opportunity becomes a delete, so
                        // EntityFromAPIDone removes the device copy.
                        currentAction = EntityAction.Delete;
                        if (maps.opportunityData.ContainsKey(currentRecord.ActRecordID))
                        {
                            maps.opportunityData.Remove(currentRecord.ActRecordID);
                        }                        
                        return;
                    }

                    try
                    {   
                        // The links are rebuilt from the incoming list, and any error is
                        // swallowed.
                        syncBase.DeleteFromRelMaps(maps.ContactOpportunitys, maps.OpportunityContacts, currentRecord.ActRecordID);
                        if (oppRec.OpportunityContacts.Count > 0)
                        {
                            syncBase.AddToRelMaps(ref maps.ContactOpportunitys, ref maps.OpportunityContacts, oppRec.OpportunityContacts, currentRecord.ActRecordID);
                        }
                    }
                    catch
                    {
                    }

                    // This assumes the opportunity is already in opportunityData. The stored
                    // manager is kept when the incoming record has none.
                    shadowRec = (OpportunityRecord)maps.opportunityData[currentRecord.ActRecordID];
                    Guid manGuid = shadowRec.MANAGEUSERID;

                    if (maps.opportunityStages.Contains (oppRec.StageID))
                    {
                        // ProcessID is taken from the stage through opportunityStages, which
                        // HandleStageFromAPI fills.
                        oppRec.ProcessID = (Guid)maps.opportunityStages[oppRec.StageID];
                    }
                    	
                    if (maps.opportunityData.Contains(currentRecord.ActRecordID))
                    {
                        maps.opportunityData.Remove(currentRecord.ActRecordID);
                    }
                    if (oppRec.MANAGEUSERID == Guid.Empty)
                    {
                        oppRec.MANAGEUSERID = manGuid;
                    }
                    // The stored record is replaced by the incoming one, which keeps the stored
                    // manager when its own is empty.
                    maps.opportunityData.Add(currentRecord.ActRecordID, currentRecord);
                    break;
            }
        }

        private void HandleOpportunityProductFromAPI()
        {
            OpportunityProductRecord prodRec = currentRecord as OpportunityProductRecord;
            switch (currentAction)
            {
                case EntityAction.New:
                    // A product whose opportunity was excluded is marked Remove so that it is
                    // never written.
                    if(!maps.opportunityData.Contains(prodRec.OpportunityID))
                    {
                        // Remove makes EntityFromAPIDone return without writing the product.
                        currentAction = EntityAction.Remove;
                        return;
                    }
                    if (false == maps.opportunityProdData.ContainsKey(currentRecord.ActRecordID))
                    {
                        maps.opportunityProdData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    
                    if (!maps.modifiedOpportunities.Contains(prodRec.OpportunityID))
                    {
                        // Listing the opportunity in modifiedOpportunities makes
                        // OpportunityReboundSync rewrite it with its products.
                        maps.modifiedOpportunities.Add(prodRec.OpportunityID, null);
                    }                    
                    syncBase.AddToRelMap(ref maps.OpportunityProducts, prodRec.OpportunityID, currentRecord.ActRecordID);                    
                    break;
                case EntityAction.Delete:
                    maps.opportunityProdData.Remove(currentRecord.ActRecordID);
                    if (!maps.modifiedOpportunities.Contains(prodRec.OpportunityID))
                    {
                        maps.modifiedOpportunities.Add(prodRec.OpportunityID, null);
                    }
                    // A delete also queues the opportunity and drops the product from its
                    // OpportunityProducts list.
                    syncBase.DeleteFromRelMap(ref maps.OpportunityProducts, prodRec.OpportunityID, currentRecord.ActRecordID);
                    break;
            }
        }
        
        private void HandleStageFromAPI()
        {
            StageRecord stageRec = currentRecord as StageRecord;
            switch (currentAction)
            {
                case EntityAction.New:
                    // This guard checks the record ID but adds under STAGEID, so the two keys are
                    // assumed to be equal.
                    if (false == maps.opportunityStages.Contains(currentRecord.ActRecordID))
                    {
                        maps.opportunityStages.Add(stageRec.STAGEID, stageRec.PROCESSID);
                    }
                    // Each stage ID is listed under its process. UpdateOpportunityProcesses
                    // attaches and sorts that list.
                    syncBase.AddToRelMap(ref maps.opportunityProcesses, stageRec.PROCESSID, stageRec.STAGEID);

                    if (!maps.StageData.Contains(currentRecord.ActRecordID))
                    {                        
                        maps.StageData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    break;

                case EntityAction.Delete:
                    if (maps.opportunityStages.Contains(currentRecord.ActRecordID))
                    {
                        maps.opportunityStages.Remove(stageRec.STAGEID);
                    }
                    syncBase.DeleteFromRelMap(ref maps.opportunityProcesses, stageRec.PROCESSID, stageRec.STAGEID);
                    // The stage leaves all three maps. The opportunityStages removal relies on the
                    // same key assumption as the New case.
                    maps.StageData.Remove(currentRecord.ActRecordID);
                    break;
            }
        }
        
        private void HandleProcessFromAPI()
        {            
            // Only New and Delete change opportunityProcessesData. A Write leaves the stored
            // process unchanged.
            switch (currentAction)
            {
                case EntityAction.New:
                    if (!maps.opportunityProcessesData.Contains(currentRecord.ActRecordID))
                    {
                        maps.opportunityProcessesData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    break;

                case EntityAction.Delete:
                    if (maps.opportunityProcessesData.Contains(currentRecord.ActRecordID))
                    {
                        maps.opportunityProcessesData.Remove(currentRecord.ActRecordID);
                    }
                    break;
            }
        }
        
        private void HandleGroupFromAPI()
        {   
            GroupRecord groupRec = currentRecord as GroupRecord;

            // Limited-access groups become deletes, and the Delete case leaves the maps as they
            // are.
            if (groupRec.IsLimitedAccess)
            {
                currentAction = EntityAction.Delete;
            }
            switch (currentAction)
            {
                case EntityAction.New:
                    // A new group is queued in ModifiedGroups so that UpdateGroups writes it.
                    if (false == maps.ModifiedGroups.Contains(currentRecord.ActRecordID))
                    {                        
                        maps.ModifiedGroups.Add(currentRecord.ActRecordID, null);
                    }
                    if (false == maps.GroupData.Contains(currentRecord.ActRecordID))
                    {
                        maps.GroupData.Add(currentRecord.ActRecordID, currentRecord);
                    }
                    break;

                case EntityAction.Remove:
                {
                    // moddedArray is the record's own static list and is edited in place.
                    ArrayList moddedArray = ((GroupRecord)currentRecord).GroupStaticContacts;
                    
                    // Contacts that an earlier group update marked as force-removed are dropped
                    // from this group's static list and from their own group lists.
                    for (int i = 0; i < maps.ForceRemoveContactFromGroup.Count; i++)
                    {
                        if (moddedArray.Contains(maps.ForceRemoveContactFromGroup[i]))
                        {
                            moddedArray.Remove(maps.ForceRemoveContactFromGroup[i]);
                        }

                        if (maps.ContactGroups.Contains(maps.ForceRemoveContactFromGroup[i]))
                        {
                            maps.ContactGroups.Remove(maps.ForceRemoveContactFromGroup[i]);
                        }                        

                        // Each force-removed ID must have a ContactData entry, since its
                        // ContactGroups list is read without a null check.
                        ContactRecord modContactRec = (ContactRecord)maps.ContactData[maps.ForceRemoveContactFromGroup[i]];
                        if (modContactRec.ContactGroups.Contains(currentRecord.ActRecordID))
                        {
                            modContactRec.ContactGroups.Remove(currentRecord.ActRecordID);
                            if (!maps.ModifiedContacts.Contains(modContactRec.ActRecordID))
                            {
                                maps.ModifiedContacts.Add(modContactRec.ActRecordID, null);                                
                            }
                        }
                    }

                    ((GroupRecord)currentRecord).GroupStaticContacts = moddedArray;
                    // The trimmed static list and the record are stored under the group's ID.
                    maps.GroupContacts [currentRecord.ActRecordID] = moddedArray;                    
                    maps.GroupData [currentRecord.ActRecordID] = currentRecord;
                    
                    ArrayList contactID_Array = new ArrayList();
                    
                    // The keys are copied first because the loop below removes entries from
                    // ContactGroups.
                    foreach (DictionaryEntry de in maps.ContactGroups)
                    {
                        contactID_Array.Add(de.Key);
                    }

                    // We must check each contact that is supposed to be in this group                    
                    if (maps.GroupContacts.Contains(groupRec.ActRecordID))
                    {
                        ArrayList groupArray = (ArrayList)maps.GroupContacts[groupRec.ActRecordID];
                        foreach (Guid conID in contactID_Array)
                        {
                            // A contact whose group list names this group, but which is not in the
                            // static list, is marked force-removed and loses its ContactGroups
                            // entry.
                            if (!groupArray.Contains (conID))
                            {
                                ContactRecord localRec = (ContactRecord)maps.ContactData[conID];
                                if (localRec != null && localRec.ContactGroups.Contains(groupRec.ActRecordID))
                                {
                                    localRec.ContactGroups.Remove(groupRec.ActRecordID);
                                    maps.ForceRemoveContactFromGroup.Add(localRec.ActRecordID);
                                    maps.ContactGroups.Remove(localRec.ActRecordID);
                                }
                            }
                        }

                        // An empty static list removes the group's GroupContacts entry.
                        if (groupArray.Count == 0)
                        {
                            maps.GroupContacts.Remove(groupRec.ActRecordID);
                        }
                        // This break leaves the switch. The break after it is reached only when
                        // GroupContacts had no entry.
                        break;
                    }
                    break;
                }
                case EntityAction.Delete:
                    break;
                default:
                {
                    maps.GroupData [currentRecord.ActRecordID] = currentRecord;

					if (maps.GroupContacts.Contains(groupRec.ActRecordID))
                    {
                        ArrayList contactID_Array = (ArrayList)maps.GroupContacts[groupRec.ActRecordID];
                        // Only the first contact missing from the record's static list is removed
                        // on each pass, because the loop breaks after removing it from the list.
                        for (int i = 0; i < contactID_Array.Count; i++)
                        {
                            Guid conID = (Guid) contactID_Array[i];
                            if (!groupRec.GroupStaticContacts.Contains(conID))
                            {
                                // ContactGroups must have an entry for every contact in the stored
                                // list, since the result is used without a null check.
                                ArrayList groupArray = (ArrayList)maps.ContactGroups[conID];
                                groupArray.Remove(groupRec.ActRecordID);
                                contactID_Array.Remove(conID);
								break;
                            }
                        }
                    }
                    break;
                }
            }
        }
        
        private void HandleCompanyFromAPI()
        {
            CompanyRecord compRec = currentRecord as CompanyRecord;

            // Limited-access companies become deletes, and the Delete case leaves the maps as they
            // are.
            if (compRec.IsLimitedAccess)
            {
                currentAction = EntityAction.Delete;
            }
            
            switch (currentAction)
            {
                case EntityAction.New:
                    // A new company is queued in ModifiedCompanies so that UpdateCompanys writes
                    // it.
                    if (false == maps.ModifiedCompanies.Contains(currentRecord.ActRecordID))
                    {                        
                        maps.ModifiedCompanies.Add(currentRecord.ActRecordID, null);
                    }
                    if (false == maps.CompanyData.Contains(currentRecord.ActRecordID))
                    {
                        maps.CompanyData.Add(currentRecord.ActRecordID, currentRecord);
                    }                    
                    break;

                case EntityAction.Remove:
                {
                    ArrayList moddedArray = ((CompanyRecord)currentRecord).CompanyStaticContacts;
                    
                    // Contacts force-removed from a company earlier are dropped from this
                    // company's incoming list.
                    for (int i = 0; i < maps.ForceRemoveContactFromCompany.Count; i++)
                    {
                        if (moddedArray.Contains(maps.ForceRemoveContactFromCompany[i]))
                        {
                            moddedArray.Remove(maps.ForceRemoveContactFromCompany[i]);
                        }                        
                    }

                    ((CompanyRecord)currentRecord).CompanyStaticContacts = moddedArray;
                    maps.CompanyStaticContacts [currentRecord.ActRecordID] = moddedArray;                    
                    maps.CompanyData [currentRecord.ActRecordID] = currentRecord;
                    
                    ArrayList contactID_Array = new ArrayList();
                    
                    foreach (DictionaryEntry de in maps.ContactCompanys)
                    {
                        contactID_Array.Add(de.Key);
                    }

                    // We must check each contact that is supposed to be in this company                    
                    if (maps.CompanyStaticContacts.Contains(compRec.ActRecordID))
                    {
                        ArrayList compArray = (ArrayList)maps.CompanyStaticContacts[compRec.ActRecordID];
                        foreach (Guid conID in contactID_Array)
                        {
                            // Empty contact IDs are skipped, along with contacts that are still in
                            // the static list.
                            if (!compArray.Contains(conID) && conID != Guid.Empty)
                            {
                                ContactRecord localRec = (ContactRecord)maps.ContactData[conID];
                                if (localRec != null && localRec.ContactCompanys.Contains(compRec.ActRecordID))
                                {
                                    localRec.ContactCompanys.Remove(compRec.ActRecordID);
                                    if (!maps.ModifiedContacts.Contains(localRec.ActRecordID))
                                    {
                                        maps.ModifiedContacts.Add(localRec.ActRecordID, null);
                                    }
                                    maps.ContactCompanys.Remove(localRec.ActRecordID);                                    
                                }
                            }
                        }

                        if (compArray.Count == 0)
                        {
                            maps.CompanyStaticContacts.Remove(compRec.ActRecordID);
                        }

                        // Each pass removes at most one stale company member, then stops.
                        for (int i = 0; i < compArray.Count; i++)
                        {
                            Guid conID = (Guid)compArray[i];
                            if (!compRec.CompanyStaticContacts.Contains(conID))
                            {
                                ArrayList conArray = (ArrayList)maps.ContactCompanys[conID];
                                conArray.Remove(compRec.ActRecordID);
                                compArray.Remove(conID);
                                ContactRecord localRec = (ContactRecord)maps.ContactData[conID];
                                // The contact must have a ContactData entry here, since it is used
                                // without a null check.
                                if (localRec.ContactCompanys.Contains(compRec.ActRecordID))
                                {
                                    localRec.ContactCompanys.Remove(compRec.ActRecordID);
                                    if (!maps.ModifiedContacts.Contains(localRec.ActRecordID))
                                    {
                                        maps.ModifiedContacts.Add(localRec.ActRecordID, null);
                                    }
                                    // The contact is marked force-removed only when its own
                                    // company list named this company.
                                    maps.ForceRemoveContactFromCompany.Add(conID);
                                }

                                break;
                            }
                        }
                    }
                    
                    break;
                }
                case EntityAction.Delete:
                    break;
                default:
                {
                    // Any other action stores the record, then removes at most one stale member
                    // from the stored list.
                    maps.CompanyData [currentRecord.ActRecordID] = currentRecord;

					if (maps.CompanyStaticContacts.Contains(compRec.ActRecordID))
                    {
                        ArrayList compArray = (ArrayList)maps.CompanyStaticContacts[compRec.ActRecordID];
                        for (int i = 0; i < compArray.Count; i++)
                        {
                            Guid conID = (Guid) compArray[i];
                            if (!compRec.CompanyStaticContacts.Contains(conID))
                            {
                                ArrayList conArray = (ArrayList)maps.ContactCompanys[conID];
                                conArray.Remove(compRec.ActRecordID);
                                compArray.Remove(conID);
								break;
                            }
                        }
                    }

                    break;
                }
            }
        }
        
        private void HandleGroupCriteriaFromAPI()
        {
            // Criteria are mapped to device column numbers. Date columns come first in each
            // enumeration, so indexes below NumDateCriteriaFields have their values reformatted as
            // dates.
            int criteriaType = Maps.Mapping.CriteriaFor.Invalid, colEnum = -1;

            // A record of another type gives null and returns without touching the maps.
            GroupCriteriaRecord gcRec = currentRecord as GroupCriteriaRecord;
            
            if (gcRec == null)
            {
                return;
            }

            // The column's name and its owning table come from the desktop API, looked up by the
            // column's GUID.
            string colName = API.DeviceSync.GetColumnNameFromGuid(gcRec.ColumnID);
            string tableName = API.DeviceSync.GetTableNameFromColumnGuid(gcRec.ColumnID);

            // Table names must match exactly. Any other table gives the Invalid type and column
            // -1.
            switch (tableName)
            {
                case "TBL_CONTACT":
                    criteriaType = Maps.Mapping.CriteriaFor.ContactRecord;
                    colEnum = GetContactCriteriaColumnEnum(ref colName);
                    gcRec.CriteriaType = criteriaType;
                    gcRec.ColumnEnum = colEnum;

                    // Example: BIRTHDATE maps to 0, so if NumDateCriteriaFields is above 0 its
                    // value is rewritten as a date. An unmapped name gives -1, and the value stays
                    // as it is.
                    if (colEnum < Act.Devices.Conduit.Config.Record.ContactRecord.NumDateCriteriaFields && colEnum != -1)
                    {
                        string fixedString = gcRec.ValueString1;
                        ReFormatCriteriaDate(ref fixedString);
                        gcRec.ValueString1 = fixedString;
                    }
                    break;
                case "TBL_OPPORTUNITY":
                case "VWT_OPPORTUNITY_STAGE_PROCESS":
                    criteriaType = Maps.Mapping.CriteriaFor.OpportunityRecord;
                    colEnum = GetOpportunityCriteriaColumnEnum(ref colName);
                    gcRec.CriteriaType = criteriaType;
                    gcRec.ColumnEnum = colEnum;

                    if (colEnum < Act.Devices.Conduit.Config.Record.OpportunityRecord.NumDateCriteriaFields && colEnum != -1)
                    {
                        string fixedString = gcRec.ValueString1;
                        ReFormatCriteriaDate(ref fixedString);
                        gcRec.ValueString1 = fixedString;
                    }
                    break;
                default:
                    gcRec.CriteriaType = criteriaType;
                    gcRec.ColumnEnum = -1;
                    break;
            }
            
            // Criteria are keyed by query ID. Any existing entry is removed first, and it is added
            // back unless the action is a delete.
            if (maps.GroupCriteria.Contains (gcRec.GroupQueryID))
            {
                maps.GroupCriteria.Remove(gcRec.GroupQueryID);
            }            
            if (currentAction != EntityAction.Delete)
            {
                // A delete leaves no entry, and any other action stores this record.
                maps.GroupCriteria.Add(gcRec.GroupQueryID, gcRec);
            }
        }
        
        private void HandleCompanyCriteriaFromAPI()
        {
            // Uses the same mapping as HandleGroupCriteriaFromAPI, but stores the result in
            // CompanyCriteria under CompanyQueryID.
            int criteriaType = Maps.Mapping.CriteriaFor.Invalid, colEnum = -1;

            CompanyCriteriaRecord compCritRec = currentRecord as CompanyCriteriaRecord;

            if (compCritRec == null)
            {
                return;
            }

            string colName = API.DeviceSync.GetColumnNameFromGuid(compCritRec.ColumnID);
            string tableName = API.DeviceSync.GetTableNameFromColumnGuid(compCritRec.ColumnID);

            switch (tableName)
            {
                case "TBL_CONTACT":
                    criteriaType = Maps.Mapping.CriteriaFor.ContactRecord;
                    colEnum = GetContactCriteriaColumnEnum(ref colName);
                    compCritRec.CriteriaType = criteriaType;
                    compCritRec.ColumnEnum = colEnum;
                    
                    if (colEnum < Act.Devices.Conduit.Config.Record.ContactRecord.NumDateCriteriaFields && colEnum != -1)
                    {
                        string fixedString = compCritRec.ValueString1;
                        ReFormatCriteriaDate(ref fixedString);
                        compCritRec.ValueString1 = fixedString;
                    }
                    break;
                case "TBL_OPPORTUNITY":
                case "VWT_OPPORTUNITY_STAGE_PROCESS":
                    criteriaType = Maps.Mapping.CriteriaFor.OpportunityRecord;
                    colEnum = GetOpportunityCriteriaColumnEnum(ref colName);
                    compCritRec.CriteriaType = criteriaType;
                    compCritRec.ColumnEnum = colEnum;
                    
                    if (colEnum < Act.Devices.Conduit.Config.Record.OpportunityRecord.NumDateCriteriaFields && colEnum != -1)
                    {
                        string fixedString = compCritRec.ValueString1;
                        ReFormatCriteriaDate(ref fixedString);
                        compCritRec.ValueString1 = fixedString;
                    }
                    break;                
                default:
                    compCritRec.CriteriaType = criteriaType;
                    compCritRec.ColumnEnum = -1;
                    break;
            }
            
            if (maps.CompanyCriteria.Contains (compCritRec.CompanyQueryID))
            {
                maps.CompanyCriteria.Remove(compCritRec.CompanyQueryID);
            }            
            if (currentAction != EntityAction.Delete)
            {
                maps.CompanyCriteria.Add(compCritRec.CompanyQueryID, compCritRec);
            }
        }
        
        protected void HandleActivityTypeFromAPI()
        {
            // The action is not checked, so every call adds, including deletes.
            ActivityTypeRecord actRec = (ActivityTypeRecord)currentRecord;
            // Hashtable.Add throws if the same type GUID arrives twice.
            maps.ActivityTypeData.Add(actRec.ACTIVITYTYPEGUID, actRec);
        }

        protected void HandleActivityPriorityFromAPI()
        {
            ActivityPriorityRecord actPriority = (ActivityPriorityRecord)currentRecord;
            // A repeated GUID replaces the stored priority.
            if (!maps.ActivityPriorityData.Contains(actPriority.ACTIVITYPRIORITYGUID))
            {
                maps.ActivityPriorityData.Add(actPriority.ACTIVITYPRIORITYGUID, actPriority);
            }
            else
            {
                maps.ActivityPriorityData[actPriority.ACTIVITYPRIORITYGUID] = actPriority;
            }
        }
        
        protected void HandlePickListFromAPI()
        {
            PickListRecord listRec = (PickListRecord)currentRecord;
            // Only pick lists named in PickListsNeeded are kept. Their device database index is
            // carried on to their items.
            if (PickListsNeeded.Contains(listRec.Name))
            {
                listRec.AFPDBIndex = (int)PickListsNeeded[listRec.Name];
                // Add throws if a second pick list with the same PickListID arrives.
                maps.PickListData.Add(listRec.PickListID, listRec);
            }
        }
        
        protected void HandlePickListItemFromAPI()
        {
            PickListItemRecord pickRec = (PickListItemRecord)currentRecord;
            // Pick lists must arrive before their items, because an item whose list is not in
            // PickListData is dropped. Kept items carry the list's AFPDBIndex for UpdatePickLists.
            if (maps.PickListData.Contains(pickRec.PickListID))
            {
                PickListRecord listRec = (PickListRecord)maps.PickListData[pickRec.PickListID];
                pickRec.AFPDBIndex = listRec.AFPDBIndex;
                maps.PickListItemList.Add(pickRec);
            }
        }

        void UpdateGroups()
        {   
            currentFunction = "UpdateGroups";
            // needsHead makes the log header go out once across all groups.
            bool needsHead = true;
            currentDBID = DBType.GROUP;

            GenericPalmDatabaseOpen();
            // For each modified group, GroupData is scanned for the matching key. ct restarts at 0
            // for each group, so the progress count shows 1 each time.
            foreach (DictionaryEntry de in maps.ModifiedGroups)
            {
                Guid groupID = (Guid)de.Key;
                int ct = 0;
                // For each modified group, the whole GroupData table is scanned for its key.
                IDictionaryEnumerator hashEnum = maps.GroupData.GetEnumerator();
                while (hashEnum.MoveNext())
                {
                    Guid tempGuid = (Guid)hashEnum.Entry.Key;
                    if (tempGuid == groupID)
                    {
                        GroupRecord groupRec = (GroupRecord)maps.GroupData[tempGuid];
                        if (maps.GroupContacts.ContainsKey(tempGuid))
                        {
                            // The static list from GroupContacts replaces the record's list when
                            // there is one.
                            groupRec.GroupStaticContacts = (ArrayList)maps.GroupContacts[tempGuid];
                        }                  
                        
                        ArrayList criteriaArray = new ArrayList();
                        foreach (DictionaryEntry de2 in maps.GroupCriteria)
                        {
                            if (!((Guid)de2.Key == Guid.Empty) && 
                                    de2.Value != null && 
                                    de2.Value.GetType() == typeof(GroupCriteriaRecord)
                                    )
                            {
                                GroupCriteriaRecord gcRec = (GroupCriteriaRecord)de2.Value;
                                // Only criteria whose GroupID is this group are collected.
                                if (gcRec.GroupID == tempGuid)
                                {
                                    criteriaArray.Add(gcRec);
                                }
                            }                            
                        }
                            
                        // Dynamic membership is rebuilt from the group's criteria in sorter order,
                        // and entries with an empty key or another record type are skipped.
                        groupRec.DynamicMembership.Clear();
                        GroupCriteriaSorter sorter = new GroupCriteriaSorter();
                        criteriaArray.Sort(sorter);
                        foreach (GroupCriteriaRecord gcRec in criteriaArray)
                        {
                            groupRec.DynamicMembership.Add(gcRec.GroupQueryID);
                        }

                        groupRec.WriteDummy = false;
                        palmSync.RecordWrite(groupRec);

                        ct++;
                        string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                        progress(progStr);
                        if (WriteLog)
                        {
                            if (srFromAPI[(int)currentDBID] == null)
                            {
                                srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                            }
                            if (needsHead)
                            {
                                needsHead = false;
                                groupRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                            }
                            groupRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                        }
                    }
                }                
            }

            if (WriteLog)
            {
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }
            palmSync.DatabaseClose();
        }
        
        void UpdateCompanys()
        {   
            currentFunction = "UpdateCompanys";
            bool needsHead = true;
            // Follows the same pattern as UpdateGroups, using CompanyStaticContacts and
            // CompanyCriteria.
            currentDBID = DBType.COMPANY;

            GenericPalmDatabaseOpen();
            foreach (DictionaryEntry de in maps.ModifiedCompanies)
            {
                Guid compID = (Guid)de.Key;
                int ct = 0;
                IDictionaryEnumerator hashEnum = maps.CompanyData.GetEnumerator();
                while (hashEnum.MoveNext())
                {
                    Guid tempGuid = (Guid)hashEnum.Entry.Key;
                    if (tempGuid == compID)
                    {
                        CompanyRecord compRec = (CompanyRecord)maps.CompanyData[tempGuid];
                        if (maps.CompanyStaticContacts.ContainsKey(tempGuid))
                        {
                            compRec.CompanyStaticContacts = (ArrayList)maps.CompanyStaticContacts[tempGuid];
                        }
                        ArrayList criteriaArray = new ArrayList();
                        foreach (DictionaryEntry de2 in maps.CompanyCriteria)
                        {
                            if (!((Guid)de2.Key == Guid.Empty) && 
                                    de2.Value != null && 
                                    de2.Value.GetType() == typeof(CompanyCriteriaRecord)
                                    )
                            {
                                CompanyCriteriaRecord compCritRec = (CompanyCriteriaRecord)de2.Value;
                                if (compCritRec.CompanyID == tempGuid)
                                {
                                    criteriaArray.Add(compCritRec);
                                }
                            }                            
                        }
                        // DynamicMembership is emptied and refilled with query IDs in
                        // CompanyCriteriaSorter order.
                        compRec.DynamicMembership.Clear();
                        CompanyCriteriaSorter sorter = new CompanyCriteriaSorter();
                        criteriaArray.Sort(sorter);
                        foreach (CompanyCriteriaRecord compCritRec in criteriaArray)
                        {
                            compRec.DynamicMembership.Add(compCritRec.CompanyQueryID);
                        }

                        compRec.WriteDummy = false;
                        palmSync.RecordWrite(compRec);

                        ct++;
                        string progStr = string.Format(GetString("ToHH"), palmSync.DBNameGet(), ct);
                        progress(progStr);
                        if (WriteLog)
                        {
                            if (srFromAPI[(int)currentDBID] == null)
                            {
                                srFromAPI[(int)currentDBID] = new System.IO.StreamWriter(rProps.m_PathName + palmSync.DBNameGet() + "ToHH.log");
                            }
                            if (needsHead)
                            {
                                needsHead = false;
                                compRec.LogWriteHeader(ref srFromAPI[(int)currentDBID]);
                            }
                            compRec.LogWriteRecord(ref srFromAPI[(int)currentDBID]);
                        }
                    }
                }                
            }
            if (WriteLog)
            {
                if (srFromAPI[(int)currentDBID] != null)
                {
                    srFromAPI[(int)currentDBID].Close();
                }
            }
            palmSync.DatabaseClose();
        }
        
        /// <summary>
        /// Registers a secondary contact. If it already has a primary, that primary is forced to be
        /// rewritten and the secondary is queued in its pending list.
        /// </summary>
        void ProcessForceModifiedSecContactAdd(ref ContactRecord contactRec)
        {
            if (!maps.SecondaryContactContact.ContainsKey(contactRec.ActRecordID))
            {
                // An unknown secondary is stored with an empty primary. The primary is filled in
                // later, when a contact listing it arrives.
                maps.SecondaryContactContact.Add(contactRec.ActRecordID, Guid.Empty);
            }
            else
            {
                // Example: secondary S is stored with primary P. P goes into
                // ForceModifiedContacts, and S goes into P's list in
                // ForceModifiedSecondaryContacts, which AddNewSecondaryContacts later merges into
                // P's secondary IDs.
                Guid priContactId = (Guid)maps.SecondaryContactContact[contactRec.ActRecordID];
                if (priContactId != Guid.Empty)
                {
                    if (!maps.ForceModifiedContacts.Contains(priContactId))
                    {
                        maps.ForceModifiedContacts.Add(priContactId, null);
                    }
                    if (maps.ForceModifiedSecondaryContacts.Contains(priContactId))
                    {
                        ArrayList secContactIdArray = (ArrayList)maps.ForceModifiedSecondaryContacts[priContactId];

                        // Duplicates are not added to the pending list.
                        if (!secContactIdArray.Contains(contactRec.ActRecordID))
                        {
                            secContactIdArray.Add(contactRec.ActRecordID);
                        }
                    }
                    else
                    {
                        ArrayList secContactIdArray = new ArrayList();
                        secContactIdArray.Add(contactRec.ActRecordID);
                        maps.ForceModifiedSecondaryContacts.Add(priContactId, secContactIdArray);
                    }
                }
            }
        }

        /// <summary>
        /// Merges the secondaries queued for this primary into its SECONDARYCONTACTIDS, skipping
        /// IDs that are already there. UpdateChangedContacts calls it before removing orphans.
        /// </summary>
        void AddNewSecondaryContacts(ref ContactRecord contactRec)
        {
            if (maps.ForceModifiedSecondaryContacts.Contains(contactRec.ActRecordID))
            {
                ArrayList secConIdArray = (ArrayList)maps.ForceModifiedSecondaryContacts[contactRec.ActRecordID];
                foreach (Guid newID in secConIdArray)
                {
                    if (!contactRec.SECONDARYCONTACTIDS.Contains(newID))
                    {
                        contactRec.SECONDARYCONTACTIDS.Add(newID);
                    }
                }
            }
        }

        /// <summary>
        /// Drops secondary IDs that have no contact in ContactData. i is stepped back so the
        /// element moved into slot i is still checked.
        /// </summary>
        void RemoveOrphanSecondaryContacts(ref ContactRecord contactRec)
        {
            if (contactRec.SECONDARYCONTACTIDS.Count > 0)
            {
                for (int i = 0; i < contactRec.SECONDARYCONTACTIDS.Count; i++)
                {
                    Guid sID = (Guid)contactRec.SECONDARYCONTACTIDS[i];
                    // A secondary ID missing from ContactData gives null and is removed.
                    ContactRecord secContact = (ContactRecord)(maps.ContactData[sID]);
                    if (null == secContact)
                    {
                        contactRec.SECONDARYCONTACTIDS.Remove(sID);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a contact column name, which must match in upper case exactly, to its device
        /// criteria column number. Values 0 to 7 are date columns, and -1 means the column is not
        /// mapped.
        /// </summary>
        int GetContactCriteriaColumnEnum(ref string colName)
        {
            // colName is passed by ref but is not changed here.
            int colNameEnum = -1;
            switch (colName)
            {
                case "BIRTHDATE":
                    colNameEnum =  0;
                    break;
                case "CREATEDATE":
                    colNameEnum =  1;
                    break;
                case "EDITDATE":
                    colNameEnum =  2;
                    break;
                case "LASTATTEMPTDATE":
                    colNameEnum =  3;
                    break;
                case "LASTEMAILDATE":
                    colNameEnum =  4;
                    break;
                case "LASTLETTERDATE":
                    colNameEnum =  5;
                    break;
                case "LASTMEETDATE":
                    colNameEnum =  6;
                    break;
                case "LASTREACHDATE":
                    colNameEnum =  7;
                    break;
                // The values are not contiguous: 22 to 28, 112 to 121 and 123 are never returned.
                case "ALTERNATE_PHONE_COUNTRYCODE":
                    colNameEnum =  8;
                    break;
                case "BUSINESS_PHONE_COUNTRYCODE":
                    colNameEnum =  9;
                    break;
                case "FAX_PHONE_COUNTRYCODE":
                    colNameEnum =  10;
                    break;
                case "HOME_PHONE_COUNTRYCODE":
                    colNameEnum =  11;
                    break;
                case "MOBILE_PHONE_COUNTRYCODE":
                    colNameEnum =  12;
                    break;
                case "PAGER_PHONE_COUNTRYCODE":
                    colNameEnum =  13;
                    break;
                case "TYPENUM":
                    colNameEnum =  14;
                    break;
                case "CREATEUSERID":
                    colNameEnum =  15;
                    break;
                case "MANAGEUSERID":
                    colNameEnum =  16;
                    break;
                case "COMPANYID":
                    colNameEnum =  17;
                    break;
                case "SOURCEID":
                    colNameEnum =  18;
                    break;
                case "ISIMPORTED":
                    colNameEnum =  19;
                    break;
                case "ISLIMITEDACCESS":
                    colNameEnum =  20;
                    break;
                case "ISPRIVATE":
                    colNameEnum =  21;
                    break;
                case "SECONDARYCONTACTIDS":
                    colNameEnum =  29;
                    break;
                case "ACTNOTESAGGREGATE":
                    colNameEnum =  30;
                    break;
                case "ACCESS_LEVEL":
                    colNameEnum =  31;
                    break;
                case "ALTERNATE_PHONE_NAME":
                    colNameEnum =  32;
                    break;
                case "ALTERNATE_PHONE":
                    colNameEnum =  33;
                    break;
                case "ALTERNATE_PHONE_NUMBERVALUE":
                    colNameEnum =  34;
                    break;
                case "ALTERNATE_PHONE_PHONEMASK":
                    colNameEnum =  35;
                    break;
                case "ALTERNATE_SUFFIX":
                    colNameEnum =  36;
                    break;
                case "BUSINESS_CITY":
                    colNameEnum =  37;
                    break;
                case "BUSINESS_COUNTRYNAME":
                    colNameEnum =  38;
                    break;
                case "BUSINESS_EMAIL":
                    colNameEnum =  39;
                    break;
                case "BUSINESS_LINE1":
                    colNameEnum =  40;
                    break;
                case "BUSINESS_LINE2":
                    colNameEnum =  41;
                    break;
                case "BUSINESS_LINE3":
                    colNameEnum =  42;
                    break;
                case "BUSINESS_PHONE_NAME":
                    colNameEnum =  43;
                    break;
                case "BUSINESS_PHONE":
                    colNameEnum =  44;
                    break;
                case "BUSINESS_PHONE_NUMBERVALUE":
                    colNameEnum =  45;
                    break;
                case "BUSINESS_PHONE_PHONEMASK":
                    colNameEnum =  46;
                    break;
                case "BUSINESS_POSTALCODE":
                    colNameEnum =  47;
                    break;
                case "BUSINESS_STATE":
                    colNameEnum =  48;
                    break;
                case "BUSINESS_SUFFIX":
                    colNameEnum =  49;
                    break;
                case "CATEGORY":
                    colNameEnum =  50;
                    break;
                case "COMPANYNAME":
                    colNameEnum =  51;
                    break;
                case "CONTACTWEBADDRESS":
                    colNameEnum =  52;
                    break;
                case "CREATEUSERNAME":
                    colNameEnum =  53;
                    break;
                case "DEPARTMENT":
                    colNameEnum =  54;
                    break;
                case "EDITUSERNAME":
                    colNameEnum =  55;
                    break;
                case "FAX_PHONE_NAME":
                    colNameEnum =  56;
                    break;
                case "FAX_PHONE":
                    colNameEnum =  57;
                    break;
                case "FAX_PHONE_NUMBERVALUE":
                    colNameEnum =  58;
                    break;
                case "FAX_PHONE_PHONEMASK":
                    colNameEnum =  59;
                    break;
                case "FAX_SUFFIX":
                    colNameEnum =  60;
                    break;
                case "FIRSTNAME":
                    colNameEnum =  61;
                    break;
                case "FULLNAME":
                    colNameEnum =  62;
                    break;
                case "HOME_CITY":
                    colNameEnum =  63;
                    break;
                case "HOME_COUNTRYNAME":
                    colNameEnum =  64;
                    break;
                case "HOME_LINE1":
                    colNameEnum =  65;
                    break;
                case "HOME_LINE2":
                    colNameEnum =  66;
                    break;
                case "HOME_LINE3":
                    colNameEnum =  67;
                    break;
                case "HOME_PHONE_NAME":
                    colNameEnum =  68;
                    break;
                case "HOME_PHONE":
                    colNameEnum =  69;
                    break;
                case "HOME_PHONE_NUMBERVALUE":
                    colNameEnum =  70;
                    break;
                case "HOME_PHONE_PHONEMASK":
                    colNameEnum =  71;
                    break;
                case "HOME_POSTALCODE":
                    colNameEnum =  72;
                    break;
                case "HOME_STATE":
                    colNameEnum =  73;
                    break;
                case "HOME_SUFFIX":
                    colNameEnum =  74;
                    break;
                case "INSTANTMSGID":
                    colNameEnum =  75;
                    break;
                case "JOBTITLE":
                    colNameEnum =  76;
                    break;
                case "LASTNAME":
                    colNameEnum =  77;
                    break;
                case "LASTRESULTS":
                    colNameEnum =  78;
                    break;
                case "MANAGERUSERNAME":
                    colNameEnum =  79;
                    break;
                case "MIDDLENAME":
                    colNameEnum =  80;
                    break;
                case "MOBILE_PHONE_NAME":
                    colNameEnum =  81;
                    break;
                case "MOBILE_PHONE":
                    colNameEnum =  82;
                    break;
                case "MOBILE_PHONE_NUMBERVALUE":
                    colNameEnum =  83;
                    break;
                case "MOBILE_PHONE_PHONEMASK":
                    colNameEnum =  84;
                    break;
                case "MOBILE_SUFFIX":
                    colNameEnum =  85;
                    break;
                case "NAMEPREFIX":
                    colNameEnum =  86;
                    break;
                case "NAMESUFFIX":
                    colNameEnum =  87;
                    break;
                case "PAGER_PHONE_NAME":
                    colNameEnum =  88;
                    break;
                case "PAGER_PHONE":
                    colNameEnum =  89;
                    break;
                case "PAGER_PHONE_NUMBERVALUE":
                    colNameEnum =  90;
                    break;
                case "PAGER_PHONE_PHONEMASK":
                    colNameEnum =  91;
                    break;
                case "PAGER_SUFFIX":
                    colNameEnum =  92;
                    break;
                case "PERSONAL_EMAIL":
                    colNameEnum =  93;
                    break;
                case "REFERREDBY":
                    colNameEnum =  94;
                    break;
                case "SALUTATION":
                    colNameEnum =  95;
                    break;
                case "SPOUSENAME":
                    colNameEnum =  96;
                    break;
                case "DEVUSER1":
                    colNameEnum =  97;
                    break;
                case "DEVUSER10":
                    colNameEnum =  98;
                    break;
                case "DEVUSER11":
                    colNameEnum =  99;
                    break;
                case "DEVUSER12":
                    colNameEnum =  100;
                    break;
                case "DEVUSER13":
                    colNameEnum =  101;
                    break;
                case "DEVUSER14":
                    colNameEnum =  102;
                    break;
                case "DEVUSER15":
                    colNameEnum =  103;
                    break;
                case "DEVUSER2":
                    colNameEnum =  104;
                    break;
                case "DEVUSER3":
                    colNameEnum =  105;
                    break;
                case "DEVUSER4":
                    colNameEnum =  106;
                    break;
                case "DEVUSER5":
                    colNameEnum =  107;
                    break;
                case "DEVUSER6":
                    colNameEnum =  108;
                    break;
                case "DEVUSER7":
                    colNameEnum =  109;
                    break;
                case "DEVUSER8":
                    colNameEnum =  110;
                    break;
                case "DEVUSER9":
                    colNameEnum =  111;
                    break;
                case "CONTACTID":
                    colNameEnum =  122;
                    break;
                case "ANY_LINE1":
                    colNameEnum =  124;
                    break;
                case "ANY_LINE2":
                    colNameEnum =  125;
                    break;
                case "ANY_LINE3":
                    colNameEnum =  126;
                    break;
                case "ANY_CITY":
                    colNameEnum =  127;
                    break;
                case "ANY_COUNTRYNAME":
                    colNameEnum =  128;
                    break;
                case "ANY_ADDRESS":
                    colNameEnum =  129;
                    break;
                case "ANY_SUFFIX":
                    colNameEnum =  130;
                    break;
                case "ANY_NUMBERDISPLAY":
                    colNameEnum =  131;
                    break;
                case "ANY_STATE":
                    colNameEnum =  132;
                    break;
                case "ANY_POSTALCODE":
                    colNameEnum =  133;
                    break;
                default:
                    colNameEnum = -1;
                    break;
            }

            return colNameEnum;
        }

        /// <summary>
        /// Matching is case-insensitive because the name is lowered first. Values 0 to 4 are the
        /// date columns.
        /// </summary>
        int GetOpportunityCriteriaColumnEnum(ref string colName)
        {
            int colNameEnum = -1;
            // ToLower uses the current culture.
            string lowerColName = colName.ToLower();
            switch (lowerColName)
            {
                case "actualclosedate":
                    colNameEnum = 0;
                    break;
                case "createdate":
                    colNameEnum = 1;
                    break;
                case "editdate":
                    colNameEnum = 2;
                    break;
                case "estimatedclosedate":
                    colNameEnum = 3;
                    break;
                case "opendate":
                    colNameEnum = 4;
                    break;
                case "actualamt":
                    colNameEnum = 5;
                    break;
                case "daysopen":
                    colNameEnum = 6;
                    break;
                case "grossmargin":
                    colNameEnum = 7;
                    break;
                case "probability":
                    colNameEnum = 8;
                    break;
                case "producttotal":
                    colNameEnum = 9;
                    break;
                case "statusnum":
                    colNameEnum = 10;
                    break;
                case "totalextendedamt":
                    colNameEnum = 11;
                    break;
                case "weightedamt":
                    colNameEnum = 12;
                    break;
                case "weightedtotal":
                    colNameEnum = 13;
                    break;
                case "createuserid":
                    colNameEnum = 14;
                    break;
                case "manageuserid":
                    colNameEnum = 15;
                    break;
                // 16 and 22 to 27 are never returned.
                case "processid":
                    colNameEnum = 17;
                    break;
                case "stageid":
                    colNameEnum = 18;
                    break;
                case "isprivate":
                    colNameEnum = 19;
                    break;
                case "dummy":
                    colNameEnum = 20;
                    break;
                case "isfollowup":
                    colNameEnum = 21;
                    break;
                case "associates":
                    colNameEnum = 28;
                    break;
                case "company":
                    colNameEnum = 29;
                    break;
                case "competitor":
                    colNameEnum = 30;
                    break;
                case "contact":
                    colNameEnum = 31;
                    break;
                case "createusername":
                    colNameEnum = 32;
                    break;
                case "details":
                    colNameEnum = 33;
                    break;
                case "manager":
                    colNameEnum = 34;
                    break;
                case "manageusername":
                    colNameEnum = 35;
                    break;
                case "name":
                    colNameEnum = 36;
                    break;
                case "processname":
                    colNameEnum = 37;
                    break;
                case "productnames":
                    colNameEnum = 38;
                    break;
                case "reason":
                    colNameEnum = 39;
                    break;
                case "source":
                    colNameEnum = 40;
                    break;
                case "stage":
                    colNameEnum = 41;
                    break;
                case "status":
                    colNameEnum = 42;
                    break;
                case "user1":
                    colNameEnum = 43;
                    break;
                case "user2":
                    colNameEnum = 44;
                    break;
                case "user3":
                    colNameEnum = 45;
                    break;
                case "user4":
                    colNameEnum = 46;
                    break;
                case "user5":
                    colNameEnum = 47;
                    break;
                case "user6":
                    colNameEnum = 48;
                    break;
                case "user7":
                    colNameEnum = 49;
                    break;
                case "user8":
                    colNameEnum = 50;
                    break;
                case "opportunityid":
                    colNameEnum = 51;
                    break;
                default:
                    colNameEnum = -1;
                    break;
            }

            return colNameEnum;
        }

        /// <summary>
        /// Maps an opportunity product column name, in any letter case, to its device column
        /// number, or to -1 when it is not mapped.
        /// </summary>
        int GetOpportunityProductCriteriaColumnEnum(ref string colName)
        {
            int colNameEnum = -1;
            string lowerColName = colName.ToLower();
            switch (lowerColName)
            {
                case "createdate":
                    colNameEnum = 0;
                    break;
                case "createuserid":
                    colNameEnum = 1;
                    break;
                case "editdate":
                    colNameEnum = 2;
                    break;
                case "adjustedprice":
                    colNameEnum = 3;
                    break;
                case "cost":
                    colNameEnum = 4;
                    break;
                case "discounttypenum":
                    colNameEnum = 5;
                    break;
                case "discount":
                    colNameEnum = 6;
                    break;
                case "discountprice":
                    colNameEnum = 7;
                    break;
                case "extendedamt":
                    colNameEnum = 8;
                    break;
                case "price":
                    colNameEnum = 9;
                    break;
                case "quantity":
                    colNameEnum = 10;
                    break;
                case "subtotal":
                    colNameEnum = 11;
                    break;
                case "unitcost":
                    colNameEnum = 12;
                    break;
                case "unitdiscount":
                    colNameEnum = 13;
                    break;
                case "unitprice":
                    colNameEnum = 14;
                    break;
                case "opportunityid":
                    colNameEnum = 15;
                    break;
                case "productid":
                    colNameEnum = 16;
                    break;
                // Both names map to 17.
                case "productcode":
                case "itemnumber":
                    colNameEnum = 17;
                    break;
                case "name":
                    colNameEnum = 18;
                    break;
                case "opportunity_productid":
                    colNameEnum = 19;
                    break;
                default:
                    colNameEnum = -1;
                    break;
            }

            return colNameEnum;
        }

        /// <summary>
        /// Keeps the latest device change time for each entity and field. An older stamp never
        /// replaces a newer one.
        /// </summary>
        void UpdateConflictCheckingMap(Guid EntityID, int iFieldID, DateTime dtUpdateStamp)
        {
            // tempMap is filled first, so it can be stored as it is for an entity seen for the
            // first time.
            Hashtable tempMap = new Hashtable();
            tempMap.Add(iFieldID, dtUpdateStamp);

            if (!maps.ConflictChecking.Contains(EntityID))
            {
                maps.ConflictChecking.Add(EntityID, tempMap);
            }
            else
            {
                // For a known entity, the stored field table is updated in place.
                tempMap = (Hashtable)maps.ConflictChecking[EntityID];
                if (!tempMap.Contains(iFieldID))
                {
                    tempMap.Add(iFieldID, dtUpdateStamp);
                }
                else
                {
                    DateTime storedDate = (DateTime)tempMap[iFieldID];
                    // Example: with 10:00 stored, a stamp of 09:59 is ignored and a stamp of 10:01
                    // replaces it.
                    if (dtUpdateStamp > storedDate)
                    {
                        tempMap[iFieldID] = dtUpdateStamp;
                    }
                }
                maps.ConflictChecking[EntityID] = tempMap;
            }
        }

        /// <summary>
        /// A value that parses as a date is rewritten as a short date in the invariant culture.
        /// Empty values and values that do not parse are left unchanged.
        /// </summary>
        private void ReFormatCriteriaDate(ref string strValue)
        {
            DateTime date = new DateTime();

            bool bIsDateTime = true;
            
            if (strValue == null || strValue == "")
            {
                return;
            }

            try
            {
                // Convert.ToDateTime uses the current culture. Only FormatException is caught, so
                // other exceptions reach the caller.
                date = Convert.ToDateTime(strValue);
            }
            catch (FormatException)
            {
                bIsDateTime = false;
            }                        

            if (bIsDateTime)
            {   
                // A culture with an empty name is the invariant culture, whose short date pattern
                // is MM/dd/yyyy.
                IFormatProvider culture = new System.Globalization.CultureInfo("");                    
                strValue = date.ToString("d", culture);               
            }
        }
    }
}
