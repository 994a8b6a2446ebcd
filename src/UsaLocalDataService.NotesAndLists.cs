/*
 * Stores and reads per-user data in a local SQL Server Compact database: one note per user and
 * pinned item, plus paged, optionally filtered lists of users and documents. Every public method
 * calls RouteToUserDb before it opens a connection, and each query then opens its own
 * SqlCeConnection from the shared connectionString field. The note methods run a COUNT query first
 * and use it to choose between insert and update, or between delete and nothing. The list methods
 * load every matching row into a temporary DataTable with a 1-based running ID, set the ref count
 * from it, and then cut one page out by ID range.
 */
#region Headers

using System;
using System.Data;
using System.Text;
using System.Security;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.ServiceModel;
using Telbeno.Lmo.UsaContracts;

#endregion

namespace Telbeno.Lmo.UsaService
{
    public partial class UsaLocalDataService : IUserStorageService
    {
        #region Private Fields

        private static object syncRoot = new object();

        #endregion

        #region Public Methods

		/// <summary>
		/// Adds Lmo note for pinned item
		/// </summary>
		/// <param name="userId">User</param>
		/// <param name="note">Note</param>
		public int AddLmoNoteForPinnedItem(bool localUsa, string userId, LmoNote note)
		{
			// A null note throws before any routing or database work happens.
			if (note == null)
			{
				throw new ArgumentNullException("note");
			}

            // This runs before the size check and every query, so they all use the connection
            // string for this user's database.
            RouteToUserDb(userId);

            // When the size check reports the limit reached, cleanup runs first, so that the
            // insert or update that follows has room.
            if (IsLocalDbSizeReachedMaxLimit(localUsa, userId))
            {
                CleanUpLocalDbDeletingPinsAndEvents();
            }

			// Return codes are -1 when the insert or update throws a SqlCeException and 0 when it
			// succeeds.
			int retVal = -1;
			    int count = 0;
				{
					// The existence check keys on the userId argument and note.PinID, while the
					// insert and update below take the user from note.UserID.
					string query =
						@"
		SELECT COUNT(*)
		FROM LmoNote WITH(NOLOCK)
		WHERE [LmoNoteByUser] = @LmoNoteByUser
		AND [LmoNoteBelongsToLmoPinnedItem] = @LmoNoteBelongsToLmoPinnedItem
";
				using (SqlCeConnection conn = new SqlCeConnection(connectionString))
				{
					conn.Open();

					using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
					{
						cmd.Parameters.AddWithValue("@LmoNoteBelongsToLmoPinnedItem", note.PinID);
						cmd.Parameters.AddWithValue("@LmoNoteByUser", userId);

						SqlCeDataReader rdr = cmd.ExecuteReader();
						while (rdr.Read())
						{
							// COUNT(*) yields a single row, so count ends as the number of notes
							// for this user and pin.
							count = rdr.GetInt32(0);
						}
					}
				}
			}
			// No existing note means insert a new row; otherwise the existing row for the same
			// user and pin is overwritten.
			if (count == 0)
			{

				string query =
					@"
							INSERT INTO LmoNote
						(
				 [LmoNoteID] ,
				 [LmoNoteDateTime] ,
				 [LmoNoteBody] ,
				 [LmoNoteByUser] ,
				 [LmoNoteBelongsToLmoPinnedItem]
						)
							VALUES
						(
				 @LmoNoteID ,
				 @LmoNoteDateTime ,
				 @LmoNoteBody ,
				 @LmoNoteByUser ,
				 @LmoNoteBelongsToLmoPinnedItem
						)
";
				using (SqlCeConnection conn = new SqlCeConnection(connectionString))
				{
					conn.Open();

					using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
					{
						cmd.Parameters.AddWithValue("@LmoNoteID", note.NoteID);
						cmd.Parameters.AddWithValue("@LmoNoteDateTime", note.NoteDateTime);
						cmd.Parameters.AddWithValue("@LmoNoteBody", note.NoteBody);
						cmd.Parameters.AddWithValue("@LmoNoteByUser", note.UserID);
						cmd.Parameters.AddWithValue("@LmoNoteBelongsToLmoPinnedItem", note.PinID);
                            
                        // A SqlCeException is turned into -1 rather than passed to the caller; any
                        // other exception still propagates.
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlCeException)
                        {
                            return -1;
                        }

						retVal = 0;
					}
				}
                
			}
			else
			{
                

				// The WHERE clause matches on user and pin, so every note row for that pair gets
				// the new date and body.
				string query =
					@"
							UPDATE LmoNote WITH(UPDLOCK) SET
				[LmoNoteDateTime] = @LmoNoteDateTime ,
				[LmoNoteBody] = @LmoNoteBody ,
				[LmoNoteByUser] = @LmoNoteByUser ,
				[LmoNoteBelongsToLmoPinnedItem] = @LmoNoteBelongsToLmoPinnedItem
				WHERE
					[LmoNoteByUser] = @LmoNoteByUser
					AND [LmoNoteBelongsToLmoPinnedItem] = @LmoNoteBelongsToLmoPinnedItem
";
				using (SqlCeConnection conn = new SqlCeConnection(connectionString))
				{
					conn.Open();

					using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
					{
						cmd.Parameters.AddWithValue("@LmoNoteID", note.NoteID);
						cmd.Parameters.AddWithValue("@LmoNoteDateTime", note.NoteDateTime);
						cmd.Parameters.AddWithValue("@LmoNoteBody", note.NoteBody);
						cmd.Parameters.AddWithValue("@LmoNoteByUser", note.UserID);
						cmd.Parameters.AddWithValue("@LmoNoteBelongsToLmoPinnedItem", note.PinID);

                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlCeException)
                        {
                            return -1;
                        }

						retVal = 0;
                        // The database is shrunk after an update, but not after an insert.
                        ShrinkLocalDb();
					}
				}
			}

