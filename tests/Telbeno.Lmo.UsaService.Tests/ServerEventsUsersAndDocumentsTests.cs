/*
 * Drives the server data service through its event, user and document calls. Each test builds its
 * own rows, asserts through the listing calls and then removes them. Event times are pinned to
 * minutes of one fixed hour, so newest-first ordering and paging give known results. Names and
 * titles carry the run mark, so listings filtered by it see only this run's rows. Calls return 0
 * on success, 1 when an item is missing or clashes, and -1 for an unknown document type.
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
    /// The server service on the SQL Server stand-in; every id carries this run's mark, and what a
    /// test makes it deletes.
    /// </summary>
    public class ServerEventsUsersAndDocumentsTests
    {
        /// <summary>
        /// The first eight hex digits of a fresh GUID formatted without hyphens. Being static
        /// readonly, it is computed once, when the class is first used.
        /// </summary>
        public static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// The single shared service instance that every test talks to.
        /// </summary>
        static UsaServerDataService Server => UsaServerDataService.Instance;

        /// <summary>
        /// Sets the event's time to the given minute of a fixed day and hour and returns the same
        /// object, so it can wrap Event(...) inline. A larger minute means a newer event.
        /// </summary>
        static LmoEvent At(LmoEvent lmoEvent, int minute)
        {
            lmoEvent.EventDateTime = new DateTime(2024, 1, 1, 12, minute, 0);
            return lmoEvent;
        }

        [Fact]
        public void InsertedEventsComeBackWithTheirCitationAndTag()
        {
            string me = "s1-" + Run, doc = "s1-doc-" + Run;
            Server.AddLmoUser(true, me, User(me));
            // Two events go in, but GetEvents lists only s1-a. s1-b, whose parent id is its own
            // id, is not among the results.
            Assert.Equal(0, Server.InsertEvents(true, me, doc, new List<LmoEvent>
            {
                At(Event("s1-a-" + Run, "", me, doc, citation: "Doe v Roe " + Run, caption: "Doe", tag: "tag-" + Run), 0),
                At(Event("s1-b-" + Run, "s1-b-" + Run, me, doc), 1)
            }));

            int count = 0;
            // Citation, caption and tag round-trip, and the stored time keeps its minute.
            var stored = Server.GetEvents(true, me, doc, 10, 1, ref count, null).Single();
            Assert.Equal(("s1-a-" + Run, "Doe v Roe " + Run, "Doe", "tag-" + Run), (stored.EventID, stored.EventCitation, stored.EventCitationCaption, stored.EventTag));
            Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0), stored.EventDateTime);

            Server.DeleteAllEventsForDocument(true, me, doc);
            Server.DeleteLmoUser(true, me, User(me));
        }

        [Fact]
        public void EventsAreListedInPagesFilteredAndCounted()
        {
            string me = "s2-" + Run, doc = "s2-doc-" + Run;
            Server.AddLmoUser(true, me, User(me));
            // Five events at minutes 1 to 5 alternate between odd and even tags, so newest-first
            // order is 5, 4, 3, 2, 1.
            Server.InsertEvents(true, me, doc, Enumerable.Range(1, 5)
                .Select(i => At(Event("s2-" + i + "-" + Run, "", me, doc, tag: (i % 2 == 0 ? "even-" : "odd-") + Run, signal: "Negative"), i)).ToList());

            int count = 0;
            // Page size 2, page 1 gives the two newest events, and page 3 holds only the fifth
            // item, s2-1. Count is the total of 5 whatever the page.
            Assert.Equal(new[] { "s2-5-" + Run, "s2-4-" + Run }, Server.GetEvents(true, me, doc, 2, 1, ref count, null).Select(e => e.EventID));
            Assert.Equal(5, count);
            Assert.Equal("s2-1-" + Run, Server.GetEvents(true, me, doc, 2, 3, ref count, null).Single().EventID);
            // The filter is a LIKE pattern on the tag: 'even%' keeps events 4 and 2 and sets count
            // to 2.
            var even = Server.GetEvents(true, me, doc, 10, 1, ref count, "even%");
            Assert.Equal(new[] { "s2-4-" + Run, "s2-2-" + Run }, even.Select(e => e.EventID));
            Assert.Equal(2, count);
            // The signal is given by title and comes back with both its title and an id in string
            // form.
            Assert.Equal(("Negative", "18"), (even[0].EventSignal, even[0].EventSignalID));

            Server.DeleteEvent(true, me, "s2-5-" + Run);
            // GetActiveEvents leaves out the deleted s2-5, so s2-4 heads the list and the total is
            // 4.
            Assert.Equal("s2-4-" + Run, Server.GetActiveEvents(true, me, doc, 2, 1, ref count, null).First().EventID);
            Assert.Equal(4, count);
            // Assert.Single with a predicate checks that exactly one active odd-tagged event is
            // s2-3, not that the list has one item.
            Assert.Single(Server.GetActiveEvents(true, me, doc, 10, 1, ref count, "odd%"), e => e.EventID == "s2-3-" + Run);

            Server.DeleteAllEventsForDocument(true, me, doc);
            Server.DeleteLmoUser(true, me, User(me));
        }

        [Fact]
        public void InitEventIsTheOldestRootEvent()
        {
            string me = "s3-" + Run, doc = "s3-doc-" + Run;
            // By minute, the order is child, root, later. No user is added in this test.
            Server.InsertEvents(true, me, doc, new List<LmoEvent>
            {
                At(Event("s3-child-" + Run, "s3-root-" + Run, me, doc), 0),
                At(Event("s3-root-" + Run, "", me, doc), 1),
                At(Event("s3-later-" + Run, "00000000-0000-0000-0000-000000000000", me, doc), 2)
            });

            // The call returns the root event, not the child inserted a minute earlier that points
            // to it, and not the later one. A document with no events yields an empty string.
            Assert.Equal("s3-root-" + Run, Server.GetInitEventForLmoDocument(true, me, doc));
            Assert.Equal("", Server.GetInitEventForLmoDocument(true, me, "none-" + Run));

            Server.DeleteAllEventsForDocument(true, me, doc);
        }

        [Fact]
        public void EventsAreRetaggedAndDeleted()
        {
            string me = "s4-" + Run, doc = "s4-doc-" + Run;
            Server.AddLmoUser(true, me, User(me));
            // s4-b names s4-a as its parent, which matters when s4-a is deleted below.
            Server.InsertEvents(true, me, doc, new List<LmoEvent>
            {
                At(Event("s4-a-" + Run, "", me, doc), 0), At(Event("s4-b-" + Run, "s4-a-" + Run, me, doc), 1),
                At(Event("s4-c-" + Run, "", me, doc), 2), At(Event("s4-d-" + Run, "", me, doc), 3)
            });
            int count = 0;
            Func<IEnumerable<string>> active = () => Server.GetActiveEvents(true, me, doc, 10, 1, ref count, null).Select(e => e.EventID);

            // Setting IsDeleted through UpdateEvent changes the tag and hides d from the active
            // list, while GetEvents, newest first, still returns it.
            Assert.Equal(0, Server.UpdateEvent(true, me, new LmoEvent { EventID = "s4-d-" + Run, EventTag = "new-" + Run, IsDeleted = true }));
            Assert.Equal("new-" + Run, Server.GetEvents(true, me, doc, 1, 1, ref count, null).Single().EventTag);
            Assert.Equal(new[] { "s4-c-" + Run, "s4-b-" + Run, "s4-a-" + Run }, active());
            // Clearing the flag brings d back, making four active events.
            Assert.Equal(0, Server.UpdateEvent(true, me, new LmoEvent { EventID = "s4-d-" + Run, EventTag = "new-" + Run, IsDeleted = false }));
            Assert.Equal(4, active().Count());

            // Deleting s4-a also takes its child s4-b out of the active list, and DeleteEvents
            // removes s4-c, leaving only s4-d.
            Assert.Equal(0, Server.DeleteEvent(true, me, "s4-a-" + Run));
            Assert.Equal(0, Server.DeleteEvents(true, me, new List<string> { "s4-c-" + Run }));
            Assert.Equal(new[] { "s4-d-" + Run }, active());
            // Deleting all events of the document returns 0 and leaves GetEvents empty.
            Assert.Equal(0, Server.DeleteAllEventsForDocument(true, me, doc));
            Assert.Empty(Server.GetEvents(true, me, doc, 10, 1, ref count, null));

            Server.DeleteLmoUser(true, me, User(me));
        }

        [Fact]
        public void UsersAreAddedRenamedListedAndDeleted()
        {
            string first = "s5-a-" + Run, second = "s5-b-" + Run;
            // Both users are added under the first user's account, and adding the second id again
            // returns 1.
            Assert.Equal(0, Server.AddLmoUser(true, first, new LmoUser { UserID = first, UserName = "Ann " + Run }));
            Assert.Equal(0, Server.AddLmoUser(true, first, new LmoUser { UserID = second, UserName = "Bob " + Run }));
            Assert.Equal(1, Server.AddLmoUser(true, first, new LmoUser { UserID = second, UserName = "Bob " + Run }));
            Assert.Equal(0, Server.UpdateLmoUser(true, first, new LmoUser { UserID = second, UserName = "Ada " + Run }));
            // Renaming to a name another user already holds returns 1.
            Assert.Equal(1, Server.UpdateLmoUser(true, first, new LmoUser { UserID = second, UserName = "Ann " + Run }));

            int count = 0;
            // Both names contain the run mark, which is the filter. The renamed second user comes
            // back before the first, and count is 2.
            var users = Server.GetAllLmoUser(true, first, 10, 1, ref count, Run);
            Assert.Equal(new[] { ("s5-b-" + Run, "Ada " + Run), (first, "Ann " + Run) }, users.Select(u => (u.UserID, u.UserName)));
            Assert.Equal(2, count);
            // Page size 1, page 2 is the second of those two users.
            Assert.Equal(first, Server.GetAllLmoUser(true, first, 1, 2, ref count, Run).Single().UserID);

            Assert.Equal(0, Server.DeleteLmoUser(true, first, new LmoUser { UserID = second }));
            Assert.Equal(1, Server.DeleteLmoUser(true, first, new LmoUser { UserID = second }));
            // The first user is deleted too, after which the filtered listing is empty.
            Server.DeleteLmoUser(true, first, new LmoUser { UserID = first });
            Assert.Empty(Server.GetAllLmoUser(true, first, 10, 1, ref count, Run));
        }

        [Fact]
        public void DocumentsAreAddedUpdatedTouchedListedAndDeleted()
        {
            string me = "s6-" + Run, doc = "s6-doc-" + Run, mail = "s6-mail-" + Run;
            var touched = new DateTime(2020, 1, 2, 3, 4, 5);
            var document = new LmoDocument { DocumentID = doc, Title = "Brief " + Run, ComputerName = "pc", Location = "here", DocumentType = "document", TouchPoint = touched };
            Assert.Equal(0, Server.AddLmoDocumentOrEmail(true, me, document));
            Assert.Equal(0, Server.AddLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = mail, Title = "Answer " + Run, IsShared = true, ComputerName = "pc", Location = "inbox", DocumentType = "email", TouchPoint = touched }));
            // An unknown document type returns -1 even with a touch point set.
            Assert.Equal(-1, Server.AddLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = "x-" + Run, DocumentType = "fax", TouchPoint = touched }));
            document.Title = "Brief v2 " + Run;
            Assert.Equal(0, Server.UpdateLmoDocumentOrEmail(true, me, document));
            Assert.Equal(1, Server.UpdateLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = "none-" + Run, DocumentType = "email", TouchPoint = touched }));
            // Touching the document moves its touch point forward, while the email keeps the one
            // it was added with.
            Assert.Equal(0, Server.TouchLmoDocumentOrEmail(true, me, doc, User(me), document));

            int count = 0;
            var documents = Server.GetAllLmoDocument(true, me, 10, 1, ref count, Run);
            // Listing by the run mark returns the email first and then the renamed document, each
            // with the shared flag and type it was given.
            Assert.Equal(new[] { ("Answer " + Run, true, "email"), ("Brief v2 " + Run, false, "document") }, documents.Select(d => (d.Title, d.IsShared, d.DocumentType)));
            Assert.Equal(touched, documents[0].TouchPoint);
            Assert.True(documents[1].TouchPoint > touched);
            Assert.Equal(2, count);

            Assert.Equal(0, Server.DeleteLmoDocumentOrEmail(true, me, document));
            Assert.Equal(1, Server.DeleteLmoDocumentOrEmail(true, me, document));
            // With the email and the user removed as well, the final listing shows none of this
            // run's documents.
            Server.DeleteLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = mail });
            Server.DeleteLmoUser(true, me, User(me));
            Assert.Empty(Server.GetAllLmoDocument(true, me, 10, 1, ref count, Run));
        }
    }
}
