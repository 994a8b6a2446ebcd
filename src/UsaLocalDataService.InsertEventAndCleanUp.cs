/*
 * Records a user's event in the local SqlCe database and, once the database reaches its size
 * limit, frees space by deleting the notes, pins and events of the least recently touched
 * documents and then shrinking the file. InsertEvent first adds a user and a default document when
 * the caller's userId differs from the last one seen. It then resolves the citation, signal, tag,
 * action and parameter-type titles to ids, each on its own connection. Finally it writes the
 * citation, tag, event and pin rows in one transaction that is rolled back on any SqlCeException.
 * For pinned events, GetParentEventActionTrail walks parent events to build a trail string; it
 * depends on the eventTrailDepth counter and the pinnedFromTrail set being reset before each walk.
 */
namespace Telbeno.Lmo.UsaService
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlServerCe;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.ServiceModel;
	using System.Text;

	public partial class UsaLocalDataService : IUserStorageService
	{
		/// <summary>
		/// Returns 0 when the event is stored or skipped as its own parent, and -1 when adding the
		/// user or document fails or any statement in the transaction throws SqlCeException.
		/// currentUserId is updated only on the path that reaches the commit.
		/// </summary>
		int InsertEvent(bool localUsa, string userId, LmoEvent lmoEvent)
		{
			// Starts as failure; every path that reaches a success point overwrites it with 0 or
			// with the add result.
			int returnValue = -1;

			// if user has changed, add entry for new userId and default LmoDocument
			if (!string.IsNullOrEmpty(currentUserId) && !string.Equals(currentUserId, userId, StringComparison.InvariantCultureIgnoreCase))
			{
				// add new user
				LmoUser user = new LmoUser();
				// The id also serves as the display name.
				user.UserID = userId;
				user.UserName = userId;

				// Returning here means no document, citation or event row is written for a user
				// that could not be added.
				returnValue = AddLmoUser(localUsa, userId, user);
				if (returnValue == -1)
				{
					return returnValue;
				}

				// add default document for user
				LmoDocument doc = new LmoDocument();
				// The default document gets the id the event is filed under, so the event inserted
				// below points at this new document row.
				doc.DocumentID = lmoEvent.EventDocument;
				doc.Title = "Untitled";
				doc.IsShared = false;
				doc.ComputerName = string.Empty;
				doc.Location = string.Empty;
				doc.DocumentType = "document";
				doc.TouchPoint = DateTime.Now;

				returnValue = AddLmoDocumentOrEmail(localUsa, userId, doc);
				if (returnValue == -1)
				{
					return returnValue;
				}
			}

			// check if eventId = parentEventId (SSO)
			if (lmoEvent != null && lmoEvent.EventID.Equals(lmoEvent.ParentEventID, StringComparison.InvariantCultureIgnoreCase))
			{
				// The case-insensitive match on the event's own id and its parent id returns 0
				// without writing anything and without changing currentUserId.
				return 0;
			}

			#region == Clean up LocalDb events and pins if needed to avoid OutOfDiskSpace exception ==
			// The size check runs before each stored event, so cleanup happens on whichever write
			// first finds the limit reached.
			if (IsLocalDbSizeReachedMaxLimit(localUsa, userId))
			{
				CleanUpLocalDbDeletingPinsAndEvents();
			}
			#endregion

			// Empty strings and zeros below mean "no row found" for each lookup; later steps test
			// these defaults to choose between insert and update.
			string sqlCommand = string.Empty;
			string eventCitationID = string.Empty;
			long eventSignalID = 0;
			string eventTagID = string.Empty;
			long eventActionID = 0;
			long eventActionTypeId = 0;

			#region == Get CitationID / SignalID / EventTag / ActionId  / ActionParameterType */
			// Each lookup uses its own connection outside the later transaction. A title with no
			// row leaves the id at its default, and if several rows match, the last one read wins.
			sqlCommand = @"
		SELECT [CitationID] FROM [LmoCitation]
		WHERE [CitationTitle] = @Citation
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					// Null titles are replaced with empty strings on lmoEvent itself, so the later
					// insert and update tests see the normalised values.
					if (string.IsNullOrEmpty(lmoEvent.EventCitation))
					{
						lmoEvent.EventCitation = string.Empty;
					}

					comm.Parameters.AddWithValue("@Citation", lmoEvent.EventCitation);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						eventCitationID = reader.GetString(0);
					}
				}
			}

			sqlCommand = @"
		SELECT [SignalID] FROM [LmoSignal]
		WHERE [SignalTitle] = @Signal
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					if (string.IsNullOrEmpty(lmoEvent.EventSignal))
					{
						lmoEvent.EventSignal = string.Empty;
					}

					comm.Parameters.AddWithValue("@Signal", lmoEvent.EventSignal);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						eventSignalID = reader.GetInt64(0);
					}
				}
			}

			sqlCommand = @"
		SELECT [EventTagID] FROM [LmoEventTag]
		WHERE [EventTagTitle] = @EventTag
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					if (string.IsNullOrEmpty(lmoEvent.EventTag))
					{
						lmoEvent.EventTag = string.Empty;
					}

					comm.Parameters.AddWithValue("@EventTag", lmoEvent.EventTag);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						eventTagID = reader.GetString(0);
					}
				}
			}

			sqlCommand = @"
		SELECT [ActionID] FROM [LmoAction]
		WHERE [ActionTitle] = @EventAction
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					if (string.IsNullOrEmpty(lmoEvent.EventAction))
					{
						lmoEvent.EventAction = string.Empty;
					}

					comm.Parameters.AddWithValue("@EventAction", lmoEvent.EventAction);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						eventActionID = reader.GetInt64(0);
					}
				}
			}

			sqlCommand = @"
		SELECT [TypeID] FROM [LmoActionParameterType]
		WHERE [TypeTitle] = @EventActionType
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					if (string.IsNullOrEmpty(lmoEvent.EventActionParameterType))
					{
						lmoEvent.EventActionParameterType = string.Empty;
					}

					comm.Parameters.AddWithValue("@EventActionType", lmoEvent.EventActionParameterType);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						eventActionTypeId = reader.GetInt64(0);
					}
				}
			}
			#endregion

			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();
				// All writes below share this transaction, and every catch rolls it back and
				// returns -1, so either all of the citation, tag, event and pin changes land or
				// none do.
				SqlCeTransaction transaction = conn.BeginTransaction(IsolationLevel.ReadCommitted);

				#region == Insert Citation ==
				// Insert runs only when the lookup found no citation and a title was given; the
				// update block below covers the found case, so at most one of the two runs.
				if (string.IsNullOrEmpty(eventCitationID) && !string.IsNullOrEmpty(lmoEvent.EventCitation))
				{
					// CitationID is derived from the title by removing spaces and keeping the
					// first 200 characters. For example, "Smith v Jones" gives "SmithvJones".
					sqlCommand = @"
								INSERT INTO LmoCitation
						(
						[CitationID],
						[CitationTitle],
						[CitationCaption],
						[CitationUrl],
						[ShepSignalUrl]
						)
						VALUES
						(
						SUBSTRING(REPLACE(@Citation, ' ', ''),1,200),
						@Citation,
						@CitationCaption,
						@CitationUrl,
						@ShepSignalUrl
						)
";
					using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
					{
						comm.Transaction = transaction;
						if (string.IsNullOrEmpty(lmoEvent.EventCitation))
						{
							lmoEvent.EventCitation = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventCitationCaption))
						{
							lmoEvent.EventCitationCaption = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventCitationUrl))
						{
							lmoEvent.EventCitationUrl = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventShepSignalUrl))
						{
							lmoEvent.EventShepSignalUrl = string.Empty;
						}

						// The caption is cut to its first 200 characters before binding; a
						// 250-character caption is stored as 200.
						if (lmoEvent.EventCitationCaption.Length > 200)
						{
							lmoEvent.EventCitationCaption = lmoEvent.EventCitationCaption.Substring(0, 200);
						}

						comm.Parameters.AddWithValue("@Citation", lmoEvent.EventCitation);
						comm.Parameters.AddWithValue("@CitationCaption", lmoEvent.EventCitationCaption);
						comm.Parameters.AddWithValue("@CitationUrl", lmoEvent.EventCitationUrl);
						comm.Parameters.AddWithValue("@ShepSignalUrl", lmoEvent.EventShepSignalUrl);

						try
						{
							comm.ExecuteNonQuery();
						}
						catch (SqlCeException)
						{
							transaction.Rollback();
							return -1;
						}

						returnValue = 0;
					}
				}
				#endregion

				#region == Update Citation ==
				// The WHERE clause recomputes the id from the title with the same space-removal
				// and 200-character rule instead of using eventCitationID.
				if (!string.IsNullOrEmpty(eventCitationID) && !string.IsNullOrEmpty(lmoEvent.EventCitation))
				{
					sqlCommand = @"
								UPDATE LmoCitation
					 SET [CitationTitle] = @Citation,
					 [CitationCaption] = @CitationCaption,
					 [CitationUrl] = @CitationUrl,
					 [ShepSignalUrl] = @ShepSignalUrl

					 WHERE [CitationID] = SUBSTRING(REPLACE(@Citation, ' ', ''),1,200)
";
					using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
					{
						comm.Transaction = transaction;
						if (string.IsNullOrEmpty(lmoEvent.EventCitation))
						{
							lmoEvent.EventCitation = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventCitationCaption))
						{
							lmoEvent.EventCitationCaption = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventCitationUrl))
						{
							lmoEvent.EventCitationUrl = string.Empty;
						}

						if (string.IsNullOrEmpty(lmoEvent.EventShepSignalUrl))
						{
							lmoEvent.EventShepSignalUrl = string.Empty;
						}

						if (lmoEvent.EventCitationCaption.Length > 200)
						{
							lmoEvent.EventCitationCaption = lmoEvent.EventCitationCaption.Substring(0, 200);
						}

						comm.Parameters.AddWithValue("@Citation", lmoEvent.EventCitation);
						comm.Parameters.AddWithValue("@CitationCaption", lmoEvent.EventCitationCaption);
						comm.Parameters.AddWithValue("@CitationUrl", lmoEvent.EventCitationUrl);
						comm.Parameters.AddWithValue("@ShepSignalUrl", lmoEvent.EventShepSignalUrl);

						try
						{
							comm.ExecuteNonQuery();
						}
						catch (SqlCeException)
						{
							transaction.Rollback();
							return -1;
						}

						returnValue = 0;
					}
				}
				#endregion

				#region == Insert EventTag ==
				// A new tag row is given a fresh GUID string as its id. The assignment inside the
				// parameter call stores that id in eventTagID, so the event insert links to the
				// same tag; when no tag title is given, eventTagID stays empty.
				if (string.IsNullOrEmpty(eventTagID) && !string.IsNullOrEmpty(lmoEvent.EventTag))
				{
					sqlCommand = @"
								INSERT INTO LmoEventTag
						(
						[EventTagID],
						[EventTagTitle]
						)
						VALUES
						(
						@eventTagId,
						@EventTag
						)
";
					using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
					{
						comm.Transaction = transaction;
						if (string.IsNullOrEmpty(lmoEvent.EventTag))
						{
							lmoEvent.EventTag = string.Empty;
						}

						comm.Parameters.AddWithValue("@eventTagId", eventTagID = Guid.NewGuid().ToString());
						comm.Parameters.AddWithValue("@EventTag", lmoEvent.EventTag);

						try
						{
							comm.ExecuteNonQuery();
						}
						catch (SqlCeException)
						{
							transaction.Rollback();
							return -1;
						}

						returnValue = 0;
					}
				}
				#endregion

				// insert event
				sqlCommand = @"
								INSERT INTO LmoEvent
						(
				[EventID]  ,
				[ParentEventID]  ,
				[EventDateTime]  ,
				[EventByUser]  ,
				[EventForDocument]  ,
				[ActionID]  ,
				[ActionParameter]  ,
				[ActionParameterTypeID]  ,
				[CitationID]  ,
				[SignalID]  ,
				[EventTagID]  ,
				[IsDeleted]  ,
				[EventText] ,
				[EventPin]
						)
							VALUES
						(
				 @EventID ,
				 @ParentEventID ,
				 @EventDateTime ,
				 @EventByUser ,
				 @EventForDocument ,
				 @actionId ,
				 @EventActionParameter ,
				 @actionParameterTypeId ,
				 @citationId ,
				 @signalId ,
				 @eventTagId ,
				 0 ,
				 @EventText,
				 @EventPin
						)
