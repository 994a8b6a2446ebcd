/*
 * Exercises the server data service's pin and note operations end to end, and each test builds its
 * own users, documents and pins with ids that end in the shared Run suffix. Each test first
 * creates a pin together with its user and document, then checks the integer status codes the
 * calls return and reads the rows back. It then calls Remove so the rows do not stay in the store.
 * The assertions expect 0 for a change that took effect and 1 when there was nothing to change or
 * the item already existed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telbeno.Lmo.UsaContracts.Client.Entities;
using Xunit;
using static Telbeno.Lmo.UsaService.Tests.StorageArea;

namespace Telbeno.Lmo.UsaService.Tests
{
    /// <summary>
    /// The server service's pins and notes on the SQL Server stand-in, with ids of this run's own.
    /// </summary>
    public class ServerPinsAndNotesTests
    {
        /// <summary>
        /// Uses the same suffix as the other server test class, so that every id in one test run
        /// ends the same way and the filters below can tell this run's rows apart from older ones.
        /// </summary>
        static readonly string Run = ServerEventsUsersAndDocumentsTests.Run;

        static UsaServerDataService Server => UsaServerDataService.Instance;

        /// <summary>
        /// Deletes a document's events before the document itself, and deletes the user only after
        /// all of that user's documents are gone.
        /// </summary>
        static void Remove(string user, params string[] documents)
        {
            foreach (string document in documents)
            {
                Server.DeleteAllEventsForDocument(true, user, document);
                Server.DeleteLmoDocumentOrEmail(true, user, new LmoDocument { DocumentID = document });
            }
            Server.DeleteLmoUser(true, user, User(user));
        }

        [Fact]
        public void ItemsArePinnedAndUnpinned()
        {
            string me = "s7-" + Run, doc = "s7-doc-" + Run;
            Assert.Equal(0, Server.PinItemForUserDocument(true, me, Pin("s7-1-" + Run, me, doc, DateTime.Now, url: "http://example.com/" + Run), User(me), Document(doc)));
            // A second pin with a new id but the same URL on the same document is expected to
            // return 1, and the pin count below stays at 2.
            Assert.Equal(1, Server.PinItemForALmoDocument(true, me, Pin("s7-again-" + Run, me, doc, DateTime.Now, url: "http://example.com/" + Run)));
            Assert.Equal(0, Server.PinItemForALmoDocument(true, me, Pin("s7-2-" + Run, me, doc, DateTime.Now)));
            Assert.Equal(2, Server.GetPinCountForALmoDocument(true, me, doc));

            Server.AddLmoNoteForPinnedItem(true, me, Note("s7-note-" + Run, me, "s7-2-" + Run, "note", DateTime.Now));
            // Ties an event and a note to pin s7-2, so that the checks after the unpin can confirm
            // both are removed along with it.
            Server.InsertEvents(true, me, doc, new List<LmoEvent> { Event("s7-event-" + Run, "", me, doc, pin: "s7-2-" + Run) });
            var pinned = Pin("s7-2-" + Run, me, doc, DateTime.Now);
            Assert.Equal(0, Server.UnpinItemForALmoDocument(true, me, pinned));
            Assert.Equal(1, Server.UnpinItemForALmoDocument(true, me, pinned));
            Assert.Null(Server.GetLmoNoteForPinnedItem(true, me, "s7-2-" + Run));
            int count = 0;
            Assert.Empty(Server.GetEvents(true, me, doc, 10, 1, ref count, null));

            Assert.Equal(0, Server.UnpinAllForALmoDocument(true, me, doc));
            // A document that has no pins is expected to give 1 rather than 0.
            Assert.Equal(1, Server.UnpinAllForALmoDocument(true, me, "none-" + Run));
            Assert.Equal(0, Server.GetPinCountForALmoDocument(true, me, doc));

            Server.PinItemForALmoDocument(true, me, Pin("s7-3-" + Run, me, doc, DateTime.Now));
            Assert.Equal(0, Server.DeleteAllPinsForUser(true, me));
            Assert.Equal(0, Server.GetPinCountForAllLmoDocuments(true, me));

            Remove(me, doc);
        }

        [Fact]
        public void PinsAreListedAndCountedWithSharedDocuments()
        {
            string me = "s8-" + Run, colleague = "s8-colleague-" + Run, shared = "s8-shared-" + Run, own = "s8-private-" + Run;
            Server.PinItemForUserDocument(true, me, Pin("s8-1-" + Run, me, own, DateTime.Now, "Alpha"), User(me), Document(own));
            Server.PinItemForUserDocument(true, me, Pin("s8-2-" + Run, me, shared, DateTime.Now, "Beta"), User(me), Document(shared, shared: true));
            Server.PinItemForUserDocument(true, colleague, Pin("s8-3-" + Run, colleague, shared, DateTime.Now, "Gamma"), User(colleague), Document(shared, shared: true));
            Server.PinItemForUserDocument(true, colleague, Pin("s8-4-" + Run, colleague, "s8-theirs-" + Run, DateTime.Now, "Delta"), User(colleague), Document("s8-theirs-" + Run));
            var noted = new DateTime(2022, 2, 3, 4, 5, 6);
            Server.AddLmoNoteForPinnedItem(true, me, Note("s8-note-" + Run, me, "s8-2-" + Run, new string('x', 300), noted));

            int count = 0;
            // The result is sorted by Title because the call's own order is not asserted. The
            // colleague's Gamma pin appears because the document is shared.
            var onShared = Server.GetAllPinnedItemsForALmoDocument(true, me, shared, 10, 1, ref count, null).OrderBy(p => p.Title).ToList();
            Assert.Equal(2, count);
            Assert.Equal(new[] { "Beta", "Gamma" }, onShared.Select(p => p.Title));
            // The 300-character note comes back as a 250-character preview, and the URL is the
            // default that Pin builds from the pin id.
            Assert.Equal((250, noted, new Uri("http://example.com/s8-2-" + Run)), (onShared[0].PinNotePreview.Length, onShared[0].PinNoteDateTime, onShared[0].URL));
            // A page size of 1 with page 2 returns only the second of the two pins.
            Assert.Single(Server.GetAllPinnedItemsForALmoDocument(true, me, shared, 1, 2, ref count, null));
            Assert.Equal("Gamma", Server.GetAllPinnedItemsForALmoDocument(true, me, shared, 10, 1, ref count, "gam%").Single().Title);

            // The pattern %a also matches Delta, but Delta is on the colleague's private document
            // and is not expected. The filter on the Run suffix leaves out rows from other runs.
            var mine = Server.GetMyPinnedItemsForAllLmoDocuments(true, me, 100, 1, ref count, "%a");
            Assert.Equal(mine.Count, count);
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, mine.Where(p => p.PinID.EndsWith(Run)).Select(p => p.Title).OrderBy(t => t));
            Assert.Equal("Alpha", Server.GetMyPinnedItemsForAllLmoDocuments(true, me, 10, 1, ref count, "Alpha").Single(p => p.PinID.EndsWith(Run)).Title);

            Assert.Equal(2, Server.GetPinCountForALmoDocument(true, me, shared));
            // The total across all documents is 2 (Alpha and Beta), not 3, so the colleague's
            // Gamma on the shared document is not counted here, even though the per-document count
            // above includes it.
            Assert.Equal(2, Server.GetPinCountForAllLmoDocuments(true, me));

            Remove(me, own, shared);
            Remove(colleague, "s8-theirs-" + Run);
        }

        [Fact]
        public void NotesAreAddedUpdatedReadAndDeleted()
        {
            string me = "s9-" + Run, doc = "s9-doc-" + Run, pin = "s9-pin-" + Run;
            Server.PinItemForUserDocument(true, me, Pin(pin, me, doc, DateTime.Now), User(me), Document(doc));
            Assert.Null(Server.GetLmoNoteForPinnedItem(true, me, pin));

            Assert.Equal(0, Server.AddLmoNoteForPinnedItem(true, me, Note("s9-note-" + Run, me, pin, "first", new DateTime(2024, 5, 6))));
            // A second note on the same pin is expected to return 0 and replace the body and date.
            // The NoteID stays that of the first note, as the next assertion checks.
            Assert.Equal(0, Server.AddLmoNoteForPinnedItem(true, me, Note("s9-other-" + Run, me, pin, "second", new DateTime(2024, 5, 7))));
            var note = Server.GetLmoNoteForPinnedItem(true, me, pin);
            Assert.Equal(("s9-note-" + Run, "second", new DateTime(2024, 5, 7), me, pin), (note.NoteID, note.NoteBody, note.NoteDateTime, note.UserID, note.PinID));

            Assert.Equal(0, Server.DeleteLmoNoteForPinnedItem(true, me, pin));
            Assert.Equal(1, Server.DeleteLmoNoteForPinnedItem(true, me, pin));
            Assert.Null(Server.GetLmoNoteForPinnedItem(true, me, pin));

            Remove(me, doc);
        }
    }
}
