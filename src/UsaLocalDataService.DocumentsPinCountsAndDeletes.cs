/*
 * Deletes users, documents and pins from a local SQL Server Compact database, and adds, updates
 * and counts documents, pins and notes. After its argument check, each public method calls
 * RouteToUserDb with the caller's userId before opening any SqlCeConnection from connectionString.
 * Each lookup opens its own connection, and each multi-table delete shares one connection and one
 * transaction. Write methods return -1 on failure and 0 on success; those that first count the
 * target row return 1 when it is missing. Every successful write ends with ShrinkLocalDb, and the
 * add and update paths first call IsLocalDbSizeReachedMaxLimit and, when it returns true,
 * CleanUpLocalDbDeletingPinsAndEvents.
 */
using System;
using System.ServiceModel;
using System.Text;
using System.Data;
using System.Data.SqlServerCe;
using Telbeno.Lmo.UsaContracts;

namespace Telbeno.Lmo.UsaService
{
	/// <summary>
	/// Implements a WCF local service for LMO pin functions.
	/// </summary>
	public partial class UsaLocalDataService : IUserStorageService
	{		
		/// <summary>
		/// Removes a user row together with the notes and pins recorded under that user's ID.
		/// Returns 0 after commit, 1 when the count of matching LmoUser rows is not exactly one,
		/// and -1 after a rollback. RouteToUserDb receives userId while every query here matches on
		/// user.UserID.
		/// </summary>
		public int DeleteLmoUser( bool localUsa, string userId, LmoUser user )
		{
			if ( user == null ) throw new ArgumentNullException( "user" );
			RouteToUserDb( userId );

			string qry;
			int delUserResult		= -1;
			int userExistCount		= 0;

			qry = @"
				SELECT COUNT(*)
				FROM LmoUser WITH(NOLOCK)
				WHERE UserID = @UserID
";
			// The count runs on its own connection, which is closed before the delete transaction
			// opens; the loop keeps the single COUNT value.
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@UserID", user.UserID );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) userExistCount = reader.GetInt32( 0 );
				}
			}

			// Only a count of exactly one proceeds; zero, and also two or more, take the branch
			// that returns 1.
			if ( userExistCount == 1 ) // user exists in the table, delete it
			{
				using ( var conn = new SqlCeConnection( connectionString ) )
				{
					conn.Open();
					// All three deletes share this transaction, so a failure in a later statement
					// also undoes the earlier ones, leaving notes, pins and the user row as they
					// were.
					var trans = conn.BeginTransaction( IsolationLevel.ReadCommitted ); // lock the tables until the transaction succeeds or fails
					
					// delete notes entry
					qry = @"
						DELETE FROM LmoNote
						WHERE
							[LmoNoteByUser] = @UserID
";
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						// Only a SqlCeException is caught; it rolls back and returns -1 before any
						// later statement runs.
						try
						{
							cmd.Parameters.AddWithValue( "@UserID", user.UserID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}

					// delete pinneditem entry
					qry = @"
						DELETE FROM LmoPinnedItem
						WHERE
							[PinnedByUser] = @UserID
";
					// Pins follow notes and the user row goes last, so the rows that refer to the
					// user's ID are gone before the row they refer to.
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						try
						{
							cmd.Parameters.AddWithValue( "@UserID", user.UserID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}

					// delete LmoUser entry
					qry = @"
						DELETE FROM LmoUser
						WHERE
							[UserID] = @UserID
";
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						try
						{
							cmd.Parameters.AddWithValue( "@UserID", user.UserID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}
					// CommitMode.Immediate flushes the committed changes to the database file at
					// commit instead of deferring them.
					trans.Commit( CommitMode.Immediate );

					delUserResult	= 0;
					// Reached only after a successful commit; every -1 path returns before it.
					ShrinkLocalDb();
				}
			}
			else // user does not exist in the table
			{
				delUserResult	= 1;
			}

			return delUserResult;
		}

		/// <summary>
		/// Inserts a document row, or hands an existing one to UpdateLmoDocumentOrEmail and returns
		/// that result. Returns -1 when the type title matches no LmoDocumentType row or the insert
		/// throws a SqlCeException, and 0 after an insert.
		/// </summary>
		public int AddLmoDocumentOrEmail( bool localUsa, string userId, LmoDocument doc  )
		{
			if ( doc == null ) throw new ArgumentNullException( "doc" );
			RouteToUserDb( userId );

			// The size check and cleanup run before any lookup, so space is freed ahead of the
			// insert; when the document already exists, UpdateLmoDocumentOrEmail repeats this
			// check.
			if ( IsLocalDbSizeReachedMaxLimit( localUsa, userId ) ) 
				CleanUpLocalDbDeletingPinsAndEvents();
			
			string qry;
			long docTypeId			= 0;
			int addDocResult		= -1;
			int docExistCount		= 0;

			qry = @"
		SELECT COUNT(*)
		FROM LmoDocument WITH(NOLOCK)
		WHERE [LmoDocumentID] = @LmoDocumentID
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) docExistCount = reader.GetInt32( 0 );
				}
			}

