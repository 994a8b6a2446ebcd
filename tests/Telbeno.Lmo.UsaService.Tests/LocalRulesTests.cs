/*
 * Covers two rules of the local service that cut across the other calls. The first is a pending
 * signal update, raised by a flag in the common client data file, that renumbers signal rows in
 * user databases on the next service call. The second is the refusal of null entity or list
 * arguments. The update test builds old-style databases in the storage folder and in a folder set
 * through the user storage mapping, and triggers one call. It then checks both databases were
 * rewritten while the template and an unregistered copy stayed byte-identical and the flag was
 * cleared. It restores the mapping afterwards so other tests see the default folder.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;
using static Telbeno.Lmo.UsaService.Tests.StorageArea;

namespace Telbeno.Lmo.UsaService.Tests
{
    public class LocalRulesTests
    {
        [Fact]
        public void SignalUpdateRenumbersOldSignalsInEveryUserDatabase()
        {
            // The old signal table is seven rows with low ids. The checks compare sorted id lists
            // with the template, so only the set of ids matters.
            const string me = "legacy", file = "LmoUsaDatabase_legacy.sdf", signals = "SELECT group_concat(SignalID) FROM (SELECT SignalID FROM LmoSignal ORDER BY SignalID)",
                oldSignals = "DELETE FROM LmoSignal; INSERT INTO LmoSignal VALUES (1,'Negative'),(2,'PossibleNegative'),(3,'Neutral'),"
                + "(4,'SignalCiteInfoAvailable'),(5,'Positive'),(6,'CiteInfoAvailableLegislations'),(7,'Warning');";
            Local.AddLmoUser(true, me, User(me));
            // The event and pin rows point at old signal ids, so the update can be seen to rewrite
            // references and not just the signal table.
            Sqlite(file, oldSignals + "INSERT INTO LmoEvent (EventID, SignalID) VALUES ('e', 1); INSERT INTO LmoPinnedItem (PinID, SignalID) VALUES ('p', 7);");
            // A byte copy under a name no user was added for. Its bytes are checked afterwards to
            // show the update leaves it alone.
            File.Copy(Path.Combine(Folder, file), Path.Combine(Folder, "LmoUsaDatabase_none.sdf"));
            byte[] placeholder = File.ReadAllBytes(Path.Combine(Folder, "LmoUsaDatabase_none.sdf"));
            // A user whose database lies in the default folder that the mapping configures.
            string mapping = Path.Combine(Folder, "UserStorage.xml"), elsewhere = Path.GetFullPath(Path.Combine(Root, "elsewhere"));
            Directory.CreateDirectory(elsewhere);
            var configured = XDocument.Load(mapping);
            // Adds a defaultDatabasePath setting to the mapping file, so a user added after this
            // gets their database in that folder.
            configured.Root.Add(new XElement("setting", new XAttribute("name", "defaultDatabasePath"), new XAttribute("value", elsewhere)));
            configured.Save(mapping);
            try
            {
                Local.AddLmoUser(true, "moved", User("moved"));
                string moved = Path.Combine(elsewhere, "LmoUsaDatabase_moved.sdf");
                Sqlite(moved, oldSignals);
                string commonData = Path.Combine(Root, "TelbenoNexis", "CommonClientData.xml");
                var flag = XDocument.Load(commonData);
                // Setting IsSignalUpdate to true marks an update as pending.
                flag.Root.Element("IsSignalUpdate").SetAttributeValue("Value", "true");
                flag.Save(commonData);
                // The template's bytes are captured to prove the update reads it without writing
                // to it.
                byte[] template = File.ReadAllBytes(Path.Combine(Folder, "LmoUsaDatabase.sdf"));

                int count = 0;
                // Any service call runs the pending update. The listing's result is not used.
                Local.GetAllLmoUser(true, me, 10, 1, ref count, null);

                Assert.Equal(Sqlite("LmoUsaDatabase.sdf", signals), Sqlite(file, signals));
                Assert.Equal(Sqlite("LmoUsaDatabase.sdf", signals), Sqlite(moved, signals));
                // After the update, ids in the legacy file carry the template's titles, and two of
                // them are spot-checked.
                Assert.Equal("PositiveCA|AmbiguousSignalAU", Sqlite(file, "SELECT group_concat(SignalTitle, '|') FROM LmoSignal WHERE SignalID IN (5, 485)"));
                // The event's and the pin's signal references, 1 and 7 before, now hold the
                // renumbered ids the assertion names.
                Assert.Equal("18|23", Sqlite(file, "SELECT (SELECT SignalID FROM LmoEvent) || '|' || (SELECT SignalID FROM LmoPinnedItem)"));
                Assert.Equal(template, File.ReadAllBytes(Path.Combine(Folder, "LmoUsaDatabase.sdf")));
                Assert.Equal(placeholder, File.ReadAllBytes(Path.Combine(Folder, "LmoUsaDatabase_none.sdf")));
                // The flag is reset, so the update does not run again on the next call.
                Assert.Equal("false", XDocument.Load(commonData).Root.Element("IsSignalUpdate").Attribute("Value").Value);
            }
            finally
            {
                // Removing the setting in finally puts the mapping back even when an assertion
                // fails.
                configured.Root.Element("setting").Remove();
                configured.Save(mapping);
            }
        }

        [Fact]
        public void NullArgumentsAreRefused()
        {
            const string me = "refuser";
            // Each call takes the entity or list as its third argument and throws
            // ArgumentNullException when it is null.
            Assert.Throws<ArgumentNullException>(() => Local.InsertEvents(true, me, "doc", null));
            Assert.Throws<ArgumentNullException>(() => Local.UpdateEvent(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.DeleteEvents(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.PinItemForALmoDocument(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.UnpinItemForALmoDocument(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.AddLmoUser(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.UpdateLmoUser(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.DeleteLmoUser(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.AddLmoDocumentOrEmail(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.UpdateLmoDocumentOrEmail(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.DeleteLmoDocumentOrEmail(true, me, null));
            Assert.Throws<ArgumentNullException>(() => Local.AddLmoNoteForPinnedItem(true, me, null));
        }
    }
}
