/*
 * Reads and writes one user's event records for a document in a SQL Server Compact database, and
 * every public method calls RouteToUserDb(userId) before opening any connection from
 * this.connectionString. Each query gets its own short-lived SqlCeConnection.
 * GetInitEventForLmoDocument looks up one EventID among the document's top-level events. The two
 * list methods load a joined query into an in-memory DataTable numbered 1, 2, 3… in newest-first
 * order, cut one page out of it by that number, map the rows to LmoEvent objects and report the
 * total row count through the ref count parameter. InsertEvents passes each event to InsertEvent
 * in turn and compacts the local database with ShrinkLocalDb only when no insert fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Debug = System.Diagnostics.Debug;
using System.Data;
using System.Data.SqlServerCe;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Telbeno.Lmo.UsaService
{
    public partial class UsaLocalDataService : IUserStorageService
    {
        /// <summary>
        /// Returns the EventID of this user's oldest top-level event for the document, or an empty
        /// string when there is none. The query sorts newest first, but the loop overwrites
        /// initEventId on every row, so the value left at the end comes from the last row read.
        /// Example: top-level events dated 09:00 and 10:00 are read in the order 10:00, 09:00, and
        /// the 09:00 event's ID is returned.
        /// </summary>
        public string GetInitEventForLmoDocument(bool localUsa, string userId, string docId)
        {
            this.RouteToUserDb(userId);

            // Stays empty when no row matches, and that empty string is what the caller receives.
            string initEventId = string.Empty;

            // Any of the three no-parent forms in the WHERE clause counts as top-level, so a row
            // qualifies whether its ParentEventID is null, blank after trimming or the fixed GUID
            // text.
            string query = @"
		SELECT EventID
		FROM LmoEvent
		WHERE
		EventForDocument = @LmoDocumentId
		AND EventByUser = @UserId
		AND
		(
		ParentEventID = '00000000-0000-0000-0000-000000000000'
		OR
		LTRIM(RTRIM(ParentEventID)) = ''
		OR
		ParentEventID IS NULL
		)

		ORDER BY EventDateTime DESC
";

            using (SqlCeConnection conn = new SqlCeConnection(this.connectionString))
            {
                conn.Open();
                using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
                {
                    // Parameters are bound by name, so these names must match the @ placeholders
                    // in the query text.
                    cmd.Parameters.AddWithValue("@LmoDocumentId", docId);
                    cmd.Parameters.AddWithValue("@UserId", userId);
                    SqlCeDataReader rd = cmd.ExecuteReader();

                    while (rd.Read())
                    {
                        initEventId = rd.GetString(0);
                    }
                }
            }
            return initEventId;
        }

        /// <summary>
        /// Returns one page of this user's events for the document, newest first, with no IsDeleted
        /// condition, unlike GetActiveEvents, and sets count to the number of rows the main query
        /// produced. pageNum is 1-based. A non-empty filter is matched with LIKE against the
        /// event's tag title as given, so the caller supplies any % or _ wildcards.
        /// </summary>
        public List<LmoEvent> GetEvents(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count,
            string filter)
        {
            this.RouteToUserDb(userId);

            string query;
            string countQuery;
            List<LmoEvent> lmoEvents = new List<LmoEvent>();
            DataTable eventTable = null;
            try
            {
                // The table only stages rows for paging: column 0 holds a sequence number and
                // columns 1 to 18 take the query's 18 result columns in the same order, so reader
                // ordinal n lands in table column n + 1. The column names here differ from the SQL
                // aliases; only positions are used below.
                eventTable = new DataTable("ResultTable");
                eventTable.Columns.Add("ID", typeof(int));
                eventTable.Columns.Add("EventID", typeof(string));
                eventTable.Columns.Add("ParentEventID", typeof(string));
                eventTable.Columns.Add("EventDateTime", typeof(DateTime));
                eventTable.Columns.Add("EventByUser", typeof(string));
                eventTable.Columns.Add("EventForDocument", typeof(string));
                eventTable.Columns.Add("ActionPerformed", typeof(string));
                eventTable.Columns.Add("ActionParameter", typeof(string));
                eventTable.Columns.Add("ActionParameterType", typeof(string));
                eventTable.Columns.Add("Citation", typeof(string));
                eventTable.Columns.Add("CitationCaption", typeof(string));
                eventTable.Columns.Add("Url", typeof(string));
                eventTable.Columns.Add("OldSignal", typeof(string));
                eventTable.Columns.Add("Tag", typeof(string));
                eventTable.Columns.Add("Text", typeof(string));
                eventTable.Columns.Add("PinID", typeof(string));
                eventTable.Columns.Add("Notes", typeof(string));
                eventTable.Columns.Add("SignalID", typeof(string));
                eventTable.Columns.Add("ShepSignalUrl", typeof(string));

                // Null and empty filter both take the unfiltered query; the filtered query differs
                // only by its extra LIKE condition.
                if (string.IsNullOrEmpty(filter))
                {
                    // The LEFT OUTER JOINs keep events that lack a citation, tag, action,
                    // parameter type, signal or pin, and COALESCE turns those missing values into
                    // empty strings before the reader reads them as strings. LmoNote is joined per
                    // pinned item, so an event whose pin has several notes comes back once per
                    // note and is numbered, paged and counted as several rows. The INNER JOIN
                    // drops events whose EventByUser has no LmoUser row.
                    query =
                        @"

			SELECT

					e.EventID,
					COALESCE(e.ParentEventID,'') AS [ParentEventID],
					e.EventDateTime,
					u.UserName,
					e.EventForDocument,
					COALESCE(a.ActionTitle,'') AS [ActionTitle],
					COALESCE(e.ActionParameter,'') AS [ActionParameter],
					COALESCE(apt.TypeTitle,'') AS [TypeTitle],
					COALESCE(c.CitationTitle,'') AS [CitationTitle],
					COALESCE(c.CitationCaption,'') AS [CitationCaption],
					COALESCE(c.CitationUrl,'') AS [CitationUrl],
					COALESCE(s.SignalTitle,'') AS [SignalTitle],
					COALESCE(t.EventTagTitle,'') AS [EventTagTitle],
					COALESCE(e.EventText,'') AS [EventText],
					COALESCE(p.PinID,'') AS [PinID],
					COALESCE(n.LmoNoteBody,'') AS [LmoNoteBody],
					COALESCE(s.SignalID,'') AS [SignalID],
					COALESCE(c.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoEvent e
					INNER JOIN LmoUser u
						ON e.EventByUser = u.UserID
					LEFT OUTER JOIN LmoCitation c
						ON e.CitationID = c.CitationID
					LEFT OUTER JOIN LmoEventTag t
						ON e.EventTagID = t.EventTagID
					LEFT OUTER JOIN LmoAction a
						ON e.ActionID = a.ActionID
					LEFT OUTER JOIN LmoActionParameterType apt
						ON e.ActionParameterTypeID = apt.TypeID
					LEFT OUTER JOIN LmoSignal s
						ON e.SignalID = s.SignalID
					LEFT OUTER JOIN LmoPinnedItem p
						ON e.EventPin = p.PinID
					LEFT OUTER JOIN LmoNote n
						ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
			WHERE
					e.EventForDocument = @LmoDocumentId
					AND e.EventByUser = @UserId

			ORDER BY

					e.EventDateTime DESC
";
                }
                else
                {
                    // Testing t.EventTagTitle in the WHERE clause makes the tag join act like an
                    // inner join: an event with no tag has a null title, which never matches LIKE,
                    // so it is left out.
                    query =
                        @"
			SELECT

					e.EventID,
					COALESCE(e.ParentEventID,'') AS [ParentEventID],
					e.EventDateTime,
					u.UserName,
					e.EventForDocument,
					COALESCE(a.ActionTitle,'') AS [ActionTitle],
					COALESCE(e.ActionParameter,'') AS [ActionParameter],
					COALESCE(apt.TypeTitle,'') AS [TypeTitle],
					COALESCE(c.CitationTitle,'') AS [CitationTitle],
					COALESCE(c.CitationCaption,'') AS [CitationCaption],
					COALESCE(c.CitationUrl,'') AS [CitationUrl],
					COALESCE(s.SignalTitle,'') AS [SignalTitle],
					COALESCE(t.EventTagTitle,'') AS [EventTagTitle],
					COALESCE(e.EventText,'') AS [EventText],
					COALESCE(p.PinID,'') AS [PinID],
					COALESCE(n.LmoNoteBody,'') AS [LmoNoteBody],
					COALESCE(s.SignalID,'') AS [SignalID],
					COALESCE(c.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoEvent e
					INNER JOIN LmoUser u
						ON e.EventByUser = u.UserID
					LEFT OUTER JOIN LmoCitation c
						ON e.CitationID = c.CitationID
					LEFT OUTER JOIN LmoEventTag t
						ON e.EventTagID = t.EventTagID
					LEFT OUTER JOIN LmoAction a
						ON e.ActionID = a.ActionID
					LEFT OUTER JOIN LmoActionParameterType apt
						ON e.ActionParameterTypeID = apt.TypeID
					LEFT OUTER JOIN LmoSignal s
						ON e.SignalID = s.SignalID
					LEFT OUTER JOIN LmoPinnedItem p
						ON e.EventPin = p.PinID
					LEFT OUTER JOIN LmoNote n
						ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
			WHERE
					e.EventForDocument = @LmoDocumentId
					AND e.EventByUser = @UserId
					AND t.EventTagTitle LIKE @Filter

			ORDER BY

					e.EventDateTime DESC
";
                }
                // The count query does not join LmoUser or any other table and ignores the filter,
                // so count is set again from the rows that the main query returns.
                countQuery = @"
			SELECT COUNT(*) FROM LmoEvent
			WHERE EventByUser = @UserId AND EventForDocument = @LmoDocumentId
";
                // The count runs on its own connection, which is closed before the main query
                // opens another.
                using (SqlCeConnection countConn = new SqlCeConnection(this.connectionString))
                {
                    countConn.Open();
                    using (SqlCeCommand countCmd = new SqlCeCommand(countQuery, countConn))
                    {
                        countCmd.Parameters.AddWithValue("@UserId", userId);
                        countCmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
                        SqlCeDataReader rd = countCmd.ExecuteReader();
                        while (rd.Read())
                        {
                            // COUNT(*) always yields exactly one row, so count is always
                            // overwritten here.
                            count = rd.GetInt32(0);
                        }
                    }
                }
                using (SqlCeConnection conn = new SqlCeConnection(this.connectionString))
                {
                    conn.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@UserId", userId);
                        cmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
                        cmd.Parameters.AddWithValue("@Filter", filter);
                        SqlCeDataReader rd = cmd.ExecuteReader();
                        // Numbers the rows 1, 2, 3… in the order the reader returns them, which is
                        // newest first because of ORDER BY; the page filter below selects on these
                        // numbers, so changing the query's sort changes which events each page
                        // holds.
                        int ID = 1;
                        while (rd.Read())
                        {
                            // Values go in by position: the sequence number first, then reader
                            // ordinals 0 to 17 in order. Ordinal 16, which fills the SignalID
                            // column, is read with GetInt64, while every other text column is read
                            // with GetString.
                            eventTable.Rows.Add(new object[]{ID++, rd.GetString(0), rd.GetString(1), rd.GetDateTime(2),
                            rd.GetString(3), rd.GetString(4), rd.GetString(5), rd.GetString(6), rd.GetString(7), rd.GetString(8),
                            rd.GetString(9), rd.GetString(10), rd.GetString(11), rd.GetString(12), rd.GetString(13), rd.GetString(14),
                            rd.GetString(15), rd.GetInt64(16), rd.GetString(17)});
                        }
                        // The total for paging is the number of rows listed, filter and joins applied.
                        count = eventTable.Rows.Count;
                    }
                }
                string filterString;
                string sortString;

                // Page bounds on the 1-based ID. Example: pageNum 3 with pageSize 10 gives minimum
                // 21 and maximum 30, and pageNum 1 gives 1 to 10. A page past the last row selects
                // nothing, so the method returns an empty list while count still holds the full
                // row count.
                int minimum = ((pageNum - 1) * pageSize) + 1;
                int maximum = (((pageNum - 1) * pageSize) + pageSize);
                filterString = "ID >= " + minimum + " AND ID <= " + maximum;
                sortString = "";
                // DataViewRowState.Added matches every staged row because rows were added with
                // Rows.Add and AcceptChanges is not called on the table. The empty sort string
                // leaves them in table order, so the page stays newest first.
                DataRow[] foundRows = eventTable.Select(filterString, sortString, DataViewRowState.Added);
                foreach (DataRow row in foundRows)
                {
                    LmoEvent lmoEvent = new LmoEvent();
                    // Indexes start at 1 to skip the sequence number and follow the column order
                    // built above; every value except the date is turned back into a string.
                    lmoEvent.EventID = row[1].ToString();
                    lmoEvent.ParentEventID = row[2].ToString();
                    // The column holds the DateTime itself, so no part of it is lost to a text
                    // round trip.
                    lmoEvent.EventDateTime = (DateTime)row[3];
                    lmoEvent.EventUser = row[4].ToString();
                    lmoEvent.EventDocument = row[5].ToString();
                    lmoEvent.EventAction = row[6].ToString();
                    lmoEvent.EventActionParameter = row[7].ToString();
                    lmoEvent.EventActionParameterType = row[8].ToString();
                    lmoEvent.EventCitation = row[9].ToString();
                    lmoEvent.EventCitationCaption = row[10].ToString();
                    lmoEvent.EventCitationUrl = row[11].ToString();
                    lmoEvent.EventSignal = row[12].ToString();
                    lmoEvent.EventTag = row[13].ToString();
                    lmoEvent.EventText = row[14].ToString();
                    lmoEvent.EventPin = row[15].ToString();
                    lmoEvent.EventNote = row[16].ToString();
                    lmoEvent.EventSignalID = row[17].ToString();
                    lmoEvent.EventShepSignalUrl = row[18].ToString();

                    lmoEvents.Add(lmoEvent);
                }
            }
            finally
            {
                // eventTable is null only if the DataTable constructor threw. Disposal runs
                // whether the queries succeed or throw, and any exception still reaches the
                // caller.
                if (eventTable != null)
                {
                    eventTable.Dispose();
                }
            }

            // Empty when no row falls inside the requested page.
            return lmoEvents;
        }

        /// <summary>
        /// Follows the same staging, paging and count steps as GetEvents, but both the main query
        /// and the count query also require IsDeleted = 0, so only rows with that flag at zero are
        /// listed or counted. As in GetEvents, a non-empty filter is matched with LIKE against the
        /// tag title and drops untagged events.
        /// </summary>
        public List<LmoEvent> GetActiveEvents(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count,
            string filter)
        {
            this.RouteToUserDb(userId);

            string query;
            string countQuery;
            List<LmoEvent> lmoEvents = new List<LmoEvent>();
            DataTable eventTable = null;
            try
            {
                eventTable = new DataTable("ResultTable");
                eventTable.Columns.Add("ID", typeof(int));
                eventTable.Columns.Add("EventID", typeof(string));
                eventTable.Columns.Add("ParentEventID", typeof(string));
                eventTable.Columns.Add("EventDateTime", typeof(DateTime));
                eventTable.Columns.Add("EventByUser", typeof(string));
                eventTable.Columns.Add("EventForDocument", typeof(string));
                eventTable.Columns.Add("ActionPerformed", typeof(string));
                eventTable.Columns.Add("ActionParameter", typeof(string));
                eventTable.Columns.Add("ActionParameterType", typeof(string));
                eventTable.Columns.Add("Citation", typeof(string));
                eventTable.Columns.Add("CitationCaption", typeof(string));
                eventTable.Columns.Add("Url", typeof(string));
                eventTable.Columns.Add("OldSignal", typeof(string));
                eventTable.Columns.Add("Tag", typeof(string));
                eventTable.Columns.Add("Text", typeof(string));
                eventTable.Columns.Add("PinID", typeof(string));
                eventTable.Columns.Add("Notes", typeof(string));
                eventTable.Columns.Add("SignalID", typeof(string));
                eventTable.Columns.Add("ShepSignalUrl", typeof(string));

                // Null and empty filter both select the query without the LIKE test; a filter such
                // as "%abc%" keeps only events whose tag title contains abc.
                if (string.IsNullOrEmpty(filter))
                {
                    // Same joins and COALESCE defaults as in GetEvents, so duplicate rows from
                    // several notes on one pin appear here as well.
                    query =
                        @"

			SELECT

					e.EventID,
					COALESCE(e.ParentEventID,'') AS [ParentEventID],
					e.EventDateTime,
					u.UserName,
					e.EventForDocument,
					COALESCE(a.ActionTitle,'') AS [ActionTitle],
					COALESCE(e.ActionParameter,'') AS [ActionParameter],
					COALESCE(apt.TypeTitle,'') AS [TypeTitle],
					COALESCE(c.CitationTitle,'') AS [CitationTitle],
					COALESCE(c.CitationCaption,'') AS [CitationCaption],
					COALESCE(c.CitationUrl,'') AS [CitationUrl],
					COALESCE(s.SignalTitle,'') AS [SignalTitle],
					COALESCE(t.EventTagTitle,'') AS [EventTagTitle],
					COALESCE(e.EventText,'') AS [EventText],
					COALESCE(p.PinID,'') AS [PinID],
					COALESCE(n.LmoNoteBody,'') AS [LmoNoteBody],
					COALESCE(s.SignalID,'') AS [SignalID],
					COALESCE(c.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoEvent e
					INNER JOIN LmoUser u
						ON e.EventByUser = u.UserID
					LEFT OUTER JOIN LmoCitation c
						ON e.CitationID = c.CitationID
					LEFT OUTER JOIN LmoEventTag t
						ON e.EventTagID = t.EventTagID
					LEFT OUTER JOIN LmoAction a
						ON e.ActionID = a.ActionID
					LEFT OUTER JOIN LmoActionParameterType apt
						ON e.ActionParameterTypeID = apt.TypeID
					LEFT OUTER JOIN LmoSignal s
						ON e.SignalID = s.SignalID
					LEFT OUTER JOIN LmoPinnedItem p
						ON e.EventPin = p.PinID
					LEFT OUTER JOIN LmoNote n
						ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
			WHERE
					e.EventForDocument = @LmoDocumentId
					AND e.EventByUser = @UserId
					AND e.IsDeleted = 0

			ORDER BY

					e.EventDateTime DESC
";
                }
                else
                {
                    query =
                        @"
			SELECT

					e.EventID,
					COALESCE(e.ParentEventID,'') AS [ParentEventID],
					e.EventDateTime,
					u.UserName,
					e.EventForDocument,
					COALESCE(a.ActionTitle,'') AS [ActionTitle],
					COALESCE(e.ActionParameter,'') AS [ActionParameter],
					COALESCE(apt.TypeTitle,'') AS [TypeTitle],
					COALESCE(c.CitationTitle,'') AS [CitationTitle],
					COALESCE(c.CitationCaption,'') AS [CitationCaption],
					COALESCE(c.CitationUrl,'') AS [CitationUrl],
					COALESCE(s.SignalTitle,'') AS [SignalTitle],
					COALESCE(t.EventTagTitle,'') AS [EventTagTitle],
					COALESCE(e.EventText,'') AS [EventText],
					COALESCE(p.PinID,'') AS [PinID],
					COALESCE(n.LmoNoteBody,'') AS [LmoNoteBody],
					COALESCE(s.SignalID,'') AS [SignalID],
					COALESCE(c.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoEvent e
					INNER JOIN LmoUser u
						ON e.EventByUser = u.UserID
					LEFT OUTER JOIN LmoCitation c
						ON e.CitationID = c.CitationID
					LEFT OUTER JOIN LmoEventTag t
						ON e.EventTagID = t.EventTagID
					LEFT OUTER JOIN LmoAction a
						ON e.ActionID = a.ActionID
					LEFT OUTER JOIN LmoActionParameterType apt
						ON e.ActionParameterTypeID = apt.TypeID
					LEFT OUTER JOIN LmoSignal s
						ON e.SignalID = s.SignalID
					LEFT OUTER JOIN LmoPinnedItem p
						ON e.EventPin = p.PinID
					LEFT OUTER JOIN LmoNote n
						ON n.LmoNoteBelongsToLmoPinnedItem = p.PinID
			WHERE
					e.EventForDocument = @LmoDocumentId
					AND e.EventByUser = @UserId
					AND e.IsDeleted = 0
					AND t.EventTagTitle LIKE @Filter

			ORDER BY

					e.EventDateTime DESC
";
                }
                countQuery = @"
			SELECT COUNT(*) FROM LmoEvent
			WHERE EventByUser = @UserId AND EventForDocument = @LmoDocumentId AND IsDeleted = 0
";
                using (SqlCeConnection countConn = new SqlCeConnection(this.connectionString))
                {
                    countConn.Open();
                    using (SqlCeCommand countCmd = new SqlCeCommand(countQuery, countConn))
                    {
                        countCmd.Parameters.AddWithValue("@UserId", userId);
                        countCmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
                        SqlCeDataReader rd = countCmd.ExecuteReader();
                        while (rd.Read())
                        {
                            // count is the number of undeleted events for this user and document,
                            // whatever the filter is; the rows read below set count again.
                            count = rd.GetInt32(0);
                        }
                    }
                }
                using (SqlCeConnection conn = new SqlCeConnection(this.connectionString))
                {
                    conn.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
                    {
                        cmd.Parameters.AddWithValue("@UserId", userId);
                        cmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
                        cmd.Parameters.AddWithValue("@Filter", filter);
                        SqlCeDataReader rd = cmd.ExecuteReader();
                        // Numbering restarts at 1 on each call; with the IsDeleted condition
                        // applied, ID 1 is the newest row whose flag is zero.
                        int ID = 1;
                        while (rd.Read())
                        {
                            eventTable.Rows.Add(new object[]{ID++, rd.GetString(0), rd.GetString(1), rd.GetDateTime(2),
                            rd.GetString(3), rd.GetString(4), rd.GetString(5), rd.GetString(6), rd.GetString(7), rd.GetString(8),
                            rd.GetString(9), rd.GetString(10), rd.GetString(11), rd.GetString(12), rd.GetString(13), rd.GetString(14),
                            rd.GetString(15), rd.GetInt64(16), rd.GetString(17)});
                        }
                        // The total for paging is the number of rows listed, filter and joins applied.
                        count = eventTable.Rows.Count;
                    }
                }
                string filterString;
                string sortString;

                // Example with pageSize 25: pageNum 1 selects IDs 1 to 25 and pageNum 2 selects 26
                // to 50. When count is 60, a caller using pageSize 25 has three pages, the last
                // holding IDs 51 to 60.
                int minimum = ((pageNum - 1) * pageSize) + 1;
                int maximum = (((pageNum - 1) * pageSize) + pageSize);
                filterString = "ID >= " + minimum + " AND ID <= " + maximum;
                sortString = "";
                DataRow[] foundRows = eventTable.Select(filterString, sortString, DataViewRowState.Added);
                foreach (DataRow row in foundRows)
                {
                    LmoEvent lmoEvent = new LmoEvent();
                    // Indexes follow the staging table's column order, with column 0, the sequence
                    // number, skipped.
                    lmoEvent.EventID = row[1].ToString();
                    lmoEvent.ParentEventID = row[2].ToString();
                    lmoEvent.EventDateTime = (DateTime)row[3];
                    lmoEvent.EventUser = row[4].ToString();
                    lmoEvent.EventDocument = row[5].ToString();
                    lmoEvent.EventAction = row[6].ToString();
                    lmoEvent.EventActionParameter = row[7].ToString();
                    lmoEvent.EventActionParameterType = row[8].ToString();
                    lmoEvent.EventCitation = row[9].ToString();
                    lmoEvent.EventCitationCaption = row[10].ToString();
                    lmoEvent.EventCitationUrl = row[11].ToString();
                    lmoEvent.EventSignal = row[12].ToString();
                    lmoEvent.EventTag = row[13].ToString();
                    lmoEvent.EventText = row[14].ToString();
                    lmoEvent.EventPin = row[15].ToString();
                    lmoEvent.EventNote = row[16].ToString();
                    lmoEvent.EventSignalID = row[17].ToString();
                    lmoEvent.EventShepSignalUrl = row[18].ToString();

                    lmoEvents.Add(lmoEvent);
                }
            }
            finally
            {
                if (eventTable != null)
                {
                    eventTable.Dispose();
                }
            }

            return lmoEvents;
        }

        /// <summary>
        /// Inserts the events one at a time in list order through InsertEvent and returns 0 when
        /// none fails, or -1 as soon as one call returns a negative value. The remaining events are
        /// then not tried, and events already inserted are not undone by this method. A null list
        /// throws before anything else runs; an empty list inserts nothing, still calls
        /// ShrinkLocalDb and returns 0.
        /// </summary>
        public int InsertEvents(bool localUsa, string userId, string documentId, List<LmoEvent> lmoEvents)
        {
            if (lmoEvents == null)
            {
                throw new ArgumentNullException("lmoEvents");
            }

            // Routing is done once, after the argument check and before the first insert.
            this.RouteToUserDb(userId);

            int result = 0;
            foreach (LmoEvent lmoEvent in lmoEvents)
            {
                // result holds only the latest call's value and only its sign is tested, so any
                // value of zero or more counts as success.
                result = this.InsertEvent(localUsa, userId, lmoEvent);
                if (result < 0)
                {
                    return -1;
                }
            }

            // Reached only when every insert succeeded; an early return on failure skips the
            // shrink.
            this.ShrinkLocalDb();

            return 0;
        }
    }
}
