/*
 * Sets up, once per test process, a new storage area under ./appdata and provides small builders
 * for users, documents, events, pins and notes. Prepare finds storage/layout.sh by walking up from
 * the test binaries, deletes any old area, runs the script and points XDG_CONFIG_HOME at the area.
 * It must run before UsaLocalDataService.Instance is first used, which is why Local calls it
 * before returning the instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using Telbeno.Lmo.UsaContracts.Client.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbeno.Lmo.UsaService.Tests
{
    /// <summary>
    /// A fresh storage area laid out by storage/layout.sh under ./appdata, with XDG_CONFIG_HOME
    /// pointing at it, before the local service is first used.
    /// </summary>
    public static class StorageArea
    {
        public const string Root = "./appdata";

        public static string Folder => Path.Combine(Root, "TelbenoNexis", "UserStorageArea");

        public static UsaLocalDataService Local
        {
            get
            {
                Prepare();
                return UsaLocalDataService.Instance;
            }
        }

        static bool prepared;

        public static void Prepare()
        {
            if (prepared) return;
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            // The loop climbs one directory level at a time. If no ancestor holds
            // storage/layout.sh, GetDirectoryName eventually returns null and the next
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(repo, "storage", "layout.sh")))
                repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            // Moves the current directory to the test output folder so that the relative Root
            // resolves there and not inside the repository.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            // Waits for the script to finish so the area exists before the environment variable is
            // set and any service is used.
            using (var layout = Process.Start("sh", Path.Combine(repo, "storage", "layout.sh") + " " + Root))
                layout.WaitForExit();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            prepared = true;
        }

        /// <summary>Runs SQL on a database file of the area with sqlite3 and returns what it prints.</summary>
        public static string Sqlite(string file, string sql)
        {
            // The file path and the SQL are each wrapped in double quotes on the command line, so
            // the SQL must not contain a double quote of its own.
            var start = new ProcessStartInfo("sqlite3", "\"" + Path.Combine(Folder, file) + "\" \"" + sql + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var sqlite = Process.Start(start))
            {
                // Reads all of the output before waiting for the exit, so a full pipe cannot block
                // sqlite3. Trim removes the trailing newline.
                string output = sqlite.StandardOutput.ReadToEnd().Trim();
                sqlite.WaitForExit();
                return output;
            }
        }

        public static LmoUser User(string id) => new LmoUser { UserID = id, UserName = id };

        public static LmoDocument Document(string id, bool shared = false) => new LmoDocument
        {
            DocumentID = id, Title = id, IsShared = shared, ComputerName = "pc", Location = "here",
            DocumentType = "document", TouchPoint = DateTime.Now
        };

        /// <summary>
        /// EventAction is always "Pin" and the parameter type defaults to "Url"; the pin argument
        /// links the event to a pinned item.
        /// </summary>
        public static LmoEvent Event(string id, string parent, string user, string doc, string type = "Url", string text = "",
            string parameter = "", string citation = null, string caption = null, string tag = null, string signal = null, string pin = null)
            => new LmoEvent
            {
                EventID = id, ParentEventID = parent, EventUser = user, EventDocument = doc, EventAction = "Pin",
                EventActionParameterType = type, EventText = text, EventActionParameter = parameter, EventCitation = citation,
                EventCitationCaption = caption, EventTag = tag, EventSignal = signal, EventPin = pin
            };

        /// <summary>
        /// When no title or url is given, both default to values built from the id, which the
        /// listing test relies on when it checks the URL.
        /// </summary>
        public static LmoPinnedItem Pin(string id, string user, string doc, DateTime when, string title = null, string url = null)
            => new LmoPinnedItem
            {
                PinID = id, Title = title ?? id, URL = new Uri(url ?? "http://example.com/" + id), Description = "about " + id,
                PinDateTime = when, RawText = "raw", Operation = "op", SearchText = "search", PinUser = user, PinDocument = doc,
                PinTrail = "", PinEvent = ""
            };

        public static LmoNote Note(string id, string user, string pin, string body, DateTime when)
            => new LmoNote { NoteID = id, UserID = user, PinID = pin, NoteBody = body, NoteDateTime = when };
    }
}