";
				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					comm.Transaction = transaction;
					comm.Parameters.AddWithValue("@EventID", lmoEvent.EventID);
					comm.Parameters.AddWithValue("@ParentEventID", lmoEvent.ParentEventID);
					// The stored time is the local clock at insert, formatted with the current
					// culture, not a time carried by lmoEvent.
					comm.Parameters.AddWithValue("@EventDateTime", DateTime.Now.ToString());
					comm.Parameters.AddWithValue("@EventByUser", lmoEvent.EventUser);
					comm.Parameters.AddWithValue("@EventForDocument", lmoEvent.EventDocument);
					// eventActionID and eventActionTypeId are 0 when their titles matched no row.
					comm.Parameters.AddWithValue("@actionId", eventActionID);

					if (string.IsNullOrEmpty(lmoEvent.EventActionParameter))
					{
						comm.Parameters.AddWithValue("@EventActionParameter", string.Empty);
					}
					else
					{
						comm.Parameters.AddWithValue("@EventActionParameter", lmoEvent.EventActionParameter);
					}

					comm.Parameters.AddWithValue("@actionParameterTypeId", eventActionTypeId);

					// The citation id is rebuilt here with the same rule the SQL uses (spaces
					// removed, at most 200 characters) so the event points at the citation row
					// written above. A 250-character title without spaces yields its first 200
					// characters.
					if (!string.IsNullOrEmpty(lmoEvent.EventCitation))
					{
						string citationId = lmoEvent.EventCitation.Replace(" ", "");
						citationId = citationId.Substring(0, (citationId.Length < 200) ? citationId.Length : 200);

						comm.Parameters.AddWithValue("@citationId", citationId);
					}
					else
					{
						comm.Parameters.AddWithValue("@citationId", DBNull.Value);
					}

					// When no signal title matched, eventSignalID is still 0, which passes this
					// test, so 0 is stored.
					if (eventSignalID > -100)
					{
						comm.Parameters.AddWithValue("@signalId", eventSignalID);
					}
					else
					{
						comm.Parameters.AddWithValue("@signalId", DBNull.Value);
					}

					comm.Parameters.AddWithValue("@eventTagId", eventTagID);

					// Missing text and pin ids are stored as empty strings, not NULL.
					if (string.IsNullOrEmpty(lmoEvent.EventText))
					{
						comm.Parameters.AddWithValue("@EventText", string.Empty);
					}
					else
					{
						comm.Parameters.AddWithValue("@EventText", lmoEvent.EventText);
					}

					if (string.IsNullOrEmpty(lmoEvent.EventPin))
					{
						comm.Parameters.AddWithValue("@EventPin", string.Empty);
					}
					else
					{
						comm.Parameters.AddWithValue("@EventPin", lmoEvent.EventPin);
					}

					try
					{
						comm.ExecuteNonQuery();
					}
					catch (SqlCeException)
					{
						transaction.Rollback();
						return -1;
					}

					returnValue = 0;
				}

				// pin trail should not include current event eventActionTrail because it is going to be linked to this event id
				if (!string.IsNullOrEmpty(lmoEvent.EventPin))
				{
					// Links the pin to this event and stores the trail of parent titles computed
					// below.
					sqlCommand = @"
								UPDATE LmoPinnedItem
					 SET PinEvent = @EventID,
					 PinTrail = @pinTrail
					 -- PinTrail = dbo.FuncGetParentEventActionTrail(@EventID, '') + @EventAction
					 WHERE PinID = @EventPin
";
					using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
					{
						comm.Transaction = transaction;
						comm.Parameters.AddWithValue("@EventID", lmoEvent.EventID);
						comm.Parameters.AddWithValue("@EventPin", lmoEvent.EventPin);

						// The walk reads and mutates these shared fields. Without the reset, a
						// previous walk's depth could end this one early, and its recorded titles
						// would suppress entries here.
						this.eventTrailDepth = 0;
						this.pinnedFromTrail.Clear();
						// The walk starts at this event, so the first title it adds is the
						// parent's. With parents titled A (oldest) and B, it returns "A > B >".
						string currentTrail = GetParentEventActionTrail(lmoEvent.EventID, string.Empty);
						// Dropping everything up to the first ">" removes the oldest title. In the
						// example, "A > B >" becomes " B >".
						if (currentTrail.Contains(">"))
						{
							currentTrail = currentTrail.Substring(currentTrail.IndexOf(">") + 1);
						}

						// Removes one character from each end, the space after the cut and the
						// final ">", so " B >" becomes "B ". Trails of two characters or fewer are
						// kept as they are.
						if (currentTrail.Length > 2)
						{
							currentTrail = currentTrail.Substring(1, currentTrail.Length - 2);
						}

						comm.Parameters.AddWithValue("@pinTrail", currentTrail);

						try
						{
							comm.ExecuteNonQuery();
						}
						catch (SqlCeException)
						{
							transaction.Rollback();
							return -1;
						}

						returnValue = 0;
					}
				}

				// CommitMode.Immediate writes the committed changes to the database file before
				// returning.
				transaction.Commit(CommitMode.Immediate);
			}

			this.currentUserId = userId;

			return returnValue;
		}

		/// <summary>Method to get parent event trail iteratively</summary>
		/// <param name="eventId">Current event id</param>
		/// <param name="eventTrail">Event trail</param>
		/// <returns>current event's parent trail</returns>
		string GetParentEventActionTrail(string eventId, string eventTrail)
		{
			// The depth is incremented before the limit test. With a limit of 5, calls at depths 1
			// to 4 query the database, so at most four parent titles are added.
			this.eventTrailDepth++;
			// Trimming turns the trailing " > " left by the previous level into " >", which is why
			// the finished trail ends in ">".
			eventTrail = eventTrail.Trim();

			if (this.eventTrailDepth >= this.eventTrailLimit)
			{
				return eventTrail;
			}

			string sqlCommand;

			string parentEventAction = string.Empty;
			string parentEventID = string.Empty;

			string currentTrail = string.Empty;

			if (!string.IsNullOrEmpty(eventTrail))
			{
				currentTrail = eventTrail.Trim();
			}

			/* Get parent event id */
			sqlCommand = @"
			SELECT ParentEventID
			FROM LmoEvent WITH(NOLOCK)
			WHERE EventID = @EventID

";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					comm.Parameters.AddWithValue("@EventID", eventId);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						// If several rows match, the last parent id read wins.
						parentEventID = reader.GetString(0);
					}
				}
			}

			// An event with no parent, or an id with no row, ends the walk with the trail built so
			// far.
			if (string.IsNullOrEmpty(parentEventID))
			{
				return currentTrail;
			}

			/* Get trail for event */
			sqlCommand = @"
			SELECT

			CASE apt.TypeTitle
			WHEN 'Url'
			THEN SUBSTRING(e.EventText, 1, 35)
			WHEN 'Text'
			THEN SUBSTRING(e.ActionParameter, 1, 35)
			-- Citation
			-- ELSE a.ActionTitle + ' (' + SUBSTRING(e.CitationID, 1, 35) + '...)'
			ELSE SUBSTRING(c.CitationCaption, 1, 35)
			END AS ActionTitle

			FROM LmoEvent e WITH(NOLOCK)
			INNER JOIN LmoActionParameterType apt
				ON e.ActionParameterTypeID = apt.TypeID
			INNER JOIN LmoAction a
				ON e.ActionID = a.ActionID
			LEFT OUTER JOIN LmoCitation c
				ON e.CitationID = c.CitationID
			WHERE
				e.EventID = @parentEventID

