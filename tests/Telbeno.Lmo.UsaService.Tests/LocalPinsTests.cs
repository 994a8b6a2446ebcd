/*
 * Exercises the local service's pin, note, event-cleanup and database-size calls. Each test uses
 * its own owner id and so its own database file. Calls return 0 on success and 1 when there is
 * nothing to act on or the item already exists. State is read back through the service and, where
 * the service shows too little, through raw SQLite queries on the user's file. Inside a test,
 * later steps rely on rows that earlier steps left behind, and the count argument is reused and
 * overwritten by each listing call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telbeno.Lmo.UsaContracts.Client.Entities;
using Xunit;
using static Telbeno.Lmo.UsaService.Tests.StorageArea;

namespace Telbeno.Lmo.UsaService.Tests
{
    public class LocalPinsTests
    {
        [Fact]
        public void ItemsArePinnedAndUnpinned()
        {
            const string me = "pinner";
            DateTime now = DateTime.Now;
            // Pinning through the overload that also takes the user and document returns 0. The
            // same URL pinned again on the same document under a new id returns 1 and is not
            // stored, so the count below is 2 (p1 and p2), not 3.
            Assert.Equal(0, Local.PinItemForUserDocument(true, me, Pin("p1", me, "doc", now, url: "http://example.com/a"), User(me), Document("doc")));
            Assert.Equal(1, Local.PinItemForALmoDocument(true, me, Pin("p1-again", me, "doc", now, url: "http://example.com/a")));
            Assert.Equal(0, Local.PinItemForALmoDocument(true, me, Pin("p2", me, "doc", now)));
            Assert.Equal(2, Local.GetPinCountForALmoDocument(true, me, "doc"));

            // p2 gets a note and an event so that the unpin below can show both are removed with
            // it.
            Local.AddLmoNoteForPinnedItem(true, me, Note("n2", me, "p2", "note", now));
            Local.InsertEvents(true, me, "doc", new List<LmoEvent> { Event("pin-event", "", me, "doc", pin: "p2") });
            // The first unpin removes p2 and returns 0. Repeating it finds nothing and returns 1.
            Assert.Equal(0, Local.UnpinItemForALmoDocument(true, me, new LmoPinnedItem { PinID = "p2" }));
            Assert.Equal(1, Local.UnpinItemForALmoDocument(true, me, new LmoPinnedItem { PinID = "p2" }));
            Assert.Null(Local.GetLmoNoteForPinnedItem(true, me, "p2"));
            int count = 0;
            // The event on p2 was the document's only event, so a total of zero shows that
            // unpinning deleted it.
            Local.GetEvents(true, me, "doc", 10, 1, ref count, null);
            Assert.Equal(0, count);

            // Unpinning all takes this user's pins with every note and event on them, and leaves another user's.
            const string colleague = "pin-colleague";
            Local.PinItemForALmoDocument(true, me, Pin("p3", me, "doc", now));
            Local.PinItemForALmoDocument(true, me, Pin("c3", colleague, "doc", now));
            Local.AddLmoNoteForPinnedItem(true, me, Note("colleague-on-p3", colleague, "p3", "theirs", now));
            Local.AddLmoNoteForPinnedItem(true, me, Note("mine-on-c3", me, "c3", "mine", now));
            var view = Event("view", "", me, "doc", pin: "p3");
            // Giving p3's event a View action shows that unpinning all removes events on the pin
            // whatever their action.
            view.EventAction = "View";
            Local.InsertEvents(true, me, "doc", new List<LmoEvent> { view, Event("c3-event", "", colleague, "doc", pin: "c3") });
            Assert.Equal(0, Local.UnpinAllForALmoDocument(true, me, "doc"));
            // A document with no pins for this user yields 1.
            Assert.Equal(1, Local.UnpinAllForALmoDocument(true, me, "unknown"));
            Assert.Equal(0, Local.GetPinCountForALmoDocument(true, me, "doc"));
            // The query reads the whole pin, note and event tables of this user's file. It
            // therefore also proves that p1, left from the first part, went with UnpinAll and that
            // no other rows remain. group_concat joins each table's ids with commas, and the three
            // lists are joined by '|'.
            Assert.Equal("c3|mine-on-c3|c3-event", Sqlite("LmoUsaDatabase_pinner.sdf",
                "SELECT (SELECT group_concat(PinID) FROM LmoPinnedItem) || '|' || (SELECT group_concat(LmoNoteID) FROM LmoNote) || '|' || (SELECT group_concat(EventID) FROM LmoEvent)"));

            Local.PinItemForALmoDocument(true, me, Pin("p4", me, "doc", now));
            // Clears this user's pins across documents, after which the all-documents count reads
            // 0.
            Assert.Equal(0, Local.DeleteAllPinsForUser(true, me));
            Assert.Equal(0, Local.GetPinCountForAllLmoDocuments(true, me));

            Local.PinItemForALmoDocument(true, me, Pin("old", me, "doc", new DateTime(2000, 1, 1)));
            Local.PinItemForALmoDocument(true, me, Pin("new", me, "doc", new DateTime(2030, 1, 1)));
            // Only the pin dated before the cutoff is removed, so the later one is the single pin
            // left on the document.
            Assert.Equal(0, Local.DeleteAllPinsForUserOlderThanGivenDate(true, me, new DateTime(2020, 1, 1)));
            Assert.Equal("new", Local.GetAllPinnedItemsForALmoDocument(true, me, "doc", 10, 1, ref count, null).Single().PinID);
        }

        [Fact]
        public void PinsAreListedAndCountedWithSharedDocuments()
        {
            const string me = "viewer", colleague = "colleague";
            // Registers both users, one shared document and one private document. The four pins
            // mix owners across them, and their dates rise from v1 to v4, so newest-first order
            // runs v4 down to v1.
            Local.AddLmoUser(true, me, User(me));
            Local.AddLmoUser(true, me, User(colleague));
            Local.AddLmoDocumentOrEmail(true, me, Document("shared", shared: true));
            Local.AddLmoDocumentOrEmail(true, me, Document("private"));
            Local.PinItemForALmoDocument(true, me, Pin("v1", me, "private", new DateTime(2021, 1, 1), "Alpha"));
            Local.PinItemForALmoDocument(true, me, Pin("v2", me, "shared", new DateTime(2022, 1, 1), "Beta"));
            Local.PinItemForALmoDocument(true, me, Pin("v3", colleague, "shared", new DateTime(2023, 1, 1), "Gamma"));
            Local.PinItemForALmoDocument(true, me, Pin("v4", colleague, "private", new DateTime(2024, 1, 1), "Delta"));
            var noted = new DateTime(2022, 2, 3, 4, 5, 6);
            // A 300-character note lets the listing show its preview cut to 250 characters while
            // keeping the note's time.
            Local.AddLmoNoteForPinnedItem(true, me, Note("vn", me, "v2", new string('x', 300), noted));

            int count = 0;
            // The shared document lists the colleague's pin and the viewer's pin, newest first,
            // and sets count to the total of 2.
            var shared = Local.GetAllPinnedItemsForALmoDocument(true, me, "shared", 10, 1, ref count, null);
            Assert.Equal(2, count);
            Assert.Equal(new[] { "v3", "v2" }, shared.Select(p => p.PinID));
            Assert.Equal(new Uri("http://example.com/v2"), shared[1].URL);
            Assert.Equal((250, noted), (shared[1].PinNotePreview.Length, shared[1].PinNoteDateTime));
            // Page size 1, page 2 returns the second item of the newest-first list.
            Assert.Equal("v2", Local.GetAllPinnedItemsForALmoDocument(true, me, "shared", 1, 2, ref count, null).Single().PinID);
            // The filter is a LIKE-style pattern. 'gam%' matches only the text given to v3,
            // despite the case difference, and count becomes the filtered total, 1.
            Assert.Equal("v3", Local.GetAllPinnedItemsForALmoDocument(true, me, "shared", 10, 1, ref count, "gam%").Single().PinID);
            Assert.Equal(1, count);

            // The viewer's own list holds their two pins plus the colleague's pin on the shared
            // document, but not the colleague's pin on the private one. Order is newest first, and
            // the note time rides along on v2.
            var mine = Local.GetMyPinnedItemsForAllLmoDocuments(true, me, 10, 1, ref count, null);
            Assert.Equal(3, count);
            Assert.Equal(new[] { "v3", "v2", "v1" }, mine.Select(p => p.PinID));
            Assert.Equal(noted, mine[1].PinNoteDateTime);
            // Page size 2, page 2 leaves only the third item, v1.
            Assert.Equal("v1", Local.GetMyPinnedItemsForAllLmoDocuments(true, me, 2, 2, ref count, null).Single().PinID);
            Assert.Equal("v1", Local.GetMyPinnedItemsForAllLmoDocuments(true, me, 10, 1, ref count, "%lph%").Single().PinID);
            Assert.Equal(1, count);

            // The single-document count includes the colleague's pin on the shared document. The
            // all-documents count is also 2, fewer than the three items the viewer's list
            // returned.
            Assert.Equal(2, Local.GetPinCountForALmoDocument(true, me, "shared"));
            Assert.Equal(2, Local.GetPinCountForAllLmoDocuments(true, me));
        }

        [Fact]
        public void NotesAreAddedUpdatedReadAndDeleted()
        {
            const string me = "noter";
            // Pins np together with its user and document. A pin without a note reads back as
            // null.
            Local.PinItemForUserDocument(true, me, Pin("np", me, "doc", DateTime.Now), User(me), Document("doc"));
            Assert.Null(Local.GetLmoNoteForPinnedItem(true, me, "np"));

            Assert.Equal(0, Local.AddLmoNoteForPinnedItem(true, me, Note("nn", me, "np", "first", new DateTime(2024, 5, 6))));
            // A second add for a pin that already has a note succeeds and overwrites that note in
            // place. As the tuple check shows, the note keeps the first id but takes the second
            // body and time.
            Assert.Equal(0, Local.AddLmoNoteForPinnedItem(true, me, Note("nn2", me, "np", "second", new DateTime(2024, 5, 7))));
            var note = Local.GetLmoNoteForPinnedItem(true, me, "np");
            Assert.Equal(("nn", "second", new DateTime(2024, 5, 7), me, "np"), (note.NoteID, note.NoteBody, note.NoteDateTime, note.UserID, note.PinID));

            // Deleting returns 0 while a note exists and 1 once none is left.
            Assert.Equal(0, Local.DeleteLmoNoteForPinnedItem(true, me, "np"));
            Assert.Equal(1, Local.DeleteLmoNoteForPinnedItem(true, me, "np"));
            Assert.Null(Local.GetLmoNoteForPinnedItem(true, me, "np"));
        }

        [Fact]
        public void SizeLimitWarnsAndCleansUpTheOldestDocuments()
        {
            const string me = "sizer";
            // The document created first, with an old pin, a note on it and an event, is what the
            // cleanup is expected to remove once the limit is reached. The newer document stays.
            Local.PinItemForUserDocument(true, me, Pin("kept-out", me, "old", new DateTime(2020, 1, 1)), User(me), Document("old"));
            Local.AddLmoNoteForPinnedItem(true, me, Note("old-note", me, "kept-out", "note", DateTime.Now));
            Local.InsertEvents(true, me, "old", new List<LmoEvent> { Event("old-event", "", me, "old") });
            Local.AddLmoDocumentOrEmail(true, me, Document("new"));

            // Limits are in bytes, and the current usage equals the length of the user's database
            // file.
            Assert.Equal(0, Local.SetLocalDbSpaceUsageLimit(true, me, 5000000));
            Assert.Equal(5000000, Local.GetLocalDbSpaceUsageLimit(true, me));
            long size = Local.GetCurrentLocalDbSpaceUsage(true, me);
            Assert.Equal(new FileInfo(Path.Combine(Folder, "LmoUsaDatabase_sizer.sdf")).Length, size);
            Assert.False(Local.IsLocalDbSizeApproachingMaxLimit(true, me));
            // Dividing by 0.8 makes the current size 80 percent of the limit: a 400000-byte file
            // gives a 500000-byte limit. That counts as approaching but not reached. The cast can
            // only lower the limit, which keeps the size at or above that share.
            Local.SetLocalDbSpaceUsageLimit(true, me, (long)(size / 0.8));
            Assert.True(Local.IsLocalDbSizeApproachingMaxLimit(true, me));
            Assert.False(Local.IsLocalDbSizeReachedMaxLimit(true, me));

            // The warning flag is switched off and then on. Each call returns 0 and the read that
            // follows reflects it.
            Assert.Equal(0, Local.SetLocalDbSizeLimitShowWarning(true, me, false));
            Assert.False(Local.IsLocalDbSizeLimitShowWarningOn(true, me));
            Assert.Equal(0, Local.SetLocalDbSizeLimitShowWarning(true, me, true));
            Assert.True(Local.IsLocalDbSizeLimitShowWarningOn(true, me));

            // With the limit equal to the current size, the database counts as full.
            Local.SetLocalDbSpaceUsageLimit(true, me, size);
            Assert.True(Local.IsLocalDbSizeReachedMaxLimit(true, me));
            // Pinning at the limit still succeeds. Afterwards the only pin left is the new one,
            // and the old document's note and events are gone.
            Assert.Equal(0, Local.PinItemForALmoDocument(true, me, Pin("fresh", me, "new", DateTime.Now)));
            int count = 0;
            Assert.Equal("fresh", Local.GetMyPinnedItemsForAllLmoDocuments(true, me, 10, 1, ref count, null).Single().PinID);
            Assert.Null(Local.GetLmoNoteForPinnedItem(true, me, "kept-out"));
            Assert.Empty(Local.GetEvents(true, me, "old", 10, 1, ref count, null));
        }
    }
}
