using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Data.SqlServerCe;
using System.Data;
using System.Data.Common;
using System.Linq;
using Telbeno.Lmo.UsaContracts.Client.Entities;

namespace Telbeno.Lmo.UsaService
{
  /// <summary>
  /// The UsaLocalDataService class.
  /// Implements all operations required to be done on SQL CE.
  /// </summary>
  public partial class UsaLocalDataService : IUserStorageService
  {
    #region Methods

    /// <summary>
    /// Update an existing row in LmoEvent table
    /// Will also update the event tag, if provided, and add a new row if new event tag doesn't already exist
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="lmoEvent">The local event</param>
    /// <returns>0 if success.</returns>
    public int UpdateEvent(bool localUsa, string userId, LmoEvent lmoEvent)
    {
      if (lmoEvent == null)
      {
        throw new ArgumentNullException("lmoEvent");
      }

      this.RouteToUserDb(userId);

      string query;
      string eventTagId = string.Empty;
      int retValue = -1;

      //  Sample Query:
      //
      //		SELECT EventTagID
      //		FROM LmoEventTag WITH(NOLOCK)
      //		WHERE
      //		[EventTagTitle] = @EventTagTitle"
      query = @"
		SELECT EventTagID
		FROM LmoEventTag WITH(NOLOCK)
		WHERE
		[EventTagTitle] = @EventTagTitle
";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          cmd.Parameters.AddWithValue("@EventTagTitle", lmoEvent.EventTag);

          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          // If several tags share the title, the last row read wins; with no match eventTagId
          // stays empty and a new tag is created below.
          while (reader.Read())
          {
            eventTagId = reader.GetString(0);
          }
        }
      }

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  If the event tag doesn't exist, create a new one
        if (string.IsNullOrEmpty(eventTagId))
        {
          //  Sample Query:
          //
          //		INSERT INTO LmoEventTag
          //		(EventTagID, EventTagTitle)
          //		VALUES
          //		(@EventTagID, @EventTagTitle)

          query = @"
					INSERT INTO LmoEventTag
					(EventTagID, EventTagTitle)
					VALUES
					(@EventTagID, @EventTagTitle)
";

          // The new tag id is a fresh GUID string, and the UPDATE below uses the same value, so
          // the event points at the tag just inserted.
          eventTagId = Guid.NewGuid().ToString();
          using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
          {
            try
            {
              cmd.Parameters.AddWithValue("@EventTagID", eventTagId);
              cmd.Parameters.AddWithValue("@EventTagTitle", lmoEvent.EventTag);
              cmd.Transaction = transaction;

              //  We can now execute the query.
              cmd.ExecuteNonQuery();
            }
            catch (SqlCeException)
            {
              // Rolling back here also undoes nothing else yet, but returning -1 skips the UPDATE
              // so the event is never linked to a tag that was not stored.
              transaction.Rollback();
              return -1;
            }
          }
        }

        //  Sample Query:
        //
        //		UPDATE LmoEvent
        //		SET
        //			EventTagID = @EventTagID,
        //			IsDeleted = @IsDeleted
        //		WHERE [EventID] = @eventId