";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					comm.Parameters.AddWithValue("@parentEventID", parentEventID);

					SqlCeDataReader reader = comm.ExecuteReader();
					while (reader.Read())
					{
						parentEventAction = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
						if (!string.IsNullOrEmpty(parentEventAction))
						{
							parentEventAction = parentEventAction.Trim();
						}
						else
						{
							parentEventAction = string.Empty;
						}

						// Titles longer than 30 characters are cut to 30 and given "...". A
						// 35-character title becomes 33 characters.
						if (parentEventAction.Length > 30)
						{
							parentEventAction = parentEventAction.Substring(0, 30) + "...";
						}
					}
				}
			}

			if (string.IsNullOrEmpty(parentEventAction))
			{
				return currentTrail;
			}

			// The first time a title is seen, it is prepended and recorded. A title seen before is
			// prepended again only when the trail already contains it followed by " >".
			if (!this.pinnedFromTrail.Contains(parentEventAction))
			{
				currentTrail = parentEventAction + " > " + currentTrail;
				this.pinnedFromTrail.Add(parentEventAction);
			}
			else if (currentTrail.Contains(parentEventAction + " >"))
			{
				currentTrail = parentEventAction + " > " + currentTrail;
			}

			// Recurses one level up, carrying the trail built so far; the recursion ends on a
			// missing parent, an empty title or the depth limit.
			currentTrail = GetParentEventActionTrail(parentEventID, currentTrail);

			return currentTrail;
		}

		void ShrinkLocalDb()
		{
			// SqlCeEngine.Shrink reclaims empty pages in the database file, so space freed by
			// deletes is returned to the disk.
			using (SqlCeEngine engine = new SqlCeEngine(this.connectionString))
			{
				engine.Shrink();
			}
		}

		/// <summary>Method to get free disk space</summary>
		/// <param name="driveName">Drive name in form of "c:\"</param>
		/// <returns>Exact disk space left in that drive</returns>
		internal long GetFreeDiskSpace(string driveName)
		{
			// Returns -1 when the path is not an existing directory; otherwise it returns the free
			// bytes available to the calling user reported by GetDiskFreeSpaceEx.
			if (!Directory.Exists(driveName))
			{
				return -1;
			}

			long freeBytesAvailable, totalNumberOfBytes, totalNumberOfFreeBytes;

			GetDiskFreeSpaceEx(driveName, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes);
			return freeBytesAvailable;
		}

		/// <summary>Method to clean up localdb</summary>
		/// <returns>0 for complete execution, -1 on failure</returns>
		int CleanUpLocalDbDeletingPinsAndEvents()
		{
			// Collects up to two batches of document ids, oldest TouchPoint first: one from pinned
			// items and one from events. It then deletes their notes, pins and events in one
			// transaction and shrinks the file after the commit. Returns 0 after the commit and -1
			// when any delete throws.
			string sqlCommand;
			int result = -1;

			List<string> docList = new List<string>();
			StringBuilder textBuilder = new StringBuilder();

			string csvDocIds = string.Empty;

			#region == Take docids in bucket which needs to clean up ==

			// Each pin yields its document id, so one document can appear many times; the Contains
			// check keeps each id once in docList.
			sqlCommand = @"
			SELECT d.LmoDocumentID
				FROM LmoPinnedItem p
					INNER JOIN LmoDocument d
						ON p.PinBelongsToLmoDocument = d.LmoDocumentID
				ORDER BY
					d.TouchPoint ASC
";
			SqlCeDataReader reader;
			int k;
			string docId;
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					reader = comm.ExecuteReader();

					k = 0;
					docId = string.Empty;

					while (reader.Read())
					{
						docId = reader.GetString(0);

						if (!docList.Contains(docId))
						{
							docList.Add(docId);
						}

						k++;

						// k counts rows read, not distinct documents, and the test runs after the
						// increment. With a bucket size of 100, the loop reads 101 rows, which may
						// name far fewer documents.
						if (k > this.DeleteBucketSizeForPinsAndEvents)
						{
							break;
						}
					}
				}
			}

			// A second batch of the same size comes from events. Its ids are added to the same
			// list, so a document found through both pins and events is deleted once.
			sqlCommand = @"
			SELECT d.LmoDocumentID
				FROM LmoEvent e
					INNER JOIN LmoDocument d
						ON e.EventForDocument = d.LmoDocumentID
				ORDER BY
					d.TouchPoint ASC
