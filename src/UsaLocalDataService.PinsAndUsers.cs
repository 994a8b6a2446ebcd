/*
 * Stores and removes pinned items and maintains user rows in a per-user SQL Server Compact
 * database. Each method returns -1 when a statement fails, 0 on success, and 1 when its pre-check
 * finds nothing to do: an existing pin or user, a missing pin or document, or a user name already
 * held by another user. Each public method first calls RouteToUserDb with the caller's userId and
 * only then opens connections from connectionString, one fresh connection per step. Pinning and
 * the user methods check the database size first and may run the cleanup routine, and every
 * successful write ends with ShrinkLocalDb. Writes made of several statements share one
 * transaction, so a failing statement rolls back the earlier ones before -1 is returned.
 */
using System.ServiceModel;
using System.Xml.XPath;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Runtime.Serialization.Json;
using System.Text;
using Telbeno.Lmo.UsaContracts;
using System.Data.SqlServerCe;

using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Telbeno.Lmo.UsaService
{
    public partial class UsaLocalDataService : IUserStorageService
    {
        #region IUserStorageService Members

		#region LmoPinnedItem CRUD methods
  
        /// <summary>
        /// Pins an item using a URL corresponding to a LMO Document.
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">The ID of the user</param>
        /// <param name="item">The properties of the item to be pinned</param>
        public int PinItemForALmoDocument(bool localUsa, string userId, LmoPinnedItem item)
        {
              // The item is dereferenced throughout the method, and item.URL must also be non-null
              // because its AbsoluteUri is read both for the duplicate check and for the insert.
              if (item == null)
              {
                throw new ArgumentNullException("item"); 
              }
              RouteToUserDb(userId);

            // The size check and any cleanup run before the lookups, so the duplicate check and
            // the citation and signal lookups below see the database as it is after cleanup.
            if (IsLocalDbSizeReachedMaxLimit(localUsa,userId))
            {
                CleanUpLocalDbDeletingPinsAndEvents();
            }
            
            string sql;
            // The -1 default is returned only from the catch blocks; every path that reaches the
            // end of the method sets result to 0 or 1.
            int result = -1;

            int pinExists = 0;
            // citationId stays empty and signalId stays 0 when their lookups find no row; the
            // empty citationId is what later selects the citation INSERT branch over the UPDATE
            // branch.
            string citationId = string.Empty;
            long signalId = 0;

              // A pin counts as a duplicate when the same document, user and absolute URL are
              // already stored; PinID is not compared, so a new PinID with the same three values
              // still yields 1 and nothing is written.
              sql =
               @"
		SELECT COUNT(*)
		FROM LmoPinnedItem WITH(NOLOCK)
		WHERE
		[PinBelongsToLmoDocument] = @PinBelongsToLmoDocument
		AND [PinnedByUser] = @PinnedByUser
		AND [URL] = @URL
";

            using (SqlCeConnection cn = new SqlCeConnection(connectionString))
              {
                    cn.Open();
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        cmd.Parameters.AddWithValue("@PinBelongsToLmoDocument", item.PinDocument);
                        cmd.Parameters.AddWithValue("@PinnedByUser", item.PinUser);
                        cmd.Parameters.AddWithValue("@URL", item.URL.AbsoluteUri);
                        SqlCeDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            // COUNT(*) always yields exactly one row, so the loop runs once and
                            // pinExists holds the number of matching pins.
                            pinExists = reader.GetInt32(0);
                        }
                    }
              }
             
             // Any count above zero skips every write and leads to the result of 1 at the end.
             if (pinExists == 0)
             {

                 // The citation is looked up by its title, not by its derived ID; if several rows
                 // share the title, the loop keeps the ID of the last row read.
                 sql = @"
		SELECT [CitationID] FROM [LmoCitation]
		WHERE [CitationTitle] = @Citation
";
                 using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                 {
                     cn.Open();
                     using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                     {
                         // A null PinCitation is replaced with an empty string on the caller's own
                         // item, so this call changes the object it was given; an empty title
                         // later skips both citation branches, and the pin gets a null CitationID.
                         if (string.IsNullOrEmpty(item.PinCitation))
                         {
                             item.PinCitation = string.Empty;
                         }

                         cmd.Parameters.AddWithValue("@Citation", item.PinCitation);
                         SqlCeDataReader reader = cmd.ExecuteReader();
                         while (reader.Read())
                         {
                             citationId = reader.GetString(0);
                         }
                     }
                 }

                 // The signal is looked up by its title; GetInt64 requires SignalID to be read as
                 // a 64-bit integer, and when several rows match, the last one read wins.
                 sql = @"
		SELECT [SignalID] FROM [LmoSignal]
		WHERE [SignalTitle] = @Signal
";
                 using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                 {
                     cn.Open();
                     using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                     {
                         // As with the citation, a null PinSignal is written back to the caller's
                         // item as an empty string before it is used as the parameter.
                         if (string.IsNullOrEmpty(item.PinSignal))
                         {
                             item.PinSignal = string.Empty;
                         }

                         cmd.Parameters.AddWithValue("@Signal", item.PinSignal);
                         SqlCeDataReader reader = cmd.ExecuteReader();
                         while (reader.Read())
                         {
                             signalId = reader.GetInt64(0);
                         }
                     }
                 }

                 using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                 {
                     cn.Open();
                     // Every statement from here to the commit shares this transaction, so a new
                     // or updated citation only lasts if the pin insert that follows also
                     // succeeds.
                     SqlCeTransaction transaction = cn.BeginTransaction(IsolationLevel.ReadCommitted);

                                                 // The insert branch runs when the title was not
                                                 // found, the update branch when it was, and neither
                                                 // runs when the citation title is empty.
                                                 if (string.IsNullOrEmpty(citationId) && !string.IsNullOrEmpty(item.PinCitation))
                                {
                                    // The CitationID is derived in SQL by removing the spaces from
                                    // the title and keeping at most its first 200 characters, for
                                    // example "Smith v. Jones" becomes "Smithv.Jones"; the pin
                                    // insert computes the same key in C#, and the two must stay in
                                    // step or pins will not point at their citation row.
                                    sql = @"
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
                                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                                    {
                                        cmd.Transaction = transaction;
                                        // The branch condition already guarantees a non-empty
                                        // PinCitation; the other three defaults replace null
                                        // caption and URLs with empty strings, again on the
                                        // caller's item, so empty strings rather than nulls are
                                        // bound.
                                        if (string.IsNullOrEmpty(item.PinCitation))
                                        {
                                            item.PinCitation = string.Empty;
                                        }
                                        if (string.IsNullOrEmpty(item.PinCitationCaption))
                                        {
                                            item.PinCitationCaption = string.Empty;
                                        }
                                        if (string.IsNullOrEmpty(item.PinCitationUrl))
                                        {
                                            item.PinCitationUrl = string.Empty;
                                        }
                                        if (string.IsNullOrEmpty(item.PinShepSignalUrl))
                                        {
                                            item.PinShepSignalUrl = string.Empty;
                                        }
                                        cmd.Parameters.AddWithValue("@Citation", item.PinCitation);
                                        cmd.Parameters.AddWithValue("@CitationCaption", item.PinCitationCaption);
                                        cmd.Parameters.AddWithValue("@CitationUrl", item.PinCitationUrl);
                                        cmd.Parameters.AddWithValue("@ShepSignalUrl", item.PinShepSignalUrl);
                                        // Only SqlCeException is caught; any other exception
                                        // leaves the method without the explicit rollback and
                                        // without a return code.
                                        try
                                        {
                                            cmd.ExecuteNonQuery();
                                        }

                                        catch (SqlCeException)
                                        {
                                            // Rolling back here ends the transaction before the
                                            // pin insert is attempted, so a citation failure
                                            // stores neither the citation nor the pin.
                                            transaction.Rollback();
                                            return -1;
                                        }
                                        result = 0;
                                    }
                                }


                                else if (!string.IsNullOrEmpty(citationId) && !string.IsNullOrEmpty(item.PinCitation))
                     {
                                // The row was found by title but is updated through the ID
                                // recomputed from that title, for example title "A B" updates
                                // CitationID "AB"; writing the same title back leaves it
                                // unchanged, so in effect only the caption and the two URLs are
                                // refreshed.
                                sql = @"
								UPDATE LmoCitation
					 SET [CitationTitle] = @Citation,
					 [CitationCaption] = @CitationCaption,
					 [CitationUrl] = @CitationUrl,
					 [ShepSignalUrl] = @ShepSignalUrl

					 WHERE [CitationID] = SUBSTRING(REPLACE(@Citation, ' ', ''),1,200)
";
                                using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                                {
                                    cmd.Transaction = transaction;
                                    // The same defaults as in the insert branch, so an update
                                    // never binds null values for the caption or URLs.
                                    if (string.IsNullOrEmpty(item.PinCitation))
                                    {
                                        item.PinCitation = string.Empty;
                                    }
                                    if (string.IsNullOrEmpty(item.PinCitationCaption))
                                    {
                                        item.PinCitationCaption = string.Empty;
                                    }
                                    if (string.IsNullOrEmpty(item.PinCitationUrl))
                                    {
                                        item.PinCitationUrl = string.Empty;
                                    }
                                    if (string.IsNullOrEmpty(item.PinShepSignalUrl))
                                    {
                                        item.PinShepSignalUrl = string.Empty;
                                    }
                                    cmd.Parameters.AddWithValue("@Citation", item.PinCitation);
                                    cmd.Parameters.AddWithValue("@CitationCaption", item.PinCitationCaption);
                                    cmd.Parameters.AddWithValue("@CitationUrl", item.PinCitationUrl);
                                    cmd.Parameters.AddWithValue("@ShepSignalUrl", item.PinShepSignalUrl);
                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }

                                    catch (SqlCeException)
                                    {
                                        // A failed citation update rolls back and returns before
                                        // the pin is inserted, just as a failed insert does.
                                        transaction.Rollback();
                                        return -1;
                                    }

                                    result = 0;
                                }
                            }       


                        // The pin insert runs in all three citation cases (inserted, updated or
                        // absent) within the same transaction.
                        sql = @"
								INSERT INTO LmoPinnedItem
								(
												[PinID]  ,
												[Title]  ,
												[URL]  ,
												[DeliveryURL]  ,
												[EmbedURL]  ,
												[Description]  ,
												[PinDateTime]  ,
												[RawText]  ,
												[Operation]  ,
												[SearchText]  ,
												[CitationID]  ,
												[SignalID]  ,
												[PinnedByUser]  ,
												[PinBelongsToLmoDocument]  ,
												[PinTrail] ,
												[PinEvent]
										)
											VALUES
											(
									 @PinID ,
									 @Title ,
									 @URL ,
									 @DeliveryURL ,
									 @EmbedURL ,
									 @Description ,
									 @PinDateTime ,
									 @RawText ,
									 @Operation ,
									 @SearchText ,
									 @citationId ,
									 @signalId ,
									 @PinnedByUser ,
									 @PinBelongsToLmoDocument ,
									 @PinTrail ,
									 @PinEvent
										)
		";

                        using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                        {
                            cmd.Transaction = transaction;
                            // PinID comes from the caller; nothing here generates it or checks it
                            // for uniqueness before the insert.
                            cmd.Parameters.AddWithValue("@PinID", item.PinID);
                            cmd.Parameters.AddWithValue("@Title", item.Title);
                            cmd.Parameters.AddWithValue("@URL", item.URL.AbsoluteUri);
                            // Optional URLs are stored as empty strings when null and as their
                            // absolute form otherwise, so these columns always receive a string.
                            if (item.DeliveryURL == null)
                            {
                                cmd.Parameters.AddWithValue("@DeliveryURL", string.Empty);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@DeliveryURL", item.DeliveryURL.AbsoluteUri);
                            }
                            if (item.EmbedURL == null)
                            {
                                cmd.Parameters.AddWithValue("@EmbedURL", string.Empty);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@EmbedURL", item.EmbedURL.AbsoluteUri);
                            }
                            cmd.Parameters.AddWithValue("@Description", item.Description);
                            cmd.Parameters.AddWithValue("@PinDateTime", item.PinDateTime);
                            cmd.Parameters.AddWithValue("@RawText", item.RawText);
                            cmd.Parameters.AddWithValue("@Operation", item.Operation);
                            cmd.Parameters.AddWithValue("@SearchText", item.SearchText);
                            // This mirrors the SQL key: Replace removes only space characters, as
                            // REPLACE(@Citation, ' ', '') does, and Substring keeps min(length,
                            // 200) characters from position 0, which matches SQL SUBSTRING
                            // starting at 1; a 250-character title without spaces keeps its first
                            // 200 characters, and a 12-character one stays whole.
                            if (!string.IsNullOrEmpty(item.PinCitation))
                            {
                                string itemPinCitation = item.PinCitation.Replace(" ","");
                                itemPinCitation = itemPinCitation.Substring(0, itemPinCitation.Length < 200 ? itemPinCitation.Length : 200);
                                cmd.Parameters.AddWithValue("@citationId", itemPinCitation);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@citationId", DBNull.Value);
                            }
                            if (signalId > -100)
                            { 
                                cmd.Parameters.AddWithValue("@signalId", signalId);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue("@signalId", DBNull.Value);
                            }
                            cmd.Parameters.AddWithValue("@PinnedByUser", item.PinUser);
                            cmd.Parameters.AddWithValue("@PinBelongsToLmoDocument", item.PinDocument);
                            cmd.Parameters.AddWithValue("@PinTrail", item.PinTrail);
                            cmd.Parameters.AddWithValue("@PinEvent", item.PinEvent);

                            try
                            {
                                // If the pin insert fails, the rollback also undoes the citation
                                // insert or update made earlier in this transaction, and -1 is
                                // returned.
                                cmd.ExecuteNonQuery();
                            }

                            catch (SqlCeException)
                            {
                                transaction.Rollback();
                                return -1;
                            }
                            // Immediate commit mode makes SQL Server Compact write the committed
                            // changes to the database file before Commit returns, rather than
                            // flushing them later.
                            transaction.Commit(CommitMode.Immediate);
                            result = 0;
                            ShrinkLocalDb();
                        }
                    }
              }
             else
             {
                 // A duplicate pin returns 1 without opening the transaction, touching citations
                 // or calling ShrinkLocalDb.
                 result = 1;
             }
            return result;
        }

        /// <summary>
        /// Pins an item using a URL corresponding to a LMO Document, MS\S username and the document's title and viewed date (or send date)
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">The ID of the user pinning the item</param>
        /// <param name="item">The properties of the item to be pinned</param>
        /// <param name="lmoUser">The LMO user entity</param>
        /// <param name="lmoDocument">The LMO document entity</param>

        public int PinItemForUserDocument(bool localUsa, string userId, LmoPinnedItem item, LmoUser lmoUser, LmoDocument lmoDocument)
        {
            // The results of AddLmoUser and AddLmoDocumentOrEmail are not checked; an existing
            // user just yields 1 there and the flow goes on, and only the pin result reaches the
            // caller. Each called method routes to the user database again on its own.
            AddLmoUser(localUsa, userId, lmoUser);

            AddLmoDocumentOrEmail(localUsa, userId, lmoDocument); 

            return PinItemForALmoDocument(localUsa, userId, item);
        }

        /// <summary>
        /// Unpins an item using a URL corresponding to a LMO Document.
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">User ID</param>
        /// <param name="item">Pin ID of the pinned item wich should be unpinned</param>
        public int UnpinItemForALmoDocument(bool localUsa, string userId, LmoPinnedItem item)
        {
            // Only item.PinID is read; the item's other fields play no part in finding or deleting
            // the pin.
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            RouteToUserDb(userId);
            string sql;
            int result = -1;

            int pinCount = 0;

            // The pin is found by PinID alone, without filtering on user or document, so any pin
            // with that ID in the routed database qualifies.
            sql = 
            @"
		SELECT COUNT(*)
		FROM LmoPinnedItem WITH(NOLOCK)
		WHERE
		[PinID] = @PinID
";
            using (SqlCeConnection cn = new SqlCeConnection(connectionString))
            {
                cn.Open();
                using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@PinID", item.PinID);
                    SqlCeDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // COUNT(*) returns a single row, so pinCount is the number of pins
                        // carrying this ID.
                        pinCount = reader.GetInt32(0);
                    }
                }
            }

            if (pinCount > 0)
            {
                using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                {
                    cn.Open();
                    // Unpinning does no size check first; it only deletes rows and shrinks
                    // afterwards.
                    SqlCeTransaction transaction = cn.BeginTransaction(IsolationLevel.ReadCommitted);

                    // Notes and events that refer to the pin are deleted before the pin itself, in
                    // one transaction, so no note or event is left pointing at a PinID that no
                    // longer exists, and a failure at any of the three steps restores all three
                    // tables.
                    sql = 
                    @"
						DELETE FROM LmoNote
						WHERE [LmoNoteBelongsToLmoPinnedItem] = @PinID
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@PinID", item.PinID);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();                            
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                    }

                    sql = 
                    @"
						DELETE FROM LmoEvent
						WHERE [EventPin] = @PinID
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@PinID", item.PinID);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                    }

                    sql = 
                    @"
						DELETE FROM LmoPinnedItem
						WHERE [PinID] = @PinID
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@PinID", item.PinID);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                        // The commit happens only after all three deletes succeed; the shrink then
                        // runs on the committed state.
                        transaction.Commit(CommitMode.Immediate);
                        result = 0;
                        ShrinkLocalDb();
                    } 
                }
            }
            else
            {
                // A PinID that matches no row returns 1 and nothing is deleted.
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Unpins all pinned results for a specified documentId
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">The ID of the user requesting the service</param>
        /// <param name="documentId">The document to unpin</param>
        public int UnpinAllForALmoDocument(bool localUsa, string userId, string documentId)
        {
            // documentId and userId are bound as given; the existence check below looks at the
            // document row, not at the user's pins.
            RouteToUserDb(userId);
            string sql;
            int result = -1;

            int lmoDocumentCount = 0;

            // For example, an existing document on which this user has no pins passes this check,
            // the three deletes remove nothing, and the method returns 0; an unknown documentId
            // returns 1.
            sql =
            @"
		SELECT COUNT(*)
		FROM LmoDocument WITH(NOLOCK)
		WHERE
		[LmoDocumentID] = @LmoDocumentID
";

            using (SqlCeConnection cn = new SqlCeConnection(connectionString))
            {
                cn.Open();
                using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                {
                    cmd.Parameters.AddWithValue("@LmoDocumentID", documentId);
                    SqlCeDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        lmoDocumentCount = reader.GetInt32(0);
                    }
                }
            }

            if (lmoDocumentCount > 0)
            {
                using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                {
                    cn.Open();
                    SqlCeTransaction transaction = cn.BeginTransaction(IsolationLevel.ReadCommitted);

                    // Notes are limited to this user's pins of this document, whoever wrote them.
                    sql =
                    @"

						DELETE FROM LmoNote
						WHERE LmoNoteBelongsToLmoPinnedItem IN
						(
							SELECT PinID FROM LmoPinnedItem
							WHERE PinBelongsToLmoDocument = @LmoDocumentID
							AND PinnedByUser = @LmoUserID
						)

						-- The following TSQL doesnt work on SQL CE
						--DELETE FROM LmoNote
						--FROM LmoNote n
						--INNER JOIN LmoPinnedItem p
						--ON n.[LmoNoteBelongsToLmoPinnedItem] = p.[PinID]
						--WHERE p.[PinBelongsToLmoDocument] = '@LmoDocumentID'
						--AND p.[PinnedByUser] = '@LmoUserID'
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@LmoDocumentID", documentId);
                            // PinnedByUser is compared with userId, the same ID that chose the
                            // database, so pins stored under another user ID are not touched.
                            cmd.Parameters.AddWithValue("@LmoUserID", userId);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                    }

                    // Events are matched by the pin they refer to, as for a single unpin, so only
                    // the events on this user's pins of the document are removed.
                    sql = 
                    @"
						DELETE FROM LmoEvent
						WHERE [EventPin] IN
						(
							SELECT PinID FROM LmoPinnedItem
							WHERE PinBelongsToLmoDocument = @LmoDocumentID
							AND PinnedByUser = @LmoUserID
						)
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@LmoDocumentID", documentId);
                            cmd.Parameters.AddWithValue("@LmoUserID", userId);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                    }

                    // The pin rows are deleted last because the two deletes above find their
                    // targets through subqueries on these rows; deleting the pins first would
                    // leave those subqueries matching nothing, and the notes and events would
                    // stay.
                    sql = 
                    @"
						DELETE FROM LmoPinnedItem
						WHERE [PinBelongsToLmoDocument] = @LmoDocumentID
						AND [PinnedByUser] = @LmoUserID
";
                    using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                    {
                        try
                        {
                            cmd.Parameters.AddWithValue("@LmoDocumentID", documentId);
                            cmd.Parameters.AddWithValue("@LmoUserID", userId);
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }

                        catch (SqlCeException)
                        {
                            transaction.Rollback();
                            return -1;
                        }
                    } 
                    // All three deletes commit together in immediate mode, and only then does the
                    // shrink run.
                    transaction.Commit(CommitMode.Immediate);
                    result = 0;
                    ShrinkLocalDb();
                }
            }
            else
            {
                // A documentId that matches no document row returns 1 without opening a
                // transaction.
                result = 1;
            }
            return result;
        }

		#endregion
      
        #region LMO User CRU methods
        
        /// <summary>
        /// Inserts a new LMO user account if one doesn't already exist for the combination of userID and userName.
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">The ID of the user requesting the service</param>
        /// <param name="user">The properties of LMO user</param>
        public int AddLmoUser(bool localUsa, string userId, LmoUser user)
        {
              // The database is routed by the service-call userId, while the existence check and
              // the insert use user.UserID; the two IDs are passed separately and need not be the
              // same.
              if (user == null)
              {
                throw new ArgumentNullException("user"); 
              }
              RouteToUserDb(userId);

            if (IsLocalDbSizeReachedMaxLimit(localUsa,userId))
            {
                CleanUpLocalDbDeletingPinsAndEvents();
            }
            
              string sql;
              int result = -1;

              int alreadyExists = 0;

              // Existence is judged by UserID only; UserName is not compared, so an existing ID
              // stored with a different name still returns 1 and keeps its stored name.
              sql =
               @"
		SELECT COUNT(*)
		FROM LmoUser WITH(NOLOCK)
		WHERE [UserID] = @UserID
";
              using (SqlCeConnection cn = new SqlCeConnection(connectionString))
              {
                  cn.Open();
                  using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                  {
                      cmd.Parameters.AddWithValue("@UserID", user.UserID);
                      SqlCeDataReader reader = cmd.ExecuteReader();
                      while (reader.Read())
                      {
                          // The single COUNT row gives the number of users with this ID; any value
                          // above zero skips the insert.
                          alreadyExists = reader.GetInt32(0);
                      }
                  }
              }

              if (alreadyExists == 0)
              {
                  sql = @"
							INSERT INTO LmoUser
								(
							 [UserID] ,
							 [UserName]
								)
									VALUES
								(
							 @UserID ,
							 @UserName
								)
";
                  // The insert is a single statement without a transaction, so a failure simply
                  // returns -1 with nothing written.
                  using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                  {
                      cn.Open();
                      using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                      {
                          cmd.Parameters.AddWithValue("@UserId", user.UserID);
                          cmd.Parameters.AddWithValue("@UserName", user.UserName);
                          try
                          {
                              cmd.ExecuteNonQuery();
                          }

                          catch (SqlCeException)
                          {
                              return -1;
                          }
                          // ShrinkLocalDb runs only after a successful insert, not when the user
                          // already existed.
                          result = 0;
                          ShrinkLocalDb();
                      }
                  }
              }
              else
              {
                  // 1 means a row with this UserID is already present.
                  result = 1;
              }
            return result;
        }

        /// <summary>
        /// Updates information (username) of an already existing LMO user account.
        /// </summary>
        /// <param name="localUsa">Whether the user account is an existing local account</param>
        /// <param name="userId">The ID of the user requesting the service</param>
        /// <param name="user">The properties of LMO user</param>
        public int UpdateLmoUser(bool localUsa, string userId, LmoUser user)
        {
              if (user == null)
              {
                throw new ArgumentNullException("user"); 
              }
              RouteToUserDb(userId);

            if (IsLocalDbSizeReachedMaxLimit(localUsa,userId))
            {
                CleanUpLocalDbDeletingPinsAndEvents();
            }
            
              string sql;
              int result = -1;

              int alreadyExists = 0;

              // This counts other users who already hold the requested name; for example, renaming
              // "u1" to "Ann" while "u2" holds "Ann" counts 1 and returns 1 without updating,
              // while renaming "u1" to its own current name counts 0 and goes on.
              sql =
               @"
				SELECT COUNT(*)
				FROM LmoUser WITH(NOLOCK)
				WHERE [UserName] = @UserName
				AND [UserID] <> @UserID
";
              using (SqlCeConnection cn = new SqlCeConnection(connectionString))
              {
                  cn.Open();
                  using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                  {
                      cmd.Parameters.AddWithValue("@UserID", user.UserID);
                      cmd.Parameters.AddWithValue("@UserName", user.UserName);
                      SqlCeDataReader reader = cmd.ExecuteReader();
                      while (reader.Read())
                      {
                          alreadyExists = reader.GetInt32(0);
                      }
                  }
              }

              if (alreadyExists == 0)
              {
                  // The number of affected rows is not checked, so a UserID with no row still
                  // returns 0 while nothing changes.
                  sql = @"
							UPDATE LmoUser WITH(UPDLOCK) SET
							[UserName] = @UserName
							WHERE
								[UserID] = @UserID
";
                  using (SqlCeConnection cn = new SqlCeConnection(connectionString))
                  {
                      cn.Open();
                      using (SqlCeCommand cmd = new SqlCeCommand(sql, cn))
                      {
                          cmd.Parameters.AddWithValue("@UserID", user.UserID);
                          cmd.Parameters.AddWithValue("@UserName", user.UserName);
                          try
                          {
                              cmd.ExecuteNonQuery();
                          }

                          catch (SqlCeException)
                          {
                              // A failed update returns -1, and ShrinkLocalDb is not called.
                              return -1;
                          }
                          result = 0;
                          ShrinkLocalDb();
                      }
                  }
              }
              else
              {
                  // 1 means the name belongs to a different UserID; the stored name is left
                  // unchanged.
                  result = 1;
              }
            return result;
        }

        #endregion
        #endregion
    }

}
