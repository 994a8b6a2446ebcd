/*
 * Exercises the local service's event operations through Local, each test working under its own
 * user. Events go in as batches linked by ParentEventID and are checked back through paging, tag
 * filters, the init-event query, updates and the several delete calls, including the pins and
 * notes tied to them. One test also queries the user's file, LmoUsaDatabase_recorder.sdf,
 * directly. Two tests sleep just over a second between batches, because stored event times keep
 * whole seconds only, so the later batch must sort strictly newer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telbeno.Lmo.UsaContracts.Client.Entities;
using Xunit;
using static Telbeno.Lmo.UsaService.Tests.StorageArea;

namespace Telbeno.Lmo.UsaService.Tests
{
    public class LocalEventsTests
    {
        [Fact]
        public void InsertEventsRecordsCitationsTagsPinTrailsAndANewUser()
        {
            const string me = "recorder";
            // trail-pin exists first, so r4, which names it, has a pin to attach to.
            Local.PinItemForUserDocument(true, me, Pin("trail-pin", me, "doc", DateTime.Now), User(me), Document("doc"));
            var events = new List<LmoEvent>
            {
                Event("r1", "", me, "doc", "Url", text: "http://example.com/page", citation: "Smith v Jones", caption: "Old caption", tag: "research"),
                Event("r2", "r1", me, "doc", "Text", parameter: "search words"),
                Event("r3", "r2", me, "doc", "Citation", citation: "Smith v Jones", caption: "Smith and Jones"),
                Event("r4", "r3", me, "doc", pin: "trail-pin"),
                Event("r5", "r5", me, "doc")
            };
            // The batch returns 0, yet r5, whose parent is its own ID, is not among the stored
            // events checked below.
            Assert.Equal(0, Local.InsertEvents(true, me, "doc", events));

            int count = 0;
            var stored = Local.GetEvents(true, me, "doc", 10, 1, ref count, null);
            // The IDs are sorted before comparing, so only which events came back is checked, not
            // their order.
            Assert.Equal(new[] { "r1", "r2", "r3", "r4" }, stored.Select(e => e.EventID).OrderBy(id => id));
            var first = stored.Single(e => e.EventID == "r1");
            Assert.Equal("Smith v Jones", first.EventCitation);
            // r1 was sent with "Old caption", but r3 cites the same title with "Smith and Jones",
            // and r1 reads back the newer caption.
            Assert.Equal("Smith and Jones", first.EventCitationCaption);
            Assert.Equal("research", first.EventTag);
            var pinned = Local.GetAllPinnedItemsForALmoDocument(true, me, "doc", 10, 1, ref count, null).Single();
            // The trail for r4's pin is r2's parameter, then r3's caption, joined by " > " and
            // ending in a space; r1 adds nothing.
            Assert.Equal("search words > Smith and Jones ", pinned.PinTrail);
            Assert.Equal("r4", pinned.PinEvent);

            // An event already recorded fails its insert: the citation and the tag written before it are undone.
            Assert.Equal(-1, Local.InsertEvents(true, me, "doc", new List<LmoEvent> { Event("r1", "", me, "doc", citation: "Fresh v Case", tag: "fresh") }));
            // Queries the user's file directly: each count must be 0, so the result is "0|0".
            Assert.Equal("0|0", Sqlite("LmoUsaDatabase_recorder.sdf", "SELECT (SELECT COUNT(*) FROM LmoCitation WHERE CitationTitle = 'Fresh v Case') || '|' || (SELECT COUNT(*) FROM LmoEventTag WHERE EventTagTitle = 'fresh')"));
            // A pin whose trail passes a citation event that has no citation row.
            Local.PinItemForALmoDocument(true, me, Pin("bare-pin", me, "doc", DateTime.Now));
            // The citation event "bare" carries no citation, yet the insert succeeds and its child
            // still sets PinEvent.
            Assert.Equal(0, Local.InsertEvents(true, me, "doc", new List<LmoEvent> { Event("bare", "", me, "doc", "Citation"), Event("bare-child", "bare", me, "doc", pin: "bare-pin") }));
            Assert.Equal("bare-child", Local.GetAllPinnedItemsForALmoDocument(true, me, "doc", 10, 1, ref count, "bare-pin").Single().PinEvent);

            // newcomer and first-doc are unknown here, so InsertEvents must create both, titling
            // the document "Untitled".
            Assert.Equal(0, Local.InsertEvents(true, "newcomer", "first-doc", new List<LmoEvent> { Event("n1", "", "newcomer", "first-doc") }));
            Assert.Equal("newcomer", Local.GetAllLmoUser(true, "newcomer", 10, 1, ref count, null).Single().UserID);
            var untitled = Local.GetAllLmoDocument(true, "newcomer", 10, 1, ref count, null).Single();
            Assert.Equal(("first-doc", "Untitled"), (untitled.DocumentID, untitled.Title));
        }

        [Fact]
        public void EventsAreListedNewestFirstInPagesAndFilteredByTag()
        {
            const string me = "lister";
            Local.PinItemForUserDocument(true, me, Pin("listed-pin", me, "doc", DateTime.Now), User(me), Document("doc"));
            // This note surfaces later as EventNote on new2, the event that names listed-pin.
            Local.AddLmoNoteForPinnedItem(true, me, Note("listed-note", me, "listed-pin", "worth reading", DateTime.Now));
            Local.InsertEvents(true, me, "doc", new List<LmoEvent>
            {
                Event("old1", "", me, "doc", citation: "Roe v Wade", caption: "Roe", tag: "alpha", signal: "Negative"),
                Event("old2", "", me, "doc", tag: "alpha"),
                Event("old3", "", me, "doc", tag: "alpha")
            });
            // Waits past a whole second so the second batch gets a strictly later stored time than
            // the first.
            Thread.Sleep(1100);
            // Stored times are cut to the second, so a time can read back up to a second behind
            // the clock; this allows for that.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Local.InsertEvents(true, me, "doc", new List<LmoEvent>
            {
                Event("new1", "", me, "doc", tag: "beta"),
                Event("new2", "", me, "doc", tag: "beta", pin: "listed-pin")
            });

            int count = 0;
            // Page 1 at size 2 holds the two newest events, while count still reports all 5.
            var newest = Local.GetEvents(true, me, "doc", 2, 1, ref count, null);
            Assert.Equal(5, count);
            Assert.Equal(new[] { "new1", "new2" }, newest.Select(e => e.EventID).OrderBy(id => id));
            Assert.InRange(newest[0].EventDateTime, before, DateTime.Now);
            Assert.Equal(0, newest[0].EventDateTime.Millisecond);
            Assert.Equal("worth reading", newest.Single(e => e.EventID == "new2").EventNote);
            // Page 3 at size 2 skips (3 - 1) * 2 = 4 rows, leaving one event from the old batch.
            Assert.StartsWith("old", Local.GetEvents(true, me, "doc", 2, 3, ref count, null).Single().EventID);

            // "be%" matches the beta tag on new1 and new2, so count is 2 whatever page is asked
            // for.
            Local.GetEvents(true, me, "doc", 10, 1, ref count, "be%");
            Assert.Equal(2, count);
            var alpha = Local.GetActiveEvents(true, me, "doc", 10, 1, ref count, "al%");
            Assert.Equal(3, count);
            Assert.Equal(new[] { "old1", "old2", "old3" }, alpha.Select(e => e.EventID).OrderBy(id => id));
            var cited = alpha.Single(e => e.EventID == "old1");
            Assert.Equal(("Roe", "alpha", "Negative", "18"), (cited.EventCitationCaption, cited.EventTag, cited.EventSignal, cited.EventSignalID));
            // The active list pages the same way: 5 active events at size 2 leave one on page 3.
            Assert.Single(Local.GetActiveEvents(true, me, "doc", 2, 3, ref count, null));
        }

        [Fact]
        public void InitEventIsTheOldestRootEvent()
        {
            const string me = "starter";
            Local.InsertEvents(true, me, "doc", new List<LmoEvent> { Event("root1", "", me, "doc") });
            Thread.Sleep(1100);
            // root1 is older than this batch by over a second; child has a parent, and root2 is
            // newer.
            Local.InsertEvents(true, me, "doc", new List<LmoEvent>
            {
                Event("child", "root1", me, "doc"),
                Event("root2", "00000000-0000-0000-0000-000000000000", me, "doc")
            });

            Assert.Equal("root1", Local.GetInitEventForLmoDocument(true, me, "doc"));
            // A document with no events gives an empty string, not null.
            Assert.Equal("", Local.GetInitEventForLmoDocument(true, me, "other"));
        }

        [Fact]
        public void UpdateEventRetagsAndDeletesOrRestores()
        {
            const string me = "retagger";
            Local.AddLmoUser(true, me, User(me));
            Local.InsertEvents(true, me, "doc", new List<LmoEvent> { Event("e1", "", me, "doc", tag: "old") });

            // The new tag replaces "old", and IsDeleted false keeps e1 active.
            Assert.Equal(0, Local.UpdateEvent(true, me, new LmoEvent { EventID = "e1", EventTag = "fresh", IsDeleted = false }));
            int count = 0;
            Assert.Equal("fresh", Local.GetActiveEvents(true, me, "doc", 10, 1, ref count, null).Single().EventTag);

            // IsDeleted true hides e1 from GetActiveEvents, while GetEvents still returns it.
            Assert.Equal(0, Local.UpdateEvent(true, me, new LmoEvent { EventID = "e1", EventTag = "fresh", IsDeleted = true }));
            Assert.Empty(Local.GetActiveEvents(true, me, "doc", 10, 1, ref count, null));
            Assert.Single(Local.GetEvents(true, me, "doc", 10, 1, ref count, null));
        }

        [Fact]
        public void EventsAreDeletedByIdDocumentUserAndDate()
        {
            const string me = "deleter";
            Local.AddLmoUser(true, me, User(me));
            // b is a child of a; e belongs to another document, so document-wide deletes must
            // leave it.
            Local.InsertEvents(true, me, "doc", new List<LmoEvent>
            {
                Event("a", "", me, "doc"), Event("b", "a", me, "doc"), Event("c", "", me, "doc"), Event("d", "", me, "doc"),
                Event("e", "", me, "other")
            });
            int count = 0;
            Func<string, IEnumerable<string>> active = doc => Local.GetActiveEvents(true, me, doc, 10, 1, ref count, null).Select(e => e.EventID).OrderBy(id => id);

            // Deleting a also removes its child b, leaving c and d active.
            Assert.Equal(0, Local.DeleteEvent(true, me, "a"));
            Assert.Equal(new[] { "c", "d" }, active("doc"));
            Assert.Equal(0, Local.DeleteEvents(true, me, new List<string> { "c" }));
            Assert.Equal(new[] { "d" }, active("doc"));
            Assert.Equal(0, Local.DeleteAllEventsForDocument(true, me, "doc"));
            Local.GetEvents(true, me, "doc", 10, 1, ref count, null);
            // GetEvents lists hidden events too, so a count of 0 shows the document's events are
            // gone, not just marked.
            Assert.Equal(0, count);
            Assert.Equal(new[] { "e" }, active("other"));
            Assert.Equal(0, Local.DeleteAllEventsForUser(true, me));
            Assert.Empty(active("other"));

            Local.AddLmoDocumentOrEmail(true, me, Document("pins"));
            Local.PinItemForALmoDocument(true, me, Pin("old-pin", me, "pins", new DateTime(2000, 1, 1)));
            Local.PinItemForALmoDocument(true, me, Pin("new-pin", me, "pins", new DateTime(2030, 1, 1)));
            // Each note sits on the pin of the opposite date, so the check shows every row is
            // judged by its own date.
            Local.AddLmoNoteForPinnedItem(true, me, Note("old-note", me, "new-pin", "old", new DateTime(2000, 1, 1)));
            Local.AddLmoNoteForPinnedItem(true, me, Note("new-note", me, "old-pin", "new", new DateTime(2030, 1, 1)));
            // This removes old-pin and old-note (both 2000) and keeps new-pin and new-note (both
            // 2030), even though new-note sits on the removed old-pin.
            Assert.Equal(0, Local.DeleteAllEventsForUserOlderThanGivenDate(true, me, new DateTime(2020, 1, 1)));
            Assert.Equal("new-pin", Local.GetAllPinnedItemsForALmoDocument(true, me, "pins", 10, 1, ref count, null).Single().PinID);
            // new-pin's only note was old-note, now removed, so the lookup gives null.
            Assert.Null(Local.GetLmoNoteForPinnedItem(true, me, "new-pin"));
            Assert.Equal("new", Local.GetLmoNoteForPinnedItem(true, me, "old-pin").NoteBody);
        }
    }
}