";
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					reader = comm.ExecuteReader();

					int m = 0;
					docId = string.Empty;

					while (reader.Read())
					{
						docId = reader.GetString(0);

						if (!docList.Contains(docId))
						{
							docList.Add(docId);
						}

						m++;

						if (m > this.DeleteBucketSizeForPinsAndEvents)
						{
							break;
						}
					}
				}
			}
			#endregion

			#region == Delete notes, pins, events in notes, pins, events respectively ==
			using (SqlCeConnection conn = new SqlCeConnection(connectionString))
			{
				conn.Open();
				// All three deletes share this transaction, so a failure in any of them undoes the
				// earlier ones.
				SqlCeTransaction transaction = conn.BeginTransaction(IsolationLevel.ReadCommitted);

				#region == DELETE notes from LmoNote ==
				// Notes are found through their pins, so they are deleted first, while the pin
				// rows they are matched through still exist.
				sqlCommand = @"
						DELETE FROM LmoNote
						WHERE [LmoNoteBelongsToLmoPinnedItem] IN
						(
							SELECT PinID FROM LmoPinnedItem
							WHERE PinBelongsToLmoDocument IN
							(
								@csvDocIds
							)
						)
";
				// Builds a quoted, comma-separated id list with single quotes doubled; ids a and
				// b'c become 'a','b''c' after the trailing comma is removed below.
				textBuilder.Clear();
				foreach (string str in docList)
				{
					textBuilder.Append("'" + (str ?? string.Empty).Replace("'", "''") + "',");
				}

				// When docList is empty, csvDocIds stays an empty string and the placeholders are
				// replaced with nothing.
				if (textBuilder.Length > 1)
				{
					csvDocIds = textBuilder.ToString().Substring(0, textBuilder.ToString().Length - 1);
				}

				// The list is spliced in as text because one bound parameter holds a single value,
				// not a list for IN.
				sqlCommand = sqlCommand.Replace("@csvDocIds", csvDocIds);

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					try
					{
						comm.Transaction = transaction;
						comm.ExecuteNonQuery();
					}
					catch (SqlCeException)
					{
						transaction.Rollback();
						return -1;
					}
				}
				#endregion

				#region == DELETE pins from LmoPinnedItem ==
				sqlCommand = @"
						DELETE FROM LmoPinnedItem
						WHERE [PinBelongsToLmoDocument] IN
						(
							@csvDocIds
						)
