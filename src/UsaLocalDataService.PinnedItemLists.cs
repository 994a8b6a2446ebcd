/*
 * Reads pinned items from the SQL Server Compact database at connectionString and returns one page
 * of them as LmoPinnedItem objects, either for one document or across all documents. Each method
 * first calls RouteToUserDb with the user id. It then runs a count query and a row query on
 * separate connections and copies every returned row into an in-memory DataTable, numbering the
 * rows from 1. Finally it keeps only the rows whose number falls in the requested page. Both
 * methods list the user's own pins plus pins on documents flagged IsShared, newest first. An
 * optional filter restricts rows by title with SQL LIKE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Data.SqlServerCe;
using System.Data;


namespace Telbeno.Lmo.UsaService
{
	public partial class UsaLocalDataService : IUserStorageService
	{
		#region Public Methods
		/// <summary>
		/// Returns page pageNum (1-based) of up to pageSize pins for documentId, with citation,
		/// signal, note preview and URL fields filled in. Other users' pins are included when the
		/// document is shared. On return, count holds the number of rows loaded before paging,
		/// which a caller can use to work out how many pages there are.
		/// </summary>
		public List<LmoPinnedItem> GetAllPinnedItemsForALmoDocument(bool localUsa, string userId, string documentId, int pageSize, int pageNum, ref int count, string filter)
		{
			RouteToUserDb(userId);

			string query;
			string queryCount;
			List<LmoPinnedItem> results = new List<LmoPinnedItem>();

			// The table holds the whole result set, so every call reads all matching rows and
			// pages them in memory. Column 0 is the running ID, and columns 1 to 21 follow the
			// SELECT list in order.
			using (DataTable dtResult = new DataTable("ResultTable"))
			{
				//Add Columns to the Table
				dtResult.Columns.Add("ID", typeof(int));
				dtResult.Columns.Add("PinID", typeof(string));
				dtResult.Columns.Add("Title", typeof(string));
				dtResult.Columns.Add("URL", typeof(string));
				dtResult.Columns.Add("Description", typeof(string));
				dtResult.Columns.Add("PinDateTime", typeof(DateTime));
				dtResult.Columns.Add("RawText", typeof(string));
				dtResult.Columns.Add("Operation", typeof(string));
				dtResult.Columns.Add("SearchText", typeof(string));
				dtResult.Columns.Add("Citation", typeof(string));
				dtResult.Columns.Add("Signal", typeof(string));
				dtResult.Columns.Add("PinnedByUser", typeof(string));
				dtResult.Columns.Add("PinBelongsToLmoDocument", typeof(string));
				dtResult.Columns.Add("NoteText", typeof(string));
				dtResult.Columns.Add("NoteDateTime", typeof(DateTime));
				dtResult.Columns.Add("PinTrail", typeof(string));
				dtResult.Columns.Add("PinEvent", typeof(string));
				dtResult.Columns.Add("CitationCaption", typeof(string));
				dtResult.Columns.Add("CitationUrl", typeof(string));
				dtResult.Columns.Add("DeliveryURL", typeof(string));
				dtResult.Columns.Add("EmbedURL", typeof(string));
				dtResult.Columns.Add("ShepSignalUrl", typeof(string));

				// A null or empty filter selects the query without a title condition; the two
				// query texts differ only by the LIKE line.
				if (string.IsNullOrEmpty(filter))
				{
					// Citation, signal and note come through left joins, so a pin without them
					// still appears, with empty strings from COALESCE. The note preview is cut to
					// its first 250 characters. A pin joined to several notes produces one row per
					// note.
					query = @"
			SELECT

		 t.[PinID] AS [PinID] ,
		 t.[Title] AS [Title] ,
		 t.[URL] AS [URL] ,
		 t.[Description] AS [Description] ,
		 t.[PinDateTime] AS [PinDateTime] ,
		 t.[RawText] AS [RawText] ,
		 t.[Operation] AS [Operation] ,
		 t.[SearchText] AS [SearchText] ,
		 COALESCE(t3.[CitationTitle],'') AS [Citation] ,
		 COALESCE(t4.[SignalTitle],'') AS [Signal] ,
		 t1.[UserID] AS [PinnedByUser] ,
		 t2.LmoDocumentID AS [PinBelongsToLmoDocument] ,
		 COALESCE(SUBSTRING(t5.[LmoNoteBody],1,250),'') AS [NoteText],
		 COALESCE(t5.[LmoNoteDateTime],'') AS [NoteDateTime],
		 COALESCE(t.[PinTrail],'') AS [PinTrail],
		 COALESCE(t.[PinEvent],'') AS [PinEvent],
		 COALESCE(t3.[CitationCaption],'') AS [CitationCaption],
		 COALESCE(t3.[CitationUrl],'') AS [CitationUrl],
		 t.[DeliveryURL] AS [DeliveryURL],
		 t.[EmbedURL] AS [EmbedURL],
		 COALESCE(t3.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoPinnedItem t

					 INNER JOIN LmoUser t1
						ON t.[PinnedByUser] = t1.[UserID]
					 INNER JOIN LmoDocument t2
						ON t.[PinBelongsToLmoDocument] = t2.[LmoDocumentID]
					 LEFT OUTER JOIN LmoCitation t3
						ON t.CitationID = t3.CitationID
					 LEFT OUTER JOIN LmoSignal t4
						ON t.SignalID = t4.SignalID
					 LEFT OUTER JOIN LmoNote t5
						ON t5.[LmoNoteBelongsToLmoPinnedItem] = t.[PinID]
			WHERE
					t2.[LmoDocumentID] = @LmoDocumentId
					AND (t.[PinnedByUser] = @UserId OR t2.IsShared = 1)

			ORDER BY

					t.[PinDateTime] DESC
";
				}
				else
				{
					// The filter is bound unchanged as the LIKE pattern and no wildcards are added
					// here. A caller wanting a substring match must pass them, for example
					// %lease%.
					query = @"
			SELECT

		 t.[PinID] AS [PinID] ,
		 t.[Title] AS [Title] ,
		 t.[URL] AS [URL] ,
		 t.[Description] AS [Description] ,
		 t.[PinDateTime] AS [PinDateTime] ,
		 t.[RawText] AS [RawText] ,
		 t.[Operation] AS [Operation] ,
		 t.[SearchText] AS [SearchText] ,
		 COALESCE(t3.[CitationTitle],'') AS [Citation] ,
		 COALESCE(t4.[SignalTitle],'') AS [Signal] ,
		 t1.[UserID] AS [PinnedByUser] ,
		 t2.LmoDocumentID AS [PinBelongsToLmoDocument] ,
		 COALESCE(SUBSTRING(t5.[LmoNoteBody],1,250),'') AS [NoteText],
		 COALESCE(t5.[LmoNoteDateTime],'') AS [NoteDateTime],
		 COALESCE(t.[PinTrail],'') AS [PinTrail],
		 COALESCE(t.[PinEvent],'') AS [PinEvent],
		 COALESCE(t3.[CitationCaption],'') AS [CitationCaption],
		 COALESCE(t3.[CitationUrl],'') AS [CitationUrl],
		 t.[DeliveryURL] AS [DeliveryURL],
		 t.[EmbedURL] AS [EmbedURL],
		 COALESCE(t3.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoPinnedItem t

					 INNER JOIN LmoUser t1
						ON t.[PinnedByUser] = t1.[UserID]
					 INNER JOIN LmoDocument t2
						ON t.[PinBelongsToLmoDocument] = t2.[LmoDocumentID]
					 LEFT OUTER JOIN LmoCitation t3
						ON t.CitationID = t3.CitationID
					 LEFT OUTER JOIN LmoSignal t4
						ON t.SignalID = t4.SignalID
					 LEFT OUTER JOIN LmoNote t5
						ON t5.[LmoNoteBelongsToLmoPinnedItem] = t.[PinID]
			WHERE
					t2.[LmoDocumentID] = @LmoDocumentId
					AND (t.[PinnedByUser] = @UserId OR t2.IsShared = 1)
					AND t.[Title] LIKE  @Filter

			ORDER BY

					t.[PinDateTime] DESC
";
				}

				// COUNT(*) always returns exactly one row, so the loop below sets count once; the rows
				// read after it set count again.
				queryCount = @"
			SELECT COUNT(*) FROM LmoPinnedItem
			WHERE PinnedByUser = @UserId AND PinBelongsToLmoDocument = @LmoDocumentId
";

				// Get Total Results for Paging
				using (SqlCeConnection cn = new SqlCeConnection(this.connectionString))
				{
					cn.Open();
					using (SqlCeCommand cmd = new SqlCeCommand(queryCount, cn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						cmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
						SqlCeDataReader dr = cmd.ExecuteReader();
						while (dr.Read())
						{
							count = dr.GetInt32(0);
						}
					}
				}


				// Get the Rows.
				using (SqlCeConnection cn = new SqlCeConnection(this.connectionString))
				{
					cn.Open();
					using (SqlCeCommand cmd = new SqlCeCommand(query, cn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						cmd.Parameters.AddWithValue("@LmoDocumentId", documentId);
						cmd.Parameters.AddWithValue("@Filter", filter);
						SqlCeDataReader dr = cmd.ExecuteReader();

						// Add the Rows manually with a running ID used for paging.
						int i = 1;

						// Values are read by ordinal, so the SELECT list and this array must
						// change together. The leading i++ gives IDs 1, 2, 3 in the query's
						// newest-first order, which is the order the page range is taken from.
						while (dr.Read())
						{
							dtResult.Rows.Add(new object[]{
						i++,
						dr.GetString(0),
						dr.GetString(1),
						dr.GetString(2),
						dr.GetString(3),
						dr.GetDateTime(4),
						dr.GetString(5),
						dr.GetString(6),
						dr.GetString(7),
						dr.GetString(8),
						dr.GetString(9),
						dr.GetString(10),
						dr.GetString(11),
						dr.GetString(12),
						dr.GetDateTime(13),
						dr.GetString(14),
						dr.GetString(15),
						dr.GetString(16),
						dr.GetString(17),
						dr.GetString(18),
						dr.GetString(19),
						dr.GetString(20)
						});
						}
						// The total for paging is the number of rows listed, shared pins and filter included.
						count = dtResult.Rows.Count;
					}
				}

				#region PAGINATION
				// Pagination
				LmoPinnedItem lmoPinnedItem;
				string selectFilter;
				// Page bounds are inclusive and 1-based: pageNum 3 with pageSize 10 gives start 21
				// and end 30, so IDs 21 to 30. A pageSize of 0 gives start 1 and end 0 for page 1
				// and therefore no rows. A page past the last row yields an empty list.
				int start = (pageNum - 1) * pageSize + 1;
				int end = (((pageNum - 1) * pageSize) + pageSize);
				selectFilter = "ID >= " + start + " AND ID <= " + end;
				string sortExpression = "";
				DataRow[] foundRows;
				// Rows added to a new table without AcceptChanges stay in the Added state, so this
				// row-state argument keeps every row and only the ID range filters.
				foundRows = dtResult.Select(selectFilter, sortExpression, DataViewRowState.Added);
				foreach (DataRow dr in foundRows)
				{
					lmoPinnedItem = new LmoPinnedItem();
					// Indexes here are one higher than the reader ordinals because column 0 holds
					// the running ID.
					lmoPinnedItem.PinID = dr[1].ToString();
					lmoPinnedItem.Title = dr[2].ToString();
					// Uri(string) needs an absolute URI and throws UriFormatException otherwise;
					// an empty value leaves URL unset.
					if (!string.IsNullOrEmpty(dr[3].ToString()))
					{
						lmoPinnedItem.URL = new Uri(dr[3].ToString());
					}
					lmoPinnedItem.Description = dr[4].ToString();
					lmoPinnedItem.PinDateTime = DateTime.Parse(dr[5].ToString());
					lmoPinnedItem.RawText = dr[6].ToString();
					lmoPinnedItem.Operation = dr[7].ToString();
					lmoPinnedItem.SearchText = dr[8].ToString();
					lmoPinnedItem.PinCitation = dr[9].ToString();
					lmoPinnedItem.PinSignal = dr[10].ToString();
					lmoPinnedItem.PinUser = dr[11].ToString();
					lmoPinnedItem.PinDocument = dr[12].ToString();
					lmoPinnedItem.PinNotePreview = dr[13].ToString();
					// The note date is parsed only when a note preview exists, so pins without a
					// note leave PinNoteDateTime unset.
					if (!string.IsNullOrEmpty(lmoPinnedItem.PinNotePreview))
					{
						lmoPinnedItem.PinNoteDateTime = DateTime.Parse(dr[14].ToString());
					}
					lmoPinnedItem.PinTrail = dr[15].ToString();
					lmoPinnedItem.PinEvent = dr[16].ToString();
					lmoPinnedItem.PinCitationCaption = dr[17].ToString();
					lmoPinnedItem.PinCitationUrl = dr[18].ToString();

					// DeliveryURL and EmbedURL follow the same rule as URL: empty leaves the
					// property unset, and non-empty text must form an absolute URI.
					if (!string.IsNullOrEmpty(dr[19].ToString()))
					{
						lmoPinnedItem.DeliveryURL = new Uri(dr[19].ToString());
					}

					if (!string.IsNullOrEmpty(dr[20].ToString()))
					{
						lmoPinnedItem.EmbedURL = new Uri(dr[20].ToString());
					}

					// An empty value leaves PinShepSignalUrl unset rather than storing an empty
					// string.
					if (!string.IsNullOrEmpty(dr[21].ToString()))
					{
						lmoPinnedItem.PinShepSignalUrl = dr[21].ToString();
					}

					results.Add(lmoPinnedItem);
				}
				#endregion
			}
			// Returns an empty list when no row matches or the page lies beyond the last row.
			return results;
		}

		/// <summary>
		/// Returns one page of pins across all documents, newest first: the user's own pins plus
		/// every pin on any document flagged IsShared. It uses the same count, load and page steps
		/// as GetAllPinnedItemsForALmoDocument. Only the fields up to the note date are loaded, so
		/// trail, event, caption, citation URL and the delivery, embed and signal URLs stay unset
		/// on the returned items.
		/// </summary>
		public List<LmoPinnedItem> GetMyPinnedItemsForAllLmoDocuments(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
		{
			RouteToUserDb(userId);

			string query;
			string queryCount;
			List<LmoPinnedItem> results = new List<LmoPinnedItem>();

			using (DataTable dtResult = new DataTable("ResultTable"))
			{
				//Add Columns to the Table
				dtResult.Columns.Add("ID", typeof(int));
				dtResult.Columns.Add("PinID", typeof(string));
				dtResult.Columns.Add("Title", typeof(string));
				dtResult.Columns.Add("URL", typeof(string));
				dtResult.Columns.Add("Description", typeof(string));
				dtResult.Columns.Add("PinDateTime", typeof(DateTime));
				dtResult.Columns.Add("RawText", typeof(string));
				dtResult.Columns.Add("Operation", typeof(string));
				dtResult.Columns.Add("SearchText", typeof(string));
				dtResult.Columns.Add("Citation", typeof(string));
				dtResult.Columns.Add("Signal", typeof(string));
				dtResult.Columns.Add("PinnedByUser", typeof(string));
				dtResult.Columns.Add("PinBelongsToLmoDocument", typeof(string));
				dtResult.Columns.Add("NoteText", typeof(string));
				dtResult.Columns.Add("NoteDateTime", typeof(DateTime));
				// With no filter the WHERE clause has only the owner-or-shared condition, so every
				// shared document in the database contributes its pins.
				if (string.IsNullOrEmpty(filter))
				{
					query = @"
			SELECT

		 t.[PinID] AS [PinID] ,
		 t.[Title] AS [Title] ,
		 t.[URL] AS [URL] ,
		 t.[Description] AS [Description] ,
		 t.[PinDateTime] AS [PinDateTime] ,
		 t.[RawText] AS [RawText] ,
		 t.[Operation] AS [Operation] ,
		 t.[SearchText] AS [SearchText] ,
		 COALESCE(t3.[CitationTitle],'') AS [Citation] ,
		 COALESCE(t4.[SignalTitle],'') AS [Signal] ,
		 t1.[UserID] AS [PinnedByUser] ,
		 t2.LmoDocumentID AS [PinBelongsToLmoDocument] ,
		 COALESCE(SUBSTRING(t5.[LmoNoteBody],1,250),'') AS [NoteText],
		 COALESCE(t5.[LmoNoteDateTime],'') AS [NoteDateTime],
		 COALESCE(t3.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoPinnedItem t

					 INNER JOIN LmoUser t1
						ON t.[PinnedByUser] = t1.[UserID]
					 INNER JOIN LmoDocument t2
						ON t.[PinBelongsToLmoDocument] = t2.[LmoDocumentID]
					 LEFT OUTER JOIN LmoCitation t3
						ON t.CitationID = t3.CitationID
					 LEFT OUTER JOIN LmoSignal t4
						ON t.SignalID = t4.SignalID
					 LEFT OUTER JOIN LmoNote t5
						ON t5.[LmoNoteBelongsToLmoPinnedItem] = t.[PinID]
			WHERE
					(t.[PinnedByUser] = @UserId OR t2.IsShared = 1)

			ORDER BY

			 t.[PinDateTime]  DESC
";
				}
				else
				{

					// As in the per-document method, the filter is used as the LIKE pattern
					// exactly as passed.
					query = @"
			SELECT

		 t.[PinID] AS [PinID] ,
		 t.[Title] AS [Title] ,
		 t.[URL] AS [URL] ,
		 t.[Description] AS [Description] ,
		 t.[PinDateTime] AS [PinDateTime] ,
		 t.[RawText] AS [RawText] ,
		 t.[Operation] AS [Operation] ,
		 t.[SearchText] AS [SearchText] ,
		 COALESCE(t3.[CitationTitle],'') AS [Citation] ,
		 COALESCE(t4.[SignalTitle],'') AS [Signal] ,
		 t1.[UserID] AS [PinnedByUser] ,
		 t2.LmoDocumentID AS [PinBelongsToLmoDocument] ,
		 COALESCE(SUBSTRING(t5.[LmoNoteBody],1,250),'') AS [NoteText],
		 COALESCE(t5.[LmoNoteDateTime],'') AS [NoteDateTime],
		 COALESCE(t3.ShepSignalUrl,'') AS [ShepSignalUrl]

			FROM
					LmoPinnedItem t

					 INNER JOIN LmoUser t1
						ON t.[PinnedByUser] = t1.[UserID]
					 INNER JOIN LmoDocument t2
						ON t.[PinBelongsToLmoDocument] = t2.[LmoDocumentID]
					 LEFT OUTER JOIN LmoCitation t3
						ON t.CitationID = t3.CitationID
					 LEFT OUTER JOIN LmoSignal t4
						ON t.SignalID = t4.SignalID
					 LEFT OUTER JOIN LmoNote t5
						ON t5.[LmoNoteBelongsToLmoPinnedItem] = t.[PinID]
			WHERE
					(t.[PinnedByUser] = @UserId OR t2.IsShared = 1)
					AND t.[Title] LIKE @Filter

			ORDER BY

			 t.[PinDateTime] DESC
";
				}

				// This total counts every pin stored with this user as PinnedByUser, with no
				// document or filter condition; the rows read after it set count again.
				queryCount = @"
			SELECT COUNT(*) FROM LmoPinnedItem
			WHERE PinnedByUser = @UserId
";

				// Get Total Results for Paging
				using (SqlCeConnection cn = new SqlCeConnection(this.connectionString))
				{
					cn.Open();
					using (SqlCeCommand cmd = new SqlCeCommand(queryCount, cn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						SqlCeDataReader dr = cmd.ExecuteReader();
						while (dr.Read())
						{
							count = dr.GetInt32(0);
						}
					}
				}


				// Get the Rows.
				using (SqlCeConnection cn = new SqlCeConnection(this.connectionString))
				{
					cn.Open();
					using (SqlCeCommand cmd = new SqlCeCommand(query, cn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						cmd.Parameters.AddWithValue("@Filter", filter);
						SqlCeDataReader dr = cmd.ExecuteReader();

						// Add the Rows manually with a running ID used for paging.
						int i = 1;

						// The array stops at ordinal 13, matching the 15 table columns: the
						// running ID followed by reader values 0 to 13.
						while (dr.Read())
						{
							dtResult.Rows.Add(new object[]{
						i++,
						dr.GetString(0),
						dr.GetString(1),
						dr.GetString(2),
						dr.GetString(3),
						dr.GetDateTime(4),
						dr.GetString(5),
						dr.GetString(6),
						dr.GetString(7),
						dr.GetString(8),
						dr.GetString(9),
						dr.GetString(10),
						dr.GetString(11),
						dr.GetString(12),
						dr.GetDateTime(13)
						});
						}
						// The total for paging is the number of rows listed, shared pins and filter included.
						count = dtResult.Rows.Count;
					}
				}

				#region PAGINATION
				// Pagination
				LmoPinnedItem lmoPinnedItem;
				string selectFilter;
				// Same inclusive range as above: pageNum 1 with pageSize 25 covers IDs 1 to 25,
				// and pageNum 2 covers 26 to 50.
				int start = (pageNum - 1) * pageSize + 1;
				int end = (((pageNum - 1) * pageSize) + pageSize);
				selectFilter = "ID >= " + start + " AND ID <= " + end;
				string sortExpression = "";
				DataRow[] foundRows;
				// Every loaded row is still in the Added state, so only the ID range decides which
				// rows are kept.
				foundRows = dtResult.Select(selectFilter, sortExpression, DataViewRowState.Added);
				foreach (DataRow dr in foundRows)
				{
					lmoPinnedItem = new LmoPinnedItem();
					// Table indexes run one above the reader ordinals because of the leading ID
					// column.
					lmoPinnedItem.PinID = dr[1].ToString();
					lmoPinnedItem.Title = dr[2].ToString();
					// An empty URL leaves the property unset; non-empty text must be an absolute
					// URI or Uri throws.
					if (!string.IsNullOrEmpty(dr[3].ToString()))
					{
						lmoPinnedItem.URL = new System.Uri(dr[3].ToString());
					}
					lmoPinnedItem.Description = dr[4].ToString();
					lmoPinnedItem.PinDateTime = DateTime.Parse(dr[5].ToString());
					lmoPinnedItem.RawText = dr[6].ToString();
					lmoPinnedItem.Operation = dr[7].ToString();
					lmoPinnedItem.SearchText = dr[8].ToString();
					lmoPinnedItem.PinCitation = dr[9].ToString();
					lmoPinnedItem.PinSignal = dr[10].ToString();
					lmoPinnedItem.PinUser = dr[11].ToString();
					lmoPinnedItem.PinDocument = dr[12].ToString();
					lmoPinnedItem.PinNotePreview = dr[13].ToString();
					// Pins without a note keep PinNoteDateTime unset; the date is parsed only when
					// a preview is present.
					if (!string.IsNullOrEmpty(lmoPinnedItem.PinNotePreview))
					{
						lmoPinnedItem.PinNoteDateTime = DateTime.Parse(dr[14].ToString());
					}
					results.Add(lmoPinnedItem);
				}
				#endregion
			}

			// An empty list means no pin matched or the requested page starts after the last
			// loaded row.
			return results;
		}
		#endregion
	}
}