        query = @"
					UPDATE LmoEvent
					SET
						EventTagID = @EventTagID,
						IsDeleted = @IsDeleted
					WHERE [EventID] = @eventId
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@eventId", lmoEvent.EventID);
            cmd.Parameters.AddWithValue("@EventTagID", eventTagId);
            // IsDeleted is stored as the text of the bool, "True" or "False", not as a number.
            cmd.Parameters.AddWithValue("@IsDeleted", lmoEvent.IsDeleted.ToString());
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            // The rollback also drops a tag inserted earlier in this transaction, so a failed
            // update leaves no orphan tag.
            transaction.Rollback();
            return -1;
          }
        }

        // The commit is immediate, so the change is flushed to the file before ShrinkLocalDb runs
        // on it.
        transaction.Commit(CommitMode.Immediate);

        retValue = 0;

        // Shrinking runs only after a successful commit; every failure path returns early and
        // skips it.
        ShrinkLocalDb();
      }

      return retValue;
    }

    /// <summary>
    /// Marks an existing row in LmoEvent table, and its child events, as deleted
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="eventId">The identifier for the  event.</param>
    /// <returns>0 if success.</returns>
    public int DeleteEvent(
      bool localUsa,
      string userId,
      string eventId)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  Sample Query:
        //
        //		UPDATE LmoEvent
        //		SET IsDeleted = 1
        //		WHERE [EventID] = @eventId
        //		OR ParentEventID = @eventId

        query = @"
					UPDATE LmoEvent
					SET IsDeleted = 1
					WHERE [EventID] = @eventId
					OR ParentEventID = @eventId
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@eventId", eventId);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        transaction.Commit(CommitMode.Immediate);

        retValue = 0;

        ShrinkLocalDb();
      }

      return retValue;
    }

    /// <summary>
    /// Deletes all events whose identifiers are passed to the method.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="eventIds">The list of event identifiers</param>
    /// <returns>0 if success.</returns>
    public int DeleteEvents(
      bool localUsa,
      string userId,
      List<string> eventIds)
    {
      if (eventIds == null)
      {
        throw new ArgumentNullException("eventIds");
      }

      int retValue = -1;
      int overallRetValue = 0;
      foreach (string eventId in eventIds)
      {
        // Each id runs in its own transaction, so a failure on one id does not undo ids already
        // marked; the loop carries on and the overall result is -1 if any id failed. An empty list
        // returns 0.
        retValue = DeleteEvent(localUsa, userId, eventId);
        if (retValue == -1)
        {
          overallRetValue = -1;
        }
      }

      return overallRetValue;
    }

    /// <summary>
    /// Deletes all events associated with specified document id passed to the method.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="docId">The document identifier.</param>
    /// <returns>0 if success.</returns>
    public int DeleteAllEventsForDocument(
      bool localUsa,
      string userId,
      string docId)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  Sample Query:
        //
        //		DELETE FROM LmoEvent
        //		WHERE [EventForDocument] = @docId

        query = @"
					DELETE FROM LmoEvent
					WHERE [EventForDocument] = @docId
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@docId", docId);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        transaction.Commit(CommitMode.Immediate);

        retValue = 0;

        ShrinkLocalDb();
      }

      return retValue;
    }

    /// <summary>
    /// Deletes all the notes and pins for a user older than the given date.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="givenDate">The date to be cleared from.</param>
    /// <returns>0 on success.</returns>
    public int DeleteAllEventsForUserOlderThanGivenDate(
      bool localUsa,
      string userId,
      DateTime givenDate)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        // Notes and pins are deleted in one transaction, so a failure on the pin delete also rolls
        // back the note delete.
        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  Sample Query:
        //
        //		DELETE FROM LmoNote
        //		WHERE [LmoNoteByUser] = @userId
        //		AND [LmoNoteDateTime] < @deleteDate

        query = @"
					DELETE FROM LmoNote
					WHERE [LmoNoteByUser] = @userId
					AND [LmoNoteDateTime] < @deleteDate
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@userId", userId);
            // Rows strictly older than givenDate are removed; rows stamped exactly at givenDate
            // are kept.
            cmd.Parameters.AddWithValue("@deleteDate", givenDate);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        //  Sample Query:
        //
        //		DELETE FROM LmoPinnedItem
        //		WHERE [PinnedByUser] = @userId
        //		AND [PinDateTime] < @deleteDate

        query = @"
					DELETE FROM LmoPinnedItem
					WHERE [PinnedByUser] = @userId
					AND [PinDateTime] < @deleteDate
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@deleteDate", givenDate);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        transaction.Commit(CommitMode.Immediate);

        retValue = 0;

        ShrinkLocalDb();
      }

      return retValue;
    }

    /// <summary>
    /// Deletes all events for a user.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>0 on success.</returns>
    public int DeleteAllEventsForUser(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  Sample Query:
        //
        //		DELETE FROM LmoEvent
        //		WHERE [EventByUser] = @userId

        query = @"
					DELETE FROM LmoEvent
					WHERE [EventByUser] = @userId
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        transaction.Commit(CommitMode.Immediate);


        retValue = 0;
        ShrinkLocalDb();
      }

      return retValue;

    }

    /// <summary>
    /// Update the TouchPoint column in LmoDocument table of the specfied row if present,
    /// and inform the client if it doesn't exist.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="docId">The identifier for the  document.</param>
    /// <param name="lmoUser">The user.</param>
    /// <param name="lmoDocument">The document.</param>
    /// <returns>0 if success, 1 if the row doesn't exist.</returns>
    public int TouchLmoDocumentOrEmail(
      bool localUsa,
      string userId,
      string docId,
      LmoUser lmoUser,
      LmoDocument lmoDocument)
    {
      this.RouteToUserDb(userId);

      // The user and document are added before the existence count, so the count that follows
      // reflects any row those calls created.
      this.AddLmoUser(localUsa, userId, lmoUser);

      this.AddLmoDocumentOrEmail(localUsa, userId, lmoDocument);

      string query;
      int retValue = -1;
      int numRows = 0;

      // check if passed in row already exists in the table
      // if not, inform the client so that a new row can be added

      //  Example query we want to execute against the database.
      //
      //  SELECT COUNT (*)
      //  FROM LmoDocument WITH(NOLOCK)
      //  WHERE
      //  [LmoDocumentID] = @LmoDocumentID

      query = @"
				SELECT COUNT(*)
				FROM LmoDocument WITH(NOLOCK)
				WHERE [LmoDocumentID] = @LmoDocumentID
";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          cmd.Parameters.AddWithValue("@LmoDocumentID", docId);

          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          while (reader.Read())
          {
            numRows = reader.GetInt32(0);
          }
        }
      }

      // Only exactly one matching row leads to an update; zero rows, or more than one duplicate
      // row, return 1 so the client can add the row itself.
      if (numRows == 1)
      {
        // if the row exists then update it
        //  Sample Query:
        //
        //	  UPDATE LmoDocument WITH(UPDLOCK) SET
        //		 [TouchPoint] = @TouchPoint
        //	  WHERE [LmoDocumentID] = @LmoDocumentID

        // if present update the LmoDocument table
        query = @"
							UPDATE LmoDocument WITH(UPDLOCK) SET
							[TouchPoint] = @TouchPoint
							WHERE [LmoDocumentID] = @LmoDocumentID
";

        // now touch the LmoDocument table
        using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
        {
          connection.Open();

          using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
          {
            // The touch time is the local clock, not UTC.
            cmd.Parameters.AddWithValue("@TouchPoint", DateTime.Now);
            cmd.Parameters.AddWithValue("@LmoDocumentID", docId);

            // We can now execute the query.
            try
            {
              cmd.ExecuteNonQuery();
            }
            catch (SqlCeException)
            {
              // A failed update returns -1 without shrinking or checking disk space.
              return -1;
            }

            retValue = 0;

            ShrinkLocalDb();

            // The first two characters of LocalDbPath are taken as the drive, such as "C:", so the
            // path is assumed to start with a drive letter and colon; a UNC or shorter path gives
            // a different prefix or throws.
            long freeDiskSpaceInByte = this.GetFreeDiskSpace(this.LocalDbPath.Substring(0, 2));
            // A zero or negative free-space reading skips the cleanup, so only a positive reading
            // below the limit triggers it. For example, with a limit of 50 MB the threshold is 50
            // * 1024 * 1024 = 52,428,800 bytes. The 1024L literals keep the product in long
            // arithmetic so large limits do not overflow int.
            if (freeDiskSpaceInByte > 0 && freeDiskSpaceInByte < this.lowestDiskFreeSpaceLimitInMb * 1024L * 1024L)
            {
              CleanUpLocalDbDeletingPinsAndEvents();
            }
          }
        }
      }
      else
      {
        retValue = 1;
      }

      return retValue;
    }

    /// <summary>
    /// Deletes all the notes and pins for a user older than the given date.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="givenDate">The date to be cleared from.</param>
    /// <returns>0 if successful.</returns>
    public int DeleteAllPinsForUserOlderThanGivenDate(
      bool localUsa,
      string userId,
      DateTime givenDate)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        SqlCeTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

        //  Sample Query:
        //
        //		DELETE FROM LmoNote
        //		WHERE [LmoNoteByUser] = @userId
        //		AND [LmoNoteDateTime] < @deleteDate

        query = @"
					DELETE FROM LmoNote
					WHERE [LmoNoteByUser] = @userId
					AND [LmoNoteDateTime] < @deleteDate
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@deleteDate", givenDate);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        //  Sample Query:
        //
        //		DELETE FROM LmoPinnedItem
        //		WHERE [PinnedByUser] = @userId
        //		AND [PinDateTime] < @deleteDate

        query = @"
					DELETE FROM LmoPinnedItem
					WHERE [PinnedByUser] = @userId
					AND [PinDateTime] < @deleteDate