";
				// The same csvDocIds text is reused, so pins and events are removed for exactly
				// the documents whose notes were deleted.
				sqlCommand = sqlCommand.Replace("@csvDocIds", csvDocIds);

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					try
					{
						comm.Transaction = transaction;
						comm.ExecuteNonQuery();
					}
					catch (SqlCeException)
					{
						transaction.Rollback();
						return -1;
					}
				}
				#endregion

				#region == DELETE events from LmoEvent ==
				sqlCommand = @"
						DELETE FROM LmoEvent
						WHERE [EventForDocument] IN
						(
							@csvDocIds
						)
";
				sqlCommand = sqlCommand.Replace("@csvDocIds", csvDocIds);

				using (SqlCeCommand comm = new SqlCeCommand(sqlCommand, conn))
				{
					try
					{
						comm.Transaction = transaction;
						comm.ExecuteNonQuery();
					}
					catch (SqlCeException)
					{
						transaction.Rollback();
						return -1;
					}
				}
				#endregion

				// The deletes are written to the file at commit, before the shrink runs.
				transaction.Commit(CommitMode.Immediate);

				result = 0;

				// Shrink opens the database through its own engine on the connection string, after
				// the commit has made the freed pages reclaimable.
				ShrinkLocalDb();
			}
			#endregion

			// Stays -1 only if the method returns early, which the catch blocks already do;
			// reaching here means the commit succeeded.
			return result;
		}
	}
}