			// Resolves the type title to its ID; if several rows share a title, the loop keeps the
			// last one read, and with no match docTypeId stays 0.
			qry = @"
		SELECT [DocumentTypeID] FROM [LmoDocumentType]
		WHERE [DocumentTypeTitle] = @LmoDocumentType
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentType", doc.DocumentType );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) docTypeId = reader.GetInt64( 0 );
				}
			}

			// A type ID of 0 counts as unknown, so -1 is returned before anything is written, even
			// for a document that already exists.
			if ( docTypeId == 0 ) return -1;


			// Existence is decided by the earlier separate query, and the insert runs without a
			// transaction; for example a count of 0 inserts, while a count of 1 goes to the
			// update.
			if ( docExistCount == 0 ) // if document does not exist in the dbase, insert it in table
			{
				qry = @"
							INSERT INTO LmoDocument
									(
				 [LmoDocumentID] ,
				 [Title] ,
				 [IsShared] ,
				 [ComputerName] ,
				 [Location] ,
				 [LmoDocumentTypeID] ,
				 [TouchPoint]
									)
									VALUES
									(
				 @LmoDocumentID ,
				 @Title ,
				 @IsShared ,
				 @ComputerName ,
				 @Location ,
				 @documentTypeId ,
				 @TouchPoint
									)
";
				using ( var conn = new SqlCeConnection( connectionString ) )
				{
					conn.Open();
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
						cmd.Parameters.AddWithValue( "@Title", doc.Title );
						cmd.Parameters.AddWithValue( "@IsShared", doc.IsShared );
						cmd.Parameters.AddWithValue( "@ComputerName", doc.ComputerName );
						cmd.Parameters.AddWithValue( "@Location", doc.Location );
						cmd.Parameters.AddWithValue( "@documentTypeId", docTypeId );
						cmd.Parameters.AddWithValue( "@TouchPoint", doc.TouchPoint );
						
						// Only a SqlCeException becomes -1; any other exception propagates to the
						// caller, and ShrinkLocalDb is skipped either way.
						try
						{
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							return -1;
						}
						addDocResult		= 0;
						ShrinkLocalDb();
					}
				}
			}
			else // update the document if it already exists
			{
				// The update repeats the size check, the existence count and the type lookup on
				// its own connections, then returns 0, 1 or -1 by its own rules.
				return UpdateLmoDocumentOrEmail( localUsa, userId, doc );
			}

			return addDocResult;
		}

		/// <summary>
		/// Overwrites every non-key column of an existing document row with the values from doc.
		/// Returns -1 for an unknown type title or a SqlCeException during the update, 0 after the
		/// update, and 1 when the count of rows with that ID is not exactly one.
		/// </summary>
		public int UpdateLmoDocumentOrEmail( bool localUsa, string userId, LmoDocument doc )
		{
			if ( doc == null ) throw new ArgumentNullException( "doc" );
			RouteToUserDb( userId );

			if ( IsLocalDbSizeReachedMaxLimit( localUsa, userId ) ) 
				CleanUpLocalDbDeletingPinsAndEvents();

			string qry;
			int updateDocResult		= -1;
			int docExistCount		= 0;
			long docTypeId			= 0;

			qry = @"
				SELECT COUNT(*)
				FROM LmoDocument WITH(NOLOCK)
				WHERE [LmoDocumentID] = @LmoDocumentID
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();

				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) docExistCount = reader.GetInt32( 0 );
				}
			}

			qry = @"
		SELECT [DocumentTypeID] FROM [LmoDocumentType]
		WHERE [DocumentTypeTitle] = @LmoDocumentType
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentType", doc.DocumentType );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) docTypeId = reader.GetInt64( 0 );
				}
			}

			// Checked before existence is acted on, so an unknown type yields -1 even when the
			// document does not exist.
			if ( docTypeId == 0 ) return -1;

			if ( docExistCount == 1 ) // if document exist in the dbase, update it
			{
				qry = @"
							UPDATE LmoDocument WITH(UPDLOCK) SET
							 [Title] = @Title ,
							 [IsShared] = @IsShared ,
							 [ComputerName] = @ComputerName ,
							 [Location] = @Location ,
							 [LmoDocumentTypeID] = @documentTypeId ,
							 [TouchPoint] = @TouchPoint
								WHERE
									[LmoDocumentID] = @LmoDocumentID
";
				using ( var conn = new SqlCeConnection( connectionString ) )
				{
					conn.Open();
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						// Parameters bind by name, so their order need not follow the SET list;
						// LmoDocumentID is used only in the WHERE clause, so the key itself is
						// never changed.
						cmd.Parameters.AddWithValue( "@Title", doc.Title );
						cmd.Parameters.AddWithValue( "@IsShared", doc.IsShared );
						cmd.Parameters.AddWithValue( "@ComputerName", doc.ComputerName );
						cmd.Parameters.AddWithValue( "@Location", doc.Location );
						cmd.Parameters.AddWithValue( "@documentTypeId", docTypeId );
						cmd.Parameters.AddWithValue( "@TouchPoint", doc.TouchPoint );
						cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
						
						try
						{
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							return -1;
						}
						updateDocResult = 0;
						ShrinkLocalDb();
					}
				}
			}
			else // document doesnt exist return that the document doesnt exist for te specified documentId
			{
				// Nothing is written on this path, and ShrinkLocalDb is not called.
				updateDocResult = 1;
			}

			return updateDocResult;
		}

		/// <summary>
		/// Removes a document together with every pin on it and every note on those pins, whoever
		/// wrote them. Returns 0 after commit, 1 when the ID does not match exactly one row, and -1
		/// after a rollback.
		/// </summary>
		public int DeleteLmoDocumentOrEmail( bool localUsa, string userId, LmoDocument doc )
		{
			if ( doc == null ) throw new ArgumentNullException( "doc" );
			RouteToUserDb( userId );

			string qry;
			int delDocResult		= -1;
			int docExistCount		= 0;

			qry = @"
				SELECT COUNT(*)
				FROM LmoDocument WITH(NOLOCK)
				WHERE [LmoDocumentID] = @LmoDocumentID
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) docExistCount = reader.GetInt32( 0 );
				}
			}

			if ( docExistCount == 1 ) // document exists in the table, delete it
			{
				using ( var conn = new SqlCeConnection( connectionString ) )
				{
					conn.Open();
					var trans = conn.BeginTransaction( IsolationLevel.ReadCommitted ); // lock the tables until the transaction succeeds or fails
					
					// delete notes
					qry = @"
						DELETE FROM LmoNote
						WHERE LmoNoteBelongsToLmoPinnedItem IN
						(
							SELECT PinID FROM LmoPinnedItem
							WHERE PinBelongsToLmoDocument = @LmoDocumentID
						)

						-- The following TSQL doesnt work on SQL CE
						--DELETE FROM LmoNote
						--FROM LmoNote n
						--INNER JOIN LmoPinnedItem p
						--ON n.[LmoNoteBelongsToLmoPinnedItem] = p.[PinID]
						--WHERE p.[PinBelongsToLmoDocument] = '@LmoDocumentID'
";
					// Notes must go first: they are found through the pins'
					// PinBelongsToLmoDocument, and once the pins are deleted the subquery would
					// match nothing. For example, take document D with pins P1 and P2 and note N1
					// on P1: this step removes N1, the next removes P1 and P2, and the last
					// removes D.
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						try
						{
							cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}

					// delete pinneditems
					qry = @"
						DELETE FROM LmoPinnedItem
						WHERE
							[PinBelongsToLmoDocument] = @LmoDocumentID
";
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						try
						{
							cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}

					// delete LmoDocument entry
					qry = @"
						DELETE FROM LmoDocument
						WHERE
							[LmoDocumentID] = @LmoDocumentID
";
					using ( var cmd = new SqlCeCommand( qry, conn ) )
					{
						try
						{
							cmd.Parameters.AddWithValue( "@LmoDocumentID", doc.DocumentID );
							cmd.Transaction = trans;
							cmd.ExecuteNonQuery();
						}
						catch ( SqlCeException )
						{
							trans.Rollback();
							return -1;
						}
					}
					trans.Commit( CommitMode.Immediate );

					delDocResult	= 0;
					ShrinkLocalDb();
				}
			}
			else // document does not exist in the table
			{
				delDocResult	= 1;
			}

			return delDocResult;
		}
		

		/// <summary>
		/// Removes every note whose LmoNoteByUser is userId and every pin that user made, in one
		/// transaction, but keeps the LmoUser row and the documents. There is no existence check,
		/// so with nothing to delete it still commits and returns 0. A SqlCeException in either
		/// delete rolls back and returns -1.
		/// </summary>
		public int DeleteAllPinsForUser( bool localUsa, string userId )
		{
			RouteToUserDb( userId );

			string qry;
			int delAllPinForUserResult		= -1;

			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				var trans = conn.BeginTransaction( IsolationLevel.ReadCommitted ); // lock the tables until the transaction succeeds or fails
				
				// delete notes entry
				qry = @"
						DELETE FROM LmoNote
						WHERE [LmoNoteByUser] = @userId
";
				// Matches on the userId argument itself and deletes notes before pins, in the same
				// order as DeleteLmoUser.
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					try
					{
						cmd.Parameters.AddWithValue( "@userId", userId );
						cmd.Transaction = trans;
						cmd.ExecuteNonQuery();
					}
					catch ( SqlCeException )
					{
						trans.Rollback();
						return -1;
					}
				}

				// delete pinneditem entry
				qry = @"
						DELETE FROM LmoPinnedItem
						WHERE [PinnedByUser] = @userId
