/*
 * Checks local user and document bookkeeping and how owner ids are routed to database files. Each
 * test works through the shared local service under its own owner id. Return codes read as 0 for
 * success, 1 for a missing or clashing item, and -1 for a document type that is neither document
 * nor email. The routing test reads the user storage mapping file and the storage folder directly
 * to see where the service put the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telbeno.Lmo.UsaContracts.Client.Entities;
using Xunit;

namespace Telbeno.Lmo.UsaService.Tests
{
    public class LocalUsersAndDocumentsTests
    {
        [Fact]
        public void UsersAreAddedRenamedListedAndDeleted()
        {
            var local = StorageArea.Local;
            const string me = "users-owner";
            Assert.Equal(0, local.AddLmoUser(true, me, new LmoUser { UserID = "u1", UserName = "Ann" }));
            Assert.Equal(0, local.AddLmoUser(true, me, new LmoUser { UserID = "u2", UserName = "Bob" }));
            // A user id that differs from an existing one only in case is refused with 1.
            Assert.Equal(1, local.AddLmoUser(true, me, new LmoUser { UserID = "U1", UserName = "Ann" }));
            Assert.Equal(0, local.UpdateLmoUser(true, me, new LmoUser { UserID = "u2", UserName = "Cid" }));
            // Renaming to a name that differs from another user's only in case is refused with 1,
            // so u2 keeps its earlier name.
            Assert.Equal(1, local.UpdateLmoUser(true, me, new LmoUser { UserID = "u2", UserName = "ann" }));

            int count = 0;
            // Page size 1, page 2 yields one user while count still reports both.
            var page = local.GetAllLmoUser(true, me, 1, 2, ref count, null);
            Assert.Equal(2, count);
            Assert.Equal("Cid", page.Single().UserName);
            // The filter '2' matches only u2, and count drops to the filtered total.
            Assert.Equal(new[] { "u2" }, local.GetAllLmoUser(true, me, 10, 1, ref count, "2").Select(u => u.UserID));
            Assert.Equal(1, count);

            // Deletion matches on the user id alone, so the second attempt finds nothing and
            // returns 1.
            Assert.Equal(0, local.DeleteLmoUser(true, me, new LmoUser { UserID = "u1" }));
            Assert.Equal(1, local.DeleteLmoUser(true, me, new LmoUser { UserID = "u1" }));
            local.GetAllLmoUser(true, me, 10, 1, ref count, null);
            Assert.Equal(1, count);
        }

        [Fact]
        public void DocumentsAndEmailsAreAddedUpdatedTouchedListedAndDeleted()
        {
            var local = StorageArea.Local;
            const string me = "documents-owner";
            var touched = new DateTime(2020, 1, 2, 3, 4, 5);
            var doc = new LmoDocument { DocumentID = "d1", Title = "Brief", IsShared = false, ComputerName = "pc", Location = "/docs", DocumentType = "document", TouchPoint = touched };
            var mail = new LmoDocument { DocumentID = "m1", Title = "Answer", IsShared = true, ComputerName = "pc", Location = "inbox", DocumentType = "email", TouchPoint = touched };
            Assert.Equal(0, local.AddLmoDocumentOrEmail(true, me, doc));
            Assert.Equal(0, local.AddLmoDocumentOrEmail(true, me, mail));
            // A type other than document or email is rejected with -1.
            Assert.Equal(-1, local.AddLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = "x", DocumentType = "fax" }));

            doc.Title = "Brief v2";
            doc.IsShared = true;
            Assert.Equal(0, local.UpdateLmoDocumentOrEmail(true, me, doc));
            // Updating an id that was never added returns 1.
            Assert.Equal(1, local.UpdateLmoDocumentOrEmail(true, me, new LmoDocument { DocumentID = "none", DocumentType = "email" }));
            // Touching an existing item returns 0 and moves its touch point forward, as the check
            // on all[0] shows. An unknown id returns 1.
            Assert.Equal(0, local.TouchLmoDocumentOrEmail(true, me, "m1", new LmoUser { UserID = me, UserName = me }, mail));
            Assert.Equal(1, local.TouchLmoDocumentOrEmail(true, me, "none", new LmoUser { UserID = me, UserName = me }, doc));

            int count = 0;
            var all = local.GetAllLmoDocument(true, me, 10, 1, ref count, null);
            Assert.Equal(2, count);
            // The touched email comes first. The document keeps the touch point it was added with,
            // and its new shared flag and its type survive the update.
            Assert.Equal(new[] { "Answer", "Brief v2" }, all.Select(d => d.Title));
            Assert.True(all[1].IsShared);
            Assert.Equal("document", all[1].DocumentType);
            Assert.Equal(touched, all[1].TouchPoint);
            Assert.True(all[0].TouchPoint > touched);
            // The filter 'answ' matches the email's title despite the case difference.
            Assert.Equal("email", local.GetAllLmoDocument(true, me, 10, 1, ref count, "answ").Single().DocumentType);
            Assert.Equal(1, count);

            Assert.Equal(0, local.DeleteLmoDocumentOrEmail(true, me, doc));
            Assert.Equal(1, local.DeleteLmoDocumentOrEmail(true, me, doc));
            Assert.Equal(new[] { "m1" }, local.GetAllLmoDocument(true, me, 10, 1, ref count, null).Select(d => d.DocumentID));
        }

        [Fact]
        public void EachUserIdIsRoutedToItsOwnCopyOfTheTemplate()
        {
            var local = StorageArea.Local;
            local.AddLmoUser(true, @"Corp\Routed", new LmoUser { UserID = "a", UserName = "a" });
            local.AddLmoUser(true, @"corp\ROUTED", new LmoUser { UserID = "b", UserName = "b" });

            // Only one mapping entry ends with 'routed', and it is stored lower-cased, so both
            // casings used above were routed to the same entry.
            var entries = XDocument.Load(Path.Combine(StorageArea.Folder, "UserStorage.xml")).Descendants("user")
                .Where(u => u.Attribute("id").Value.EndsWith("routed", StringComparison.OrdinalIgnoreCase)).ToList();
            Assert.Equal(@"corp\routed", entries.Single().Attribute("id").Value);
            // The database file name is the lower-cased id with the backslash replaced by an
            // underscore.
            Assert.True(File.Exists(Path.Combine(StorageArea.Folder, "LmoUsaDatabase_corp_routed.sdf")));
            int count = 0;
            // A third casing reaches the same file and sees both users added through the other
            // two.
            Assert.Equal(2, local.GetAllLmoUser(true, "CORP\\routed", 10, 1, ref count, null).Count);
        }
    }
}