			return retVal;
}


		/// <summary>
		/// Deletes Lmo note for pinned item
		/// </summary>
		/// <param name="userId">User</param>
		/// <param name="pinId">Pin</param>
		public int DeleteLmoNoteForPinnedItem(bool localUsa, string userId, string pinId)
		{
            // Returns -1 if the delete throws a SqlCeException, 0 after a delete, and 1 when no
            // note exists for this user and pin.
            RouteToUserDb(userId);

			int retVal = -1;
			    int count = 0;
				{
					string query =
						@"
		SELECT COUNT(*)
		FROM LmoNote WITH(NOLOCK)
		WHERE [LmoNoteByUser] = @UserId
		AND [LmoNoteBelongsToLmoPinnedItem] = @PinId
";
				using (SqlCeConnection conn = new SqlCeConnection(connectionString))
				{
					conn.Open();

					using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						cmd.Parameters.AddWithValue("@PinId", pinId);

						SqlCeDataReader rdr = cmd.ExecuteReader();
						while (rdr.Read())
						{
							count = rdr.GetInt32(0);
						}
					}
				}
			}
			// The delete runs only when the count found at least one row, so a missing note never
			// issues a DELETE.
			if (count > 0)
			{

				string query =
					@"
							DELETE FROM LmoNote
							WHERE [LmoNoteByUser] = @UserId
							AND [LmoNoteBelongsToLmoPinnedItem] = @PinId
";
				using (SqlCeConnection conn = new SqlCeConnection(connectionString))
				{
					conn.Open();

					using (SqlCeCommand cmd = new SqlCeCommand(query, conn))
					{
						cmd.Parameters.AddWithValue("@UserId", userId);
						cmd.Parameters.AddWithValue("@PinId", pinId);
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlCeException)
                        {
                            return -1;
                        }
						retVal = 0;
                        // The database is shrunk after each successful delete.
                        ShrinkLocalDb();
					}
				}
			}
			else
			{
				// 1 tells the caller that there was nothing to delete, which is not the same as a
				// failure.
				retVal = 1;
			}

			return retVal;
		}

        /// <summary>
        /// Gets all users
        /// </summary>
        public List<LmoUser> GetAllLmoUser(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
        {
            // count is a ref parameter; on return it holds the number of rows that match the
            // filter, not the size of the returned page.
            RouteToUserDb(userId);

            string query;
            List<LmoUser> lmoUsers = new List<LmoUser>();
			DataTable tempTable = null;

			try
			{
				// ID is a running 1-based row number assigned in UserName order; the page is
				// selected by this ID and not by anything in the database.
				tempTable = new DataTable("ResultTable");
				tempTable.Columns.Add("ID", typeof(int));
				tempTable.Columns.Add("UserID", typeof(string));
        		tempTable.Columns.Add("UserName", typeof(string));
            

                    // An empty or null filter lists all users; otherwise only users whose UserID
                    // contains the filter text are listed, still ordered by UserName.
                    if (string.IsNullOrEmpty(filter))
                    {
                        query = @"
		 SELECT
			 t.[UserID] AS [UserID] ,
			 t.[UserName] AS [UserName]
		 FROM
			LmoUser t
		 ORDER BY
			t.[UserName]
";
                    }
                    else
                    {
                        query = @"
		 SELECT
			 t.[UserID] AS [UserID] ,
			 t.[UserName] AS [UserName]
		 FROM
			LmoUser t
		 WHERE
			t.[UserID] LIKE @Filter
		 ORDER BY
			t.[UserName]
";
                    }


						using (SqlCeConnection conn = new SqlCeConnection(connectionString))
						{
                            conn.Open();

							// The total counts every LmoUser row whatever the filter, until it is
							// set from the rows that the filtered query returns.
							using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(*) FROM LmoUser", conn))
							{
								SqlCeDataReader reader = cmd.ExecuteReader();
								while (reader.Read())
								{
									count = reader.GetInt32(0);
								}
							}
						}


                    using (SqlCeConnection conn = new SqlCeConnection(connectionString))
                    {
                        conn.Open();
                        using (SqlCeCommand command = new SqlCeCommand(query, conn))
                            {
                                    if (!string.IsNullOrEmpty(filter))
                                    {
                                        // The filter is wrapped in % on both sides for a substring
                                        // match, and any % or _ inside it also acts as a LIKE
                                        // wildcard.
                                        command.Parameters.AddWithValue("@Filter", "%" + filter + "%");
                                    }

									SqlCeDataReader reader = command.ExecuteReader();

							
								    // rowId gives the rows IDs 1, 2, 3 and so on in query order,
								    // which makes each ID the row's position in the sorted result.
								    int rowId = 1;
                                    while (reader.Read())
                                    {
										tempTable.Rows.Add(new object[] 
									{ 
										rowId++,
										reader.GetString(0), 
										reader.GetString(1)
									}
									);
                                    }
                                    // This overwrites the unfiltered total read above, so callers
                                    // get the number of matches and can work out the page count
                                    // from it.
                                    count = tempTable.Rows.Count;
                                    
                        }
                    }
						const int ONE_BASED = 1;
						// With pageNum 2 and pageSize 10 this gives "ID >= 11 AND ID <= 20";
						// pageNum 1 gives 1 to 10, and a pageSize of 0 gives an empty range.
						string whereClause = "ID >= " + ((pageNum-1)*pageSize+ONE_BASED) + " AND ID <= " + ((pageNum - 1) * pageSize + pageSize);
						string orderClause = "";

						// Rows added to a new table without AcceptChanges are in the Added state,
						// so this filter matches every loaded row and Select applies only the ID
						// range.
						DataRow[] foundRows = tempTable.Select(whereClause, orderClause, DataViewRowState.Added);

						foreach (DataRow row in foundRows)
						{
							LmoUser lmoUser = new LmoUser();
							// Column 0 is the paging ID, so the user fields start at column 1.
							lmoUser.UserID = row[1].ToString();
							lmoUser.UserName = row[2].ToString();
							lmoUsers.Add(lmoUser);
						}
			}
			finally
			{
				if(tempTable != null)
				tempTable.Dispose();
			}



            return lmoUsers;
        }

		/// <summary>
		/// Pages through documents joined to their type title, ordered by Title and optionally
		/// filtered on Title; it uses the same temp-table paging and ref count rules as the user
		/// listing.
		/// </summary>
		public List<LmoDocument> GetAllLmoDocument(bool localUsa, string userId, int pageSize, int pageNum, ref int count, string filter)
		{
            RouteToUserDb(userId);

            string query;
            List<LmoDocument> lmoDocuments = new List<LmoDocument>();
			DataTable tempTable = null;

			try
			{
				// The column order must match the reader ordinals used below: ID, then the seven
				// columns of the SELECT in order.
				tempTable = new DataTable("ResultTable");
				tempTable.Columns.Add("ID", typeof(int));
				tempTable.Columns.Add("LmoDocumentID", typeof(string));
        		tempTable.Columns.Add("Title", typeof(string));
				tempTable.Columns.Add("IsShared", typeof(bool));
				tempTable.Columns.Add("ComputerName", typeof(string));
				tempTable.Columns.Add("Location", typeof(string));
				tempTable.Columns.Add("DocumentTypeTitle", typeof(string));
				tempTable.Columns.Add("TouchPoint", typeof(DateTime));                   

                    if (string.IsNullOrEmpty(filter))
                    {
                        // The inner join leaves out documents whose type ID has no row in
                        // LmoDocumentType, so they never appear in the list or in the final count.
                        query = @" SELECT
				 t.[LmoDocumentID] AS [LmoDocumentID] ,
				 t.[Title] AS [Title] ,
				 t.[IsShared] AS [IsShared] ,
				 t.[ComputerName] AS [ComputerName] ,
				 t.[Location] AS [Location] ,
				 t2.[DocumentTypeTitle] AS [LmoDocumentTypeTitle] ,
				 t.[TouchPoint] AS [TouchPoint]
			FROM
					LmoDocument t
					INNER JOIN LmoDocumentType t2 ON t.LmoDocumentTypeID = t2.DocumentTypeID
			ORDER BY
					t.[Title]
";
                    }
                    else
                    {
                        query = @"SELECT
				 t.[LmoDocumentID] AS [LmoDocumentID] ,
				 t.[Title] AS [Title] ,
				 t.[IsShared] AS [IsShared] ,
				 t.[ComputerName] AS [ComputerName] ,
				 t.[Location] AS [Location] ,
				 t2.[DocumentTypeTitle] AS [LmoDocumentTypeTitle] ,
				 t.[TouchPoint] AS [TouchPoint]
			FROM
				LmoDocument t
				INNER JOIN LmoDocumentType t2 ON t.LmoDocumentTypeID = t2.DocumentTypeID
			WHERE
				t.[Title] LIKE @Filter
			ORDER BY
				t.[Title]
";
                    }

						using (SqlCeConnection conn = new SqlCeConnection(connectionString))
						{
							conn.Open();
							// The total counts every LmoDocument row with no filter and no join,
							// until it is set from the rows that the filtered, joined query returns.
							using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(*) FROM LmoDocument", conn))
							{
								SqlCeDataReader reader = cmd.ExecuteReader();
								while (reader.Read())
								{
									count = reader.GetInt32(0);
								}
							}
						}

                    using (SqlCeConnection conn = new SqlCeConnection(connectionString))
                    {
                        conn.Open();
                        using (SqlCeCommand command = new SqlCeCommand(query, conn))
                            {
                                    if (!string.IsNullOrEmpty(filter))
                                    {
                                        // The filter matches any Title containing the text,
                                        // because it is wrapped in % on both sides.
                                        command.Parameters.AddWithValue("@Filter", "%" + filter + "%");
                                    }
									
									SqlCeDataReader reader = command.ExecuteReader();
                                   
                                    int rowId = 1;
									while (reader.Read())
                                    {
										// The values are copied by ordinal, so reordering the
										// SELECT columns requires the same change here and in the
										// table schema.
										tempTable.Rows.Add(new object[] 
											{ 
												rowId++,
												reader.GetString(0),
												reader.GetString(1),
												reader.GetBoolean(2),
												reader.GetString(3),
												reader.GetString(4),
												reader.GetString(5),
												reader.GetDateTime(6)
											}
									);                        
                                    }
                                    // The final count covers only the rows that passed the join
                                    // and the filter.
                                    count = tempTable.Rows.Count;
                                    
                        }
                    }

						const int ONE_BASED = 1;
						// Example: pageNum 3 and pageSize 5 select IDs 11 through 15; a page past
						// the end returns an empty list.
						string whereClause = "ID >= " + ((pageNum-1)*pageSize+ONE_BASED) + " AND ID <= " + ((pageNum - 1) * pageSize + pageSize);
						string orderClause = "";

						DataRow[] foundRows = tempTable.Select(whereClause, orderClause, DataViewRowState.Added);

						foreach (DataRow row in foundRows)
						{
							LmoDocument lmoDocument = new LmoDocument();
							lmoDocument.DocumentID = row[1].ToString();
							lmoDocument.Title = row[2].ToString();
							// The value is turned into its string form and parsed back, so it
							// comes out as "True" or "False".
							lmoDocument.IsShared = bool.Parse(row[3].ToString());
							lmoDocument.ComputerName = row[4].ToString();
							lmoDocument.Location = row[5].ToString();
							lmoDocument.DocumentType = row[6].ToString();
							// The column holds the DateTime itself, sub-second part included.
							lmoDocument.TouchPoint = (DateTime)row[7];


							lmoDocuments.Add(lmoDocument);
						}
			}
			finally
			{
				if(tempTable != null)
				tempTable.Dispose();
			}

            // The temp table is disposed in the finally block whether or not the queries throw;
            // only the copied LmoDocument objects are returned.
            return lmoDocuments;
        }

        #endregion
    }
}
