/*
 * Stores and reads LMO events, pinned items, notes, users and documents for a WCF service by
 * calling named stored procedures through Enterprise Library's Database abstraction. Each
 * operation creates a Database from configuration, builds a stored-procedure command, binds an
 * output parameter named by resultOutput plus input parameters, runs it, and reads the output
 * value back. Write operations turn a SqlException from execution into -1 and otherwise return the
 * parsed output, while read operations let exceptions propagate. Read operations fill a DataSet,
 * map the columns of its first table by position into model objects, and report a total through a
 * ref count. TouchLmoDocumentOrEmail and PinItemForUserDocument call AddLmoUser and
 * AddLmoDocumentOrEmail before their main procedure, and InsertEvents and DeleteEvents loop over
 * their single-item methods. One shared instance is created lazily under a lock on syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Data.SqlServerCe;
using System.Data;

namespace Telbeno.Lmo.UsaService
{
    using System.Data.SqlClient;

    using Microsoft.Practices.EnterpriseLibrary.Data;

    /// <summary>
    /// InstanceContextMode.Single makes WCF route every call to one object, so the class keeps no
    /// per-call fields; each method holds its command and DataSet in locals only.
    /// IncludeExceptionDetailInFaults sends exception details to clients inside the fault, which
    /// matters because read methods let database and parse exceptions escape.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class UsaServerDataService : IUserStorageService
    {
        /// <summary>
        /// Name of the output parameter that every method binds and then reads after execution.
        /// Each stored procedure called here must declare an output parameter with this name, so
        /// renaming it changes the contract with all of them at once.
        /// </summary>
        public const string resultOutput = "Result";

        /// <summary>
        /// Marked volatile so that a thread taking the unlocked check in Instance sees a fully
        /// constructed object once another thread has assigned it.
        /// </summary>
        static volatile UsaServerDataService instance;

        /// <summary>
        /// Private so that Instance is the only way to obtain the object.
        /// </summary>
        private UsaServerDataService() { }

        /// <summary>
        /// Lazily creates the single instance with double-checked locking on syncRoot. Static field
        /// initializers run before the getter first reads a static field, so syncRoot is already
        /// set even though it is declared at the end of the class.
        /// </summary>
        public static UsaServerDataService Instance
        {
            get
            {
                // Unlocked check so that calls after creation skip the lock entirely.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited; without it two objects could be
                        // built.
                        if (instance == null)
                        {
                            instance = new UsaServerDataService();
                        }
                    }
                }
                
                return instance;
            }
        }

        /// <summary>
        /// Inserts a given LMO Event.
        /// </summary>
        /// <param name="lmoEvent">the LmoEvent to insert.</param>
        /// <returns>An int value indicating the success of the insert operation.</returns>
        private int InsertEvent(LmoEvent lmoEvent)
        {
            // An event whose EventID equals its ParentEventID, compared case-insensitively with
            // invariant culture, is not stored and reports 0, the same value a normal success from
            // InsertEvents yields. For example, EventID "ab1" with ParentEventID "AB1" is skipped.
            if (lmoEvent != null &&
                lmoEvent.EventID.Equals(lmoEvent.ParentEventID, StringComparison.InvariantCultureIgnoreCase))
            {
                return 0;
            }

            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            // Stored procedure that receives every event field below and reports its outcome
            // through the output parameter.
            string sp = "spInsertEventForALmoDocument";

            // The parameterless overload picks the default database named in configuration;
            // configuration errors surface here as exceptions, not as -1.
            db = DatabaseFactory.CreateDatabase();
            // The using block disposes the command on every exit, including the early return of -1
            // from the catch below.
            using (cmd = db.GetStoredProcCommand(sp))
            {
                // Int32 output sized 4 bytes; the procedure writes its status code here.
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "EventID", DbType.String, lmoEvent.EventID);
                db.AddInParameter(cmd, "ParentEventID", DbType.String, lmoEvent.ParentEventID);
                db.AddInParameter(cmd, "EventDateTime", DbType.DateTime, lmoEvent.EventDateTime);
                db.AddInParameter(cmd, "EventByUser", DbType.String, lmoEvent.EventUser);
                db.AddInParameter(cmd, "EventForDocument", DbType.String, lmoEvent.EventDocument);
                db.AddInParameter(cmd, "EventAction", DbType.String, lmoEvent.EventAction);
                db.AddInParameter(cmd, "EventActionParameter", DbType.String, lmoEvent.EventActionParameter);
                // The procedure parameter EventActionType is fed from EventActionParameterType, so
                // the two names differ on each side of the call.
                db.AddInParameter(cmd, "EventActionType", DbType.String, lmoEvent.EventActionParameterType);
                db.AddInParameter(cmd, "Citation", DbType.String, lmoEvent.EventCitation);
                db.AddInParameter(cmd, "CitationCaption", DbType.String, lmoEvent.EventCitationCaption);
                db.AddInParameter(cmd, "CitationUrl", DbType.String, lmoEvent.EventCitationUrl);
                db.AddInParameter(cmd, "Signal", DbType.String, lmoEvent.EventSignal);
                db.AddInParameter(cmd, "EventTag", DbType.String, lmoEvent.EventTag);
                db.AddInParameter(cmd, "EventText", DbType.String, lmoEvent.EventText);
                db.AddInParameter(cmd, "EventPin", DbType.String, lmoEvent.EventPin);

                // Only SqlException is converted to -1; any other exception from execution leaves
                // the method.
                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                // Read after execution because output values are only filled once the command has
                // run. If the procedure leaves it NULL, DBNull's ToString yields an empty string
                // and int.Parse throws a FormatException.
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Gets the init event for a given LMO document.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="docId">The ID of the LMO document.</param>
        /// <returns>The xssmpp init event to raise in response to the LMO document open.</returns>
        public string GetInitEventForLmoDocument(bool localUsa, string userId, string docId)
        {
            // Builds the init event string for a document open from the procedure's string output
            // rather than from its rows.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetInitEventForALmoDocument";
            string result = string.Empty;

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                // String output of up to 200 characters; a longer value from the procedure does
                // not fit this parameter size.
                db.AddOutParameter(cmd, resultOutput, DbType.String, 200);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "LmoDocumentId", DbType.String, docId);

                // ExecuteDataSet runs the procedure, but its rows are never read; only the output
                // value below is used.
                ds = db.ExecuteDataSet(cmd);
                // When the procedure sets no value the output is DBNull, whose ToString is an
                // empty string, so callers receive "" rather than null.
                result = db.GetParameterValue(cmd, resultOutput).ToString();
            }

            // The DataSet is disposed after the command's using block has ended; it is no longer
            // needed once the output has been read.
            if (ds != null)
                ds.Dispose();

            return result;
        }

        /// <summary>
        /// Loads all LMO events for a given LMO document.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="pageSize">The page size value.</param>
        /// <param name="pageNum">The page number value.</param>
        /// <param name="count">The total item count.</param>
        /// <param name="filter">The filter to apply for the item search.</param>
        /// <param name="documentId">The ID of the LMO document.</param>
        /// <returns>The set of LMO events for the document order by asc based on the event date.</returns>
        public List<LmoEvent> GetEvents(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count, string filter)
        {
            // Returns one page of events for a user and document and writes the total match count
            // into count.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetEvents";
            List<LmoEvent> events = new List<LmoEvent>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                // The Int32 output carries the total number of matching events, not just the size
                // of this page, so callers can compute page counts.
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "LmoDocumentId", DbType.String, documentId);
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                // PageSize and PageNumber are passed straight through; how pages are numbered and
                // how zero or negative values behave is decided by the procedure.
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);
            
                ds = db.ExecuteDataSet(cmd);
                // count is assigned only after the procedure succeeds; if execution throws, the
                // caller's count keeps its previous value.
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            // Requires the procedure to return at least one result set; an empty first table
            // yields an empty list.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoEvent evt = new LmoEvent();

                // Columns are read by position starting at 1, so column 0 is ignored. The order of
                // columns 1 to 17 must match the procedure's select list exactly; inserting a
                // column shifts every later field.
                evt.EventID = row[1].ToString().Trim();
                evt.ParentEventID = row[2].ToString().Trim();
                // DateTime.Parse uses the current culture and throws on an empty or NULL value, so
                // every row must have an event date.
                evt.EventDateTime = DateTime.Parse(row[3].ToString().Trim());
                evt.EventUser = row[4].ToString().Trim();
                evt.EventDocument = row[5].ToString().Trim();
                evt.EventAction = row[6].ToString().Trim();
                evt.EventActionParameter = row[7].ToString().Trim();
                evt.EventActionParameterType = row[8].ToString().Trim();
                evt.EventCitation = row[9].ToString().Trim();
                evt.EventCitationCaption = row[10].ToString().Trim();
                evt.EventCitationUrl = row[11].ToString().Trim();
                evt.EventSignal = row[12].ToString().Trim();
                evt.EventTag = row[13].ToString().Trim();
                evt.EventText = row[14].ToString().Trim();
                evt.EventPin = row[15].ToString().Trim();
                evt.EventNote = row[16].ToString().Trim();
                evt.EventSignalID = row[17].ToString().Trim();

                events.Add(evt);
            }

            if (ds != null)
                ds.Dispose();

            return events;
        }

        /// <summary>
        /// Same paging contract and column layout as GetEvents but backed by spGetActiveEvents; the
        /// two mappings must be kept in step if the event columns change.
        /// </summary>
        public List<LmoEvent> GetActiveEvents(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count, string filter)
        {
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetActiveEvents";
            List<LmoEvent> events = new List<LmoEvent>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "LmoDocumentId", DbType.String, documentId);
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);
            
                ds = db.ExecuteDataSet(cmd);
                // As in GetEvents, the output holds the total number of matches, while the DataSet
                // holds only the requested page.
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoEvent evt = new LmoEvent();

                // Column 0 is skipped here as well, and fields are assigned in the same positional
                // order as GetEvents.
                evt.EventID = row[1].ToString().Trim();
                evt.ParentEventID = row[2].ToString().Trim();
                evt.EventDateTime = DateTime.Parse(row[3].ToString().Trim());
                evt.EventUser = row[4].ToString().Trim();
                evt.EventDocument = row[5].ToString().Trim();
                evt.EventAction = row[6].ToString().Trim();
                evt.EventActionParameter = row[7].ToString().Trim();
                evt.EventActionParameterType = row[8].ToString().Trim();
                evt.EventCitation = row[9].ToString().Trim();
                evt.EventCitationCaption = row[10].ToString().Trim();
                evt.EventCitationUrl = row[11].ToString().Trim();
                evt.EventSignal = row[12].ToString().Trim();
                evt.EventTag = row[13].ToString().Trim();
                evt.EventText = row[14].ToString().Trim();
                evt.EventPin = row[15].ToString().Trim();
                evt.EventNote = row[16].ToString().Trim();
                evt.EventSignalID = row[17].ToString().Trim();

                events.Add(evt);
            }

            if (ds != null)
                ds.Dispose();

            return events;
        }

        /// <summary>
        /// Inserts a given set of LMO Event for a LmoDocument.
        /// </summary>
        /// <param name="documentId">The ID of the LmoDocument.</param>
        /// <param name="lmoEvents">The set of LmoEvents to insert.</param>
        /// <returns>An int value indicating the success of the insert operations.</returns>
        public int InsertEvents(bool localUsa, string userId, string documentId, List<LmoEvent> lmoEvents)
        {
            // A null list is rejected up front; an empty list inserts nothing and returns 0.
            if (lmoEvents == null)
                throw new ArgumentNullException("lmoEvents");
            
            int result = 0;

            // Events are inserted one call at a time in list order, each with its own command.
            // Rows inserted before a failure stay stored, because this method does not undo them.
            foreach (LmoEvent evt in lmoEvents)
            {
                result = InsertEvent(evt);
                // Stops at the first negative result. For a list of three where the second insert
                // fails, the first is stored, the third is never attempted, and the method returns
                // -1.
                if (result < 0)
                    return -1;
            }

            // Positive status codes from individual inserts are discarded; success is always
            // reported as 0.
            return 0;
        }

        /// <summary>
        /// Updates an LMO Event for a given LMO document.
        /// </summary>
        /// <param name="lmoEvent">the LmoEvent to update.</param>
        /// <returns>An int value indicating the success of the update operation.</returns>
        public int UpdateEvent(bool localUsa, string userId, LmoEvent lmoEvent)
        {
            // A null event is rejected before any database work.
            if (lmoEvent == null)
                throw new ArgumentNullException("lmoEvent");

            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spUpdateEvent";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoEventID", DbType.String, lmoEvent.EventID);
                // A new GUID string is generated on every call and passed alongside the tag title,
                // so two updates with the same event send different values.
                db.AddInParameter(cmd, "LmoEventTagNewGUID", DbType.String, Guid.NewGuid().ToString());
                db.AddInParameter(cmd, "LmoEventTagTitle", DbType.String, lmoEvent.EventTag);
                // IsDeleted is sent as a boolean, so the same call can mark an event deleted or
                // restore it, depending on the flag.
                db.AddInParameter(cmd, "IsDeleted", DbType.Boolean, lmoEvent.IsDeleted);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes an existing event given the event ID.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="eventId">The ID of the LMO event to remove.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteEvent(bool localUsa, string userId, string eventId)
        {
            // Removes one event by its ID; returns -1 on a SqlException and otherwise the
            // procedure's status code.
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteEvent";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                // Only the event ID reaches the procedure.
                db.AddInParameter(cmd, "LmoEventID", DbType.String, eventId);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes the given set of existing events given the event IDs set.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="eventIds">the set of eventIDs to delete.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteEvents(bool localUsa, string userId, List<string> eventIds)
        {
            // A null list is rejected; an empty list deletes nothing and returns 0.
            if (eventIds == null)
                throw new ArgumentNullException("eventIds");
            
            int result = -1;
            int success = 0;

            // Unlike InsertEvents, the loop continues after a failure so that every ID is
            // attempted. With IDs A, B and C where B returns -1, C is still deleted and the method
            // returns -1.
            foreach (string eventId in eventIds)
            {
                result = DeleteEvent(localUsa, userId, eventId);
                // Only a result of exactly -1 counts as failure; any other code the procedure
                // returns, negative or not, leaves success at 0.
                if (result == -1)
                    success = -1;
            }
            
            return success;
        }

        /// <summary>
        /// Delete all existing events given the LmoDocument ID.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="docId">The ID of the LmoDocument to delete the events for.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteAllEventsForDocument(bool localUsa, string userId, string docId)
        {
            // Removes all events of one document with a single procedure call.
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteAllEventsForDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                // The document ID is the only input the procedure receives.
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, docId);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        public int DeleteAllEventsForUserOlderThanGivenDate(bool localUsa, string userId, DateTime givenDate)
        {
            throw new NotImplementedException();
        }

        public int DeleteAllEventsForUser(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Touch an existing LmoDocument ID.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="docId">The ID of the LmoDocument to touch.</param>
        /// <returns>An int value indicating the success of the touch operation.</returns>
        public int TouchLmoDocumentOrEmail(bool localUsa, string userId, string docId, LmoUser lmoUser, LmoDocument lmoDocument)
        {
            // The user and document rows are added first so the touch has rows to refer to. Their
            // return values are ignored, so a -1 from either does not stop the touch, but a null
            // lmoUser or lmoDocument throws ArgumentNullException before any touch is attempted.
            this.AddLmoUser(localUsa,userId, lmoUser);
            this.AddLmoDocumentOrEmail(localUsa, userId, lmoDocument);
            
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spTouchLmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                // The touched ID comes from docId, not from lmoDocument.DocumentID, so the caller
                // must pass matching values.
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, docId);
                // The touch time is the server's local clock at call time, not the TouchPoint
                // carried in lmoDocument.
                db.AddInParameter(cmd, "TouchPoint", DbType.DateTime, DateTime.Now);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        public int DeleteAllPinsForUserOlderThanGivenDate(bool localUsa, string userId, DateTime givenDate)
        {
            throw new NotImplementedException();
        }

        public int SetLocalDbSizeLimitShowWarning(bool localUsa, string userId, bool settings)
        {
            throw new NotImplementedException();
        }

        public bool IsLocalDbSizeLimitShowWarningOn(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        public bool IsLocalDbSizeApproachingMaxLimit(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        public bool IsLocalDbSizeReachedMaxLimit(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        public long GetFreeDiskSpaceAvailableForLocalDb(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        public long GetCurrentLocalDbSpaceUsage(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        public int SetLocalDbSpaceUsageLimit(bool localUsa, string userId, long spaceInBytes)
        {
            throw new NotImplementedException();
        }

        public long GetLocalDbSpaceUsageLimit(bool localUsa, string userId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns one page of pinned items, including note and URL fields, for a document and
        /// writes the total match count into count.
        /// </summary>
        public List<LmoPinnedItem> GetAllPinnedItemsForALmoDocument(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count, string filter)
        {
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetAllLmoPinnedItemsAndNotesForALmoDocument";
            List<LmoPinnedItem> pinnedItems = new List<LmoPinnedItem>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                // Int32 output holding the total number of matching pins across all pages.
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "LmoDocumentId", DbType.String, documentId);
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);

                ds = db.ExecuteDataSet(cmd);
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            // Columns 1 to 20 are mapped by position and column 0 is ignored; the layout must
            // match spGetAllLmoPinnedItemsAndNotesForALmoDocument.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoPinnedItem pitem = new LmoPinnedItem();

                pitem.PinID = row[1].ToString().Trim();
                pitem.Title = row[2].ToString().Trim();
                // A NULL URL column becomes DBNull, whose ToString is empty, so URL stays unset; a
                // non-empty value must be an absolute URI or the Uri constructor throws
                // UriFormatException.
                if (!string.IsNullOrEmpty(row[3].ToString()))
                {
                    pitem.URL = new System.Uri(row[3].ToString().Trim());
                }
                pitem.Description = row[4].ToString().Trim();
                // The pin date is parsed unconditionally, so every row must have one.
                pitem.PinDateTime = DateTime.Parse(row[5].ToString().Trim());

                pitem.RawText = row[6].ToString().Trim();
                pitem.Operation = row[7].ToString().Trim();
                pitem.SearchText = row[8].ToString().Trim();
                pitem.PinCitation = row[9].ToString().Trim();
                pitem.PinSignal = row[10].ToString().Trim();
                pitem.PinUser = row[11].ToString().Trim();
                pitem.PinDocument = row[12].ToString().Trim();
                pitem.PinNotePreview = row[13].ToString().Trim();
                // The note date is optional: a pin without a note has NULL here, and
                // PinNoteDateTime keeps the value LmoNote's type gives it by default.
                if (!string.IsNullOrEmpty(row[14].ToString()))
                {
                    pitem.PinNoteDateTime = DateTime.Parse(row[14].ToString().Trim());
                }
                pitem.PinTrail = row[15].ToString().Trim();
                pitem.PinEvent = row[16].ToString().Trim();
                pitem.PinCitationCaption = row[17].ToString().Trim();
                pitem.PinCitationUrl = row[18].ToString().Trim();
                // DeliveryURL and EmbedURL follow the same rule as URL: unset when empty, parsed
                // as an absolute URI otherwise.
                if (!string.IsNullOrEmpty(row[19].ToString()))
                {
                    pitem.DeliveryURL = new System.Uri(row[19].ToString().Trim());
                }
                if (!string.IsNullOrEmpty(row[20].ToString()))
                {
                    pitem.EmbedURL = new System.Uri(row[20].ToString().Trim());
                }
                pinnedItems.Add(pitem);
            }

            if (ds != null)
                ds.Dispose();

            return pinnedItems;
        }

        /// <summary>
        /// Returns one page of the user's pins across every document, with the total written into
        /// count.
        /// </summary>
        public List<LmoPinnedItem> GetMyPinnedItemsForAllLmoDocuments(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
        {
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetMyLmoPinnedItemsForAllLmoDocuments";
            List<LmoPinnedItem> pinnedItems = new List<LmoPinnedItem>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);

                ds = db.ExecuteDataSet(cmd);
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            // Only columns 1 to 12 are mapped here, so note, trail, event, citation caption and
            // URL, delivery URL and embed URL are left at their defaults on the returned items.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoPinnedItem pitem = new LmoPinnedItem();

                pitem.PinID = row[1].ToString().Trim();
                pitem.Title = row[2].ToString().Trim();
                // Empty URL values leave URL unset; non-empty ones must parse as absolute URIs.
                if (!string.IsNullOrEmpty(row[3].ToString()))
                {
                    pitem.URL = new System.Uri(row[3].ToString().Trim());
                }
                pitem.Description = row[4].ToString().Trim();
                // Every row must have a pin date, because the parse is unconditional.
                pitem.PinDateTime = DateTime.Parse(row[5].ToString().Trim());

                pitem.RawText = row[6].ToString().Trim();
                pitem.Operation = row[7].ToString().Trim();
                pitem.SearchText = row[8].ToString().Trim();
                pitem.PinCitation = row[9].ToString().Trim();
                pitem.PinSignal = row[10].ToString().Trim();
                pitem.PinUser = row[11].ToString().Trim();
                pitem.PinDocument = row[12].ToString().Trim();

                pinnedItems.Add(pitem);
            }

            if (ds != null)
                ds.Dispose();

            return pinnedItems;
        }

        /// <summary>
        /// Inserts a given LMO PinnedItem.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="item">the LmoPinnedItem to insert.</param>
        /// <returns>An int value indicating the success of the insert operation.</returns>
        public int PinItemForALmoDocument(bool localUsa, string userId, LmoPinnedItem item)
        {
            // A null item is rejected before any database work.
            if (item == null)
                throw new ArgumentNullException("item");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spPinItemForALmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "PinID", DbType.String, item.PinID);
                db.AddInParameter(cmd, "Title", DbType.String, item.Title);
                // URL is required: unlike DeliveryURL and EmbedURL below, it has no empty-string
                // fallback. AbsoluteUri sends the escaped, canonical form of the address.
                db.AddInParameter(cmd, "URL", DbType.String, item.URL.AbsoluteUri);
                // A missing DeliveryURL is stored as an empty string, which the readers above
                // treat as no URL.
                if (item.DeliveryURL != null)
                    db.AddInParameter(cmd, "DeliveryURL", DbType.String, item.DeliveryURL.AbsoluteUri);
                else
                    db.AddInParameter(cmd, "DeliveryURL", DbType.String, string.Empty);
                // EmbedURL gets the same empty-string fallback as DeliveryURL.
                if (item.EmbedURL != null)
                    db.AddInParameter(cmd, "EmbedURL", DbType.String, item.EmbedURL.AbsoluteUri);
                else
                    db.AddInParameter(cmd, "EmbedURL", DbType.String, string.Empty);
                db.AddInParameter(cmd, "Description", DbType.String, item.Description);
                // The stored pin time is the server's local clock at call time; any PinDateTime
                // already set on the item is not sent.
                db.AddInParameter(cmd, "PinDateTime", DbType.DateTime, DateTime.Now);

                db.AddInParameter(cmd, "RawText", DbType.String, item.RawText);
                db.AddInParameter(cmd, "Operation", DbType.String, item.Operation);
                db.AddInParameter(cmd, "SearchText", DbType.String, item.SearchText);
                db.AddInParameter(cmd, "Citation", DbType.String, item.PinCitation);
                db.AddInParameter(cmd, "CitationCaption", DbType.String, item.PinCitationCaption);
                db.AddInParameter(cmd, "CitationUrl", DbType.String, item.PinCitationUrl);
                db.AddInParameter(cmd, "Signal", DbType.String, item.PinSignal);
                // The owning user and document come from the item itself, not from the userId
                // parameter.
                db.AddInParameter(cmd, "PinnedByUser", DbType.String, item.PinUser);
                db.AddInParameter(cmd, "PinBelongsToLmoDocument", DbType.String, item.PinDocument);
                db.AddInParameter(cmd, "PinTrail", DbType.String, item.PinTrail);
                db.AddInParameter(cmd, "PinEvent", DbType.String,item.PinEvent);
                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Inserts a given LMO PinnedItem.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="item">the LmoPinnedItem to insert.</param>
        /// <param name="lmoUser">user trying to pin.</param>
        /// <param name="lmoDocument">Document in use.</param>
        /// <returns>An int value indicating the success of the insert operation.</returns>
        public int PinItemForUserDocument(bool localUsa, string userId, LmoPinnedItem item, LmoUser lmoUser, LmoDocument lmoDocument)
        {
            //First try to add the user and its document into their tables in case they are not existing already.
            this.AddLmoUser(localUsa, userId, lmoUser);
            // The document row is ensured after the user row; both return values are ignored, so
            // only the pin result decides what is returned.
            this.AddLmoDocumentOrEmail(localUsa, userId, lmoDocument);

            // The pin's outcome is what the caller sees: -1 on a SqlException, otherwise the
            // procedure's status code.
            return this.PinItemForALmoDocument(localUsa, userId, item);
        }

        /// <summary>
        /// Unpins a given item given the item ID.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="item">The LmoPinnedItem to unpin.</param>
        /// <returns>An int value indicating the success of the unpin operation.</returns>
        public int UnpinItemForALmoDocument(bool localUsa, string userId, LmoPinnedItem item)
        {
            // A null item is rejected; the pin is identified by the item's PinID, PinDocument and
            // PinUser rather than by the userId parameter.
            if (item == null)
                throw new ArgumentNullException("item");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spUnPinItemForALmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "PinID", DbType.String, item.PinID);
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, item.PinDocument);
                db.AddInParameter(cmd, "LmoUserID", DbType.String, item.PinUser);
                // A missing URL is sent as an empty string, so an item without a URL can still be
                // unpinned.
                if (item.URL != null)
                    db.AddInParameter(cmd, "PinUrl", DbType.String, item.URL.AbsoluteUri);
                else
                    db.AddInParameter(cmd, "PinUrl", DbType.String, string.Empty);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Unpins all items for a given LMO document.
        /// </summary>
        /// <param name="userId">the user Id.</param>
        /// <param name="documentId">the document ID.</param>
        /// <returns>An int value indicating the success of the unpin operation.</returns>
        public int UnpinAllForALmoDocument(bool localUsa, string userId, string documentId)
        {
            // Removes every pin that the given user holds on one document.
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spUnPinAllForALmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, documentId);
                // Here the userId parameter itself identifies the pins' owner.
                db.AddInParameter(cmd, "LmoUserID", DbType.String, userId);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Adds a given LmoUser if not already existing.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="user">the LmoUser to add.</param>
        /// <returns>An int value indicating the success of the add operation.</returns>
        public int AddLmoUser(bool localUsa, string userId, LmoUser user)
        {
            // A null user is rejected; only UserID and UserName are sent to the procedure.
            if (user == null)
                throw new ArgumentNullException("user");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spAddLmoUser";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserID", DbType.String, user.UserID);
                db.AddInParameter(cmd, "UserName", DbType.String, user.UserName);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                // The status code comes from spAddLmoUser; callers such as TouchLmoDocumentOrEmail
                // and PinItemForUserDocument ignore it.
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Updates a given LmoUser.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="user">the LmoUser to update.</param>
        /// <returns>An int value indicating the success of the update operation.</returns>
        public int UpdateLmoUser(bool localUsa, string userId, LmoUser user)
        {
            // Sends the same two fields as AddLmoUser, keyed by user.UserID.
            if (user == null)
                throw new ArgumentNullException("user");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spUpdateLmoUser";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserID", DbType.String, user.UserID);
                db.AddInParameter(cmd, "UserName", DbType.String, user.UserName);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes a given LmoUser.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="user">the LmoUser to delete.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteLmoUser(bool localUsa, string userId, LmoUser user)
        {
            // Only user.UserID is sent; the other fields of the user are not used.
            if (user == null)
                throw new ArgumentNullException("user");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteLmoUser";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserID", DbType.String, user.UserID);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Adds a given LmoDocument.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="doc">the LmoDocument to add.</param>
        /// <returns>An int value indicating the success of the add operation.</returns>
        public int AddLmoDocumentOrEmail(bool localUsa, string userId, LmoDocument doc)
        {
            // A null document is rejected; all seven document fields are sent to spAddLmoDocument.
            if (doc == null)
                throw new ArgumentNullException("doc");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spAddLmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, doc.DocumentID);
                db.AddInParameter(cmd, "Title", DbType.String, doc.Title);
                // IsShared is bound as a boolean parameter; GetAllLmoDocument later reads it back
                // with bool.Parse.
                db.AddInParameter(cmd, "IsShared", DbType.Boolean, doc.IsShared);
                db.AddInParameter(cmd, "ComputerName", DbType.String, doc.ComputerName);
                db.AddInParameter(cmd, "Location", DbType.String, doc.Location);
                db.AddInParameter(cmd, "LmoDocumentType", DbType.String, doc.DocumentType);
                // TouchPoint is taken from the document object here, unlike
                // TouchLmoDocumentOrEmail, which stamps the current time.
                db.AddInParameter(cmd, "TouchPoint", DbType.DateTime, doc.TouchPoint);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Updates a given LmoDocument.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="doc">the LmoDocument to update.</param>
        /// <returns>An int value indicating the success of the update operation.</returns>
        public int UpdateLmoDocumentOrEmail(bool localUsa, string userId, LmoDocument doc)
        {
            // Sends the same seven parameters as AddLmoDocumentOrEmail; the two parameter lists
            // must stay aligned with their procedures.
            if (doc == null)
                throw new ArgumentNullException("doc");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spUpdateLmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, doc.DocumentID);
                db.AddInParameter(cmd, "Title", DbType.String, doc.Title);
                db.AddInParameter(cmd, "IsShared", DbType.Boolean, doc.IsShared);
                db.AddInParameter(cmd, "ComputerName", DbType.String, doc.ComputerName);
                db.AddInParameter(cmd, "Location", DbType.String, doc.Location);
                db.AddInParameter(cmd, "LmoDocumentType", DbType.String, doc.DocumentType);
                db.AddInParameter(cmd, "TouchPoint", DbType.DateTime, doc.TouchPoint);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes a given LmoDocument.
        /// </summary>
        /// <param name="userId">the user ID.</param>
        /// <param name="doc">the LmoDocument to delete.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteLmoDocumentOrEmail(bool localUsa, string userId, LmoDocument doc)
        {
            // Only DocumentID identifies the document to delete.
            if (doc == null)
                throw new ArgumentNullException("doc");
                
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteLmoDocument";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoDocumentID", DbType.String, doc.DocumentID);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes all pinned items for a given user.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <returns>An int value indicating the success of the delete operation.</returns>
        public int DeleteAllPinsForUser(bool localUsa, string userId)
        {
            // Removes every pin owned by the user with one procedure call.
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteAllPinsForUser";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                // The userId parameter is bound as LmoUserID.
                db.AddInParameter(cmd, "LmoUserID", DbType.String, userId);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Retrieves the pin count for a given LMO user for a given LMO document.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="documentId">the LmoDocument ID.</param>
        /// <returns>An int value for item count value.</returns>
        public int GetPinCountForALmoDocument(bool localUsa, string userId, string documentId)
        {
            // The count comes from the output parameter; any rows the procedure returns are
            // ignored.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetPinCountForALmoDocument";
            int result = 0;

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "LmoDocumentId", DbType.String, documentId);

                // No SqlException is caught here, so database errors reach the caller instead of
                // becoming -1.
                ds = db.ExecuteDataSet(cmd);
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            if (ds != null)
                ds.Dispose();

            return result;
        }

        //LMO NOTES
        /// <summary>
        /// Retrieves the LMO note for a given LMO pin.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="pinId">the pinned item ID.</param>
        /// <returns>The LmoNote of the pinned item, or null if the retrieval failed.</returns>
        public LmoNote GetLmoNoteForPinnedItem(bool localUsa, string userId, string pinId)
        {
            // Returns a note only when the procedure's status output is 0; any other status gives
            // null.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetLmoNoteForLmoPinnedItem";
            int result = 0;

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "PinId", DbType.String, pinId);

                // The note rows come from the DataSet, while the status comes from the output
                // parameter read after execution.
                ds = db.ExecuteDataSet(cmd);
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            // With status 0 a note object is always returned, even if the table is empty, in which
            // case its fields keep their defaults.
            if (result == 0)
            {
                LmoNote lmoNote = new LmoNote();
                //Retrieve the note of the requested pin
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Unlike the other readers, columns are read from index 0. Each row overwrites
                    // the previous one, so with several rows the last row wins.
                    lmoNote.NoteID = row[0].ToString().Trim();
                    // The note date must be present, as DateTime.Parse throws on an empty value.
                    lmoNote.NoteDateTime = DateTime.Parse(row[1].ToString().Trim());
                    lmoNote.NoteBody = row[2].ToString().Trim();
                    lmoNote.UserID = row[3].ToString().Trim();
                    lmoNote.PinID = row[4].ToString().Trim();
                }

                return lmoNote;
            }
            return null;
        }

        /// <summary>
        /// Retrieves the pin count for a given LMO user for all document.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <returns>An int value for item count value.</returns>
        public int GetPinCountForAllLmoDocuments(bool localUsa, string userId)
        {
            // Counts the user's pins across all documents from the output parameter; the result
            // rows are ignored.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetPinCountForAllLmoDocument";
            int result = 0;

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);

                // Database errors propagate here as well, since there is no catch around
                // execution.
                ds = db.ExecuteDataSet(cmd);
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            if (ds != null)
                ds.Dispose();

            return result;
        }

        /// <summary>
        /// Adds the note for a given LmoPinnedItem.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="note">the LmoNote to add.</param>
        /// <returns>An int value indicating the success of the add operation.</returns>
        public int AddLmoNoteForPinnedItem(bool localUsa, string userId, LmoNote note)
        {
            // A null note is rejected; its own NoteDateTime is stored rather than the current
            // time.
            if (note == null)
                throw new ArgumentNullException("note");

            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spAddLmoNoteForLmoPinnedItem";
                
            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "LmoNoteID", DbType.String, note.NoteID);
                db.AddInParameter(cmd, "LmoNoteDateTime", DbType.DateTime, note.NoteDateTime);
                db.AddInParameter(cmd, "LmoNoteBody", DbType.String, note.NoteBody);
                db.AddInParameter(cmd, "LmoNoteByUser", DbType.String, note.UserID);
                // Links the note to its pin through note.PinID.
                db.AddInParameter(cmd, "LmoNoteBelongsToLmoPinnedItem", DbType.String, note.PinID);
            
                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        /// <summary>
        /// Deletes the note for a given LmoPinnedItem.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="pinId">the pinID.</param>
        /// <returns>An int value indicating the success of the deletion operation.</returns>
        public int DeleteLmoNoteForPinnedItem(bool localUsa, string userId, string pinId)
        {
            // Removes the note of one pin, identified by both the user ID and the pin ID.
            int result = 0;

            System.Data.Common.DbCommand cmd = null;
            Database db = null;

            string sp = "spDeleteLmoNoteForLmoPinnedItem";

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "UserId", DbType.String, userId);
                db.AddInParameter(cmd, "PinId", DbType.String, pinId);

                try
                {
                    db.ExecuteNonQuery(cmd);
                }
                catch (SqlException)
                {
                    return -1;
                }
                result = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            return result;
        }

        //Admin Code.
        /// <summary>
        /// Gets all users given user ID, filter and paging elements.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="pageSize">The page size value.</param>
        /// <param name="pageNum">The page number value.</param>
        /// <param name="count">The total item count.</param>
        /// <param name="filter">The filter to apply for the item search.</param>
        /// <returns>The list of matching LmoUser.</returns>
        public List<LmoUser> GetAllLmoUser(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
        {
            // Returns one page of users matching the filter and writes the total match count into
            // count.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetAllLmoUser";
            List<LmoUser> users = new List<LmoUser>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                // Only filter and paging values reach the procedure.
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);

                ds = db.ExecuteDataSet(cmd);
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            // Columns 1 and 2 hold the ID and name; column 0 is skipped, as in the event readers.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoUser user = new LmoUser();

                user.UserID = row[1].ToString().Trim();
                user.UserName = row[2].ToString().Trim();

                users.Add(user);
            }

            if (ds != null)
                ds.Dispose();

            return users;
        }

        /// <summary>
        /// Gets all LMO documents given user ID, filter and paging elements.
        /// </summary>
        /// <param name="userId">The ID of the LmoUser.</param>
        /// <param name="pageSize">The page size value.</param>
        /// <param name="pageNum">The page number value.</param>
        /// <param name="count">The total item count.</param>
        /// <param name="filter">The filter to apply for the item search.</param>
        /// <returns>The list of matching LmoDocument.</returns>
        public List<LmoDocument> GetAllLmoDocument(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
        {
            // Returns one page of documents matching the filter and writes the total match count
            // into count.
            System.Data.Common.DbCommand cmd = null;
            DataSet ds = new DataSet();
            Database db = null;

            string sp = "spGetAllLmoDocument";
            List<LmoDocument> documents = new List<LmoDocument>();

            db = DatabaseFactory.CreateDatabase();
            using (cmd = db.GetStoredProcCommand(sp))
            {
                db.AddOutParameter(cmd, resultOutput, DbType.Int32, 4);
                db.AddInParameter(cmd, "Filter", DbType.String, filter);
                db.AddInParameter(cmd, "PageSize", DbType.Int32, pageSize);
                db.AddInParameter(cmd, "PageNumber", DbType.Int32, pageNum);

                ds = db.ExecuteDataSet(cmd);
                count = int.Parse(db.GetParameterValue(cmd, resultOutput).ToString());
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                LmoDocument doc = new LmoDocument();

                doc.DocumentID = row[1].ToString().Trim();
                doc.Title = row[2].ToString().Trim();
                // bool.Parse accepts "True" or "False" in any case, which is what a boolean
                // column's ToString yields; a NULL value becomes an empty string and throws
                // FormatException.
                doc.IsShared = bool.Parse(row[3].ToString().Trim());
                doc.ComputerName = row[4].ToString().Trim();
                doc.Location = row[5].ToString().Trim();
                doc.DocumentType = row[6].ToString().Trim();
                // Every document row must have a TouchPoint, because the parse is unconditional.
                doc.TouchPoint = DateTime.Parse(row[7].ToString().Trim());

                documents.Add(doc);
            }

            if (ds != null)
                ds.Dispose();

            return documents;
        }

        /// <summary>
        /// Lock object for Instance; being static and initialized at type load, it is ready before
        /// the first lock.
        /// </summary>
        static object syncRoot = new Object();
    }
}