";

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          try
          {
            cmd.Parameters.AddWithValue("@userId", userId);
            cmd.Parameters.AddWithValue("@deleteDate", givenDate);
            cmd.Transaction = transaction;

            //  We can now execute the query.
            cmd.ExecuteNonQuery();
          }
          catch (SqlCeException)
          {
            transaction.Rollback();
            return -1;
          }
        }

        transaction.Commit(CommitMode.Immediate);

        retValue = 0;

        ShrinkLocalDb();
      }

      return retValue;
    }

    /// <summary>
    /// Sets whether the local db size limit warning is shown.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="settings">Settings Value</param>
    /// <returns>0 if success, 1 if the setting row doesn't exist.</returns>
    public int SetLocalDbSizeLimitShowWarning(
      bool localUsa,
      string userId,
      bool settings)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;
      int numRows = 0;

      // check if passed in row already exists in the table
      // if not, inform the client so that a new row can be added

      //  Example query we want to execute against the database.
      //
      //  SELECT COUNT (*)
      //  FROM LmoUsaConfig WITH(NOLOCK)
      //  WHERE
      //  [SectionName] = 'LocalDbSizeLimitShowWarning'

      query = @"
				SELECT COUNT(*)
				FROM LmoUsaConfig WITH(NOLOCK)
				WHERE [SectionName] = 'LocalDbSizeLimitShowWarning'