";
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					try
					{
						cmd.Parameters.AddWithValue( "@userId", userId );
						cmd.Transaction = trans;
						cmd.ExecuteNonQuery();
					}
					catch ( SqlCeException )
					{
						trans.Rollback();
						return -1;
					}
				}
				trans.Commit( CommitMode.Immediate );

				delAllPinForUserResult		= 0;
				ShrinkLocalDb();
			}

			return delAllPinForUserResult;
		}

		/// <summary>
		/// Counts the pins on documentId that userId may see: its own pins, or every pin when the
		/// document is shared. For example, a shared document D with one pin by user A and one by
		/// user B gives 2 for A; with IsShared 0, A gets 1. There is no catch here, so a
		/// SqlCeException propagates.
		/// </summary>
		public int GetPinCountForALmoDocument( bool localUsa, string userId, string documentId )
		{
			RouteToUserDb( userId );

			string qry;
			int pinCount				= -1;

			qry = @"
		 SELECT COUNT(*) FROM
			(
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

					WHERE
							t2.[LmoDocumentID] = @LmoDocumentId
							AND (t.[PinnedByUser] = @UserId OR t2.IsShared = 1)
			) AS PinCountResult
";
			// The inner joins drop pins whose user or document row is missing, while the outer
			// joins keep pins that have no citation or signal. Only the row count is read, so the
			// selected columns do not affect the result.
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@LmoDocumentId", documentId );
					cmd.Parameters.AddWithValue( "@UserId", userId );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) pinCount = reader.GetInt32( 0 );
				}
			}

			// COUNT(*) returns one row, so a completed read replaces -1 with a value of 0 or more.
			return pinCount;
		}

		/// <summary>
		/// Returns the note that userId wrote on pinId, or null when none matches. The WHERE clause
		/// filters on LmoNote's own columns, so the outer joins add no filtering.
		/// </summary>
		public LmoNote GetLmoNoteForPinnedItem( bool localUsa, string userId, string pinId )
		{
			RouteToUserDb( userId );

			string qry;
			LmoNote note = null;

			qry = @"
			SELECT

		 t.[LmoNoteID] AS [LmoNoteID] ,
		 t.[LmoNoteDateTime] AS [LmoNoteDateTime] ,
		 t.[LmoNoteBody] AS [LmoNoteBody] ,
		 t.[LmoNoteByUser] AS [LmoNoteByUser] ,
		 t.[LmoNoteBelongsToLmoPinnedItem] AS [LmoNoteBelongsToLmoPinnedItem]

			FROM
					LmoNote t

					 LEFT OUTER JOIN LmoUser t1
						ON t.[LmoNoteByUser] = t1.[UserID]
					 LEFT OUTER JOIN LmoPinnedItem t2
						ON t.[LmoNoteBelongsToLmoPinnedItem] = t2.[PinID]

			WHERE
					LmoNoteByUser = @UserId
					AND LmoNoteBelongsToLmoPinnedItem = @PinId
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@PinId", pinId );
					cmd.Parameters.AddWithValue( "@UserId", userId );
					SqlCeDataReader reader = cmd.ExecuteReader();
					// Each row builds a new LmoNote and overwrites note, so when several rows
					// match, the last one read is returned. Columns are read by position in the
					// SELECT order, 0 to 4.
					while ( reader.Read() )
					{
						note						= new LmoNote();
						note.NoteID					= reader.GetString( 0 );
						note.NoteDateTime			= reader.GetDateTime( 1 );
						note.NoteBody				= reader.GetString( 2 );
						note.UserID					= reader.GetString( 3 );
						note.PinID					= reader.GetString( 4 );
					}
				}
			}

			return note;
		}

		/// <summary>
		/// Counts the pins made by userId across all documents. With the document join commented
		/// out of the SQL, a pin counts even without a matching LmoDocument row, and pins by other
		/// users on shared documents are not included. The join to LmoUser still requires the
		/// user's row to exist.
		/// </summary>
		public int GetPinCountForAllLmoDocuments( bool localUsa, string userId )
		{
			RouteToUserDb( userId );

			string qry;
			int pinCount				= -1;

			qry = @"
		 SELECT COUNT(*) FROM
			(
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
				 COALESCE(t3.ShepSignalUrl,'') AS [ShepSignalUrl]

					FROM
							LmoPinnedItem t

							 INNER JOIN LmoUser t1
								ON t.[PinnedByUser] = t1.[UserID]
							 --INNER JOIN LmoDocument t2
								--ON t.[PinBelongsToLmoDocument] = t2.[LmoDocumentID]
							 LEFT OUTER JOIN LmoCitation t3
								ON t.CitationID = t3.CitationID
							 LEFT OUTER JOIN LmoSignal t4
								ON t.SignalID = t4.SignalID

					WHERE
							t.[PinnedByUser] = @UserId
			) AS PinCountResult
";
			using ( var conn = new SqlCeConnection( connectionString ) )
			{
				conn.Open();
				using ( var cmd = new SqlCeCommand( qry, conn ) )
				{
					cmd.Parameters.AddWithValue( "@UserId", userId );
					SqlCeDataReader reader = cmd.ExecuteReader();
					while ( reader.Read() ) pinCount = reader.GetInt32( 0 );
				}
			}

			// As in the single-document count, -1 remains only if no row is read.
			return pinCount;
		}
	}
}