";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          while (reader.Read())
          {
            // A missing config row leaves the count at 0, and the method then returns 1 rather
            // than creating the row.
            numRows = reader.GetInt32(0);
          }
        }
      }

      if (numRows == 1)
      {
        // if the row exists then update it
        //  Sample Query:
        //
        //	  UPDATE LmoUsaConfig WITH(UPDLOCK) SET
        //		 [SectionValue] = @showLocalDbSpaceLimitWarning
        //	  WHERE
        //		[SectionName] = 'LocalDbSizeLimitShowWarning'

        // if present update the LmoUsaConfig table
        query = @"
							UPDATE LmoUsaConfig WITH(UPDLOCK) SET
							[SectionValue] = @showLocalDbSpaceLimitWarning
							WHERE
								[SectionName] = 'LocalDbSizeLimitShowWarning'
";

        // now update the warning setting
        using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
        {
          connection.Open();

          using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
          {
            // The setting is stored as the text of the bool, which IsLocalDbSizeLimitShowWarningOn
            // reads back with bool.Parse.
            cmd.Parameters.AddWithValue("@showLocalDbSpaceLimitWarning", settings.ToString());

            // We can now execute the query.
            try
            {
              cmd.ExecuteNonQuery();
            }
            catch (SqlCeException)
            {
              return -1;
            }

            retValue = 0;

            ShrinkLocalDb();
          }
        }
      }
      else
      {
        retValue = 1;
      }

      return retValue;
    }

    /// <summary>
    /// Gets the local db size limit show warning or not a boolean value
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>True if warning should be shown, false if warning should not be shown.</returns>
    public bool IsLocalDbSizeLimitShowWarningOn(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      string query;
      // With no config row the warning defaults to on. A stored value that is not "True" or
      // "False" makes bool.Parse throw.
      bool retValue = true;

      //  Sample Query:
      //
      //		SELECT [SectionValue] FROM [LmoUsaConfig]
      //		WHERE [SectionName] = 'LocalDbSizeLimitShowWarning'

      query = @"
		 SELECT [SectionValue] FROM [LmoUsaConfig]
		 WHERE [SectionName] = 'LocalDbSizeLimitShowWarning'

";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          while (reader.Read())
          {
            // With several matching rows the last one read decides.
            retValue = bool.Parse(reader.GetString(0));
          }
        }
      }

      return retValue;
    }

    /// <summary>
    /// Gets a boolean value like true when current local db size has crossed the prescribed limit, etc so that a server request can be made.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>True when local db size has crossed prescribed limit of LocalDbApproachLimitPercentage, etc, false for otherwise.</returns>
    public bool IsLocalDbSizeApproachingMaxLimit(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      // The warning point is the limit times LocalDbApproachLimitPercentage, compared to the file
      // size. For example, a limit of 100 MB with a factor of 0.8 returns true once the file
      // reaches 80 MB.
      return (this.GetLocalDbSpaceUsageLimit(localUsa, userId) * this.LocalDbApproachLimitPercentage) <= this.GetCurrentLocalDbSpaceUsage(localUsa, userId);
    }

    /// <summary>
    /// Gets a boolean value like true when current local db size has reached/exceeded or is just about to reach the prescribed limit, etc.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>True when local db size has reached/exceeded the prescribed limit of LocalDbReachLimitPercentage, false for otherwise.</returns>
    public bool IsLocalDbSizeReachedMaxLimit(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      // Same check as the approaching test but with LocalDbReachLimitPercentage. For example, a
      // limit of 100 MB with a factor of 0.95 returns true from 95 MB.
      return (this.GetLocalDbSpaceUsageLimit(localUsa, userId) * this.LocalDbReachLimitPercentage) <= this.GetCurrentLocalDbSpaceUsage(localUsa, userId);
    }

    /// <summary>
    /// Gets the free disk space available to operate against.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>Free disk available in bytes.</returns>
    public long GetFreeDiskSpaceAvailableForLocalDb(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      // The database is shrunk first, so the free space reported reflects the file after
      // compaction.
      this.ShrinkLocalDb();

      return this.GetFreeDiskSpace(this.LocalDbPath.Substring(0, 2));
    }

    /// <summary>
    /// Gets the local db size limit.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>Size Limit if success</returns>
    public long GetLocalDbSpaceUsageLimit(
      bool localUsa,
      string userId)
    {
      this.RouteToUserDb(userId);

      string query;
      // -1 is returned when the LocalDbSizeLimit row is missing. Then the limit-percentage checks
      // compare against a negative bound and are always true. A value that is not a whole number
      // makes long.Parse throw.
      long retValue = -1;

      //  Sample Query:
      //
      //		SELECT [SectionValue] FROM [LmoUsaConfig]
      //		WHERE [SectionName] = 'LocalDbSizeLimit'

      query = @"
		 SELECT [SectionValue] FROM [LmoUsaConfig]
		 WHERE [SectionName] = 'LocalDbSizeLimit'

";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          while (reader.Read())
          {
            retValue = long.Parse(reader.GetString(0));
          }
        }
      }

      return retValue;
    }

    /// <summary>
    /// Sets the local db size limit.
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <param name="spaceInBytes">Size Limit</param>
    /// <returns>0 if success, 1 if the setting row doesn't exist.</returns>
    public int SetLocalDbSpaceUsageLimit(
      bool localUsa,
      string userId,
      long spaceInBytes)
    {
      this.RouteToUserDb(userId);

      string query;
      int retValue = -1;
      int numRows = 0;

      // check if passed in row already exists in the table
      // if not, inform the client so that a new row can be added

      //  Example query we want to execute against the database.
      //
      //  SELECT COUNT (*)
      //  FROM LmoUsaConfig WITH(NOLOCK)
      //  WHERE
      //  [SectionName] = 'LocalDbSizeLimit'

      query = @"
				SELECT COUNT(*)
				FROM LmoUsaConfig WITH(NOLOCK)
				WHERE [SectionName] = 'LocalDbSizeLimit'
";

      using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
      {
        connection.Open();

        using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
        {
          //  We can now execute the query.
          SqlCeDataReader reader = cmd.ExecuteReader();

          while (reader.Read())
          {
            numRows = reader.GetInt32(0);
          }
        }
      }

      if (numRows == 1)
      {
        // if the row exists then update it
        //  Sample Query:
        //
        //	  UPDATE LmoUsaConfig WITH(UPDLOCK) SET
        //		 [SectionValue] = @spaceInBytes
        //	  WHERE
        //		[SectionName] = 'LocalDbSizeLimit'

        // if present update the LmoUsaConfig table
        query = @"
							UPDATE LmoUsaConfig WITH(UPDLOCK) SET
							[SectionValue] = @spaceInBytes
							WHERE
								[SectionName] = 'LocalDbSizeLimit'
";

        // now update the size limit
        using (SqlCeConnection connection = new SqlCeConnection(this.connectionString))
        {
          connection.Open();

          using (SqlCeCommand cmd = new SqlCeCommand(query, connection))
          {
            // The limit is stored as text and read back with long.Parse, so only its decimal form
            // round-trips.
            cmd.Parameters.AddWithValue("@spaceInBytes", spaceInBytes.ToString());

            // We can now execute the query.
            try
            {
              cmd.ExecuteNonQuery();
            }
            catch (SqlCeException)
            {
              return -1;
            }

            retValue = 0;

            ShrinkLocalDb();
          }
        }
      }
      else
      {
        // The limit is never inserted here; the caller must add the row when 1 comes back.
        retValue = 1;
      }

      return retValue;
    }

    /// <summary>
    /// Get's current db space usage
    /// </summary>
    /// <param name="localUsa">Flag denoting whether it is LocalUsa or not.</param>
    /// <param name="userId">The current user id.</param>
    /// <returns>space in bytes if success</returns>
    public long GetCurrentLocalDbSpaceUsage(bool localUsa, string userId)
    {
      this.RouteToUserDb(userId);

      // Usage is the size of the database file on disk, not of the live data in it, so it only
      // drops after the file is shrunk.
      FileInfo fileInfo = new FileInfo(this.LocalDbPath);
      return fileInfo.Length;
    }
    #endregion
  }
}
