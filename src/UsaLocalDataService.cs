using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel;
using Telbeno.Lmo.UsaContracts;
using System.Xml.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;
using System.Xml;
using System.Data.SqlServerCe;
using System.Runtime.InteropServices;

namespace Telbeno.Lmo.UsaService
{

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
    public partial class UsaLocalDataService : IUserStorageService
    {
        #region Constructor & other Utility Methods

        public const string resultOutput = "Result";
        
        /// <summary>
        /// This will store the singleton object
        /// </summary>
        private static volatile UsaLocalDataService instance;

        private int eventTrailDepth;

        /// <summary>
        /// The ANSI entry point is bound, so directory names are marshalled as ANSI strings.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
        private static extern long GetDiskFreeSpaceEx(string lpDirectoryName, out long lpFreeBytesAvailableToCaller, out long lpTotalNumberOfBytes, out long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Local cached variable for maintaining File Path and Db Connection String.
        /// </summary>
        private string connectionString = string.Empty;

        /// <summary>
        /// Local cached variable for tracking the user id
        /// </summary>
        private string currentUserId = string.Empty;

        /// <summary>
        /// Telbeno user's folder path.
        /// </summary>
        private string TelbenoUserFolderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\TelbenoNexis\";

        /// <summary>
        /// Telbeno user's local db folder config Xml path.
        /// </summary>
        private string TelbenoLocalUserDbConfigXmlPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\TelbenoNexis\UserStorageArea\UserStorage.xml";

       /// <summary>
        /// local caching variable for tracking the user data folder path
        /// </summary>
        private string LocalDbPath = string.Empty;


        /// <summary>
       /// local caching variable for special database clean up property which defines the scenario when local DB of user has reached this limit, then only asked for database cleaning.
        /// </summary>
        private double LocalDbApproachLimitPercentage = 0.75;

       /// <summary>
       /// local caching variable for special database clean up property which defines that the local DB of user has reached it's limit and service logic should be breached in this case.
       /// </summary>
        private double LocalDbReachLimitPercentage = 0.9;

       /// <summary>
       /// local caching variable for storing the "dummy" bucket size, in to which the pins and events will be recursively deleted.
       /// </summary>
        private int DeleteBucketSizeForPinsAndEvents = 1000;

        private List<string> pinnedFromTrail = new List<string>();

        private int eventTrailLimit = 10;

        private long lowestDiskFreeSpaceLimitInMb = 10L;

        /// <summary>
        /// Default folder in which the users' databases are created.
        /// </summary>
        private string defaultAllUserDatabasePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\TelbenoNexis\UserStorageArea\";
        
        /// <summary>
        /// Private default constructor to support singleton behavior of this class
        /// No other class can create object of UsaLocalDataService class, so constructor is marked as private
        /// Instance of the class is created only once, when service method is being called for the first time, rather than creating it at initialization time
        /// </summary>
        private UsaLocalDataService()
        {
            // Until RouteToUserDb runs, the connection points at the shared template database
            // rather than at a per-user file.
            connectionString = "Data Source=" + TelbenoUserFolderPath + @"UserStorageArea\LmoUsaDatabase.sdf;Persist Security Info=False;";
            this.LocalDbPath = TelbenoUserFolderPath + @"UserStorageArea\LmoUsaDatabase.sdf";
        }

        /// <summary>
        /// Property which returns the actual singleton object to the caller  
        /// Functionality works in momentous way, i.e., when two requests are concurrently arrived simental execution
        ///  is used, only one object will be created rather than two
        /// </summary>
        public static UsaLocalDataService Instance
        {
            get
            {
                // This is double-checked locking. The volatile field keeps a second thread from
                // seeing a half-built instance, and the inner check stops two threads that passed
                // the outer check from each creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new UsaLocalDataService();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Method to get the local user's database path from the xml config.
        /// </summary>
        private string GetLocalUserDbPath(string userId)
        {
            string localUserDbPath = string.Empty;

            try
            {
                XDocument docLocalMappingXml = null;
                using (FileStream fileStreamLocalMapping = new FileStream(TelbenoUserFolderPath + @"\UserStorageArea\UserStorage.xml",FileMode.Open,FileAccess.Read,FileShare.Read))
                {
                    docLocalMappingXml = XDocument.Load(fileStreamLocalMapping);
                }

                // A user element without an id attribute throws a NullReferenceException here. The
                // delete path checks for null instead.
                var query = from c in docLocalMappingXml.Descendants("user")
                            where c.Attribute("id").Value == userId
                            select (string)c.Attribute("path");

                // When several entries share the same id, the last one in document order wins.
                // When there is none, the result is the empty string, which makes RouteToUserDb
                // create a new entry.
                foreach (string path in query)
                {
                    localUserDbPath = path;

                }

            }
            catch (FileNotFoundException)
            {
                throw;
            }
            return localUserDbPath;
            
        }


        /// <summary>
        /// Method to get the default database folder for all users from the xml config.
        /// </summary>
        private string GetDefaultAllUserDbPath()
        {
            string defaultUserDbPath = string.Empty;

            try
            {
                XDocument docLocalMappingXml = null;
                using (FileStream fileStreamLocalMapping = new FileStream(TelbenoUserFolderPath + @"\UserStorageArea\UserStorage.xml", FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    docLocalMappingXml = XDocument.Load(fileStreamLocalMapping);
                }
                var query = from c in docLocalMappingXml.Descendants("setting")
                            where c.Attribute("name").Value == "defaultDatabasePath"
                            select (string)c.Attribute("value");
                // The last defaultDatabasePath setting in document order wins.
                foreach (string path in query)
                {
                    defaultUserDbPath = path;
                }

            }
            catch (FileNotFoundException)
            {
                throw;
            }

            // We need to confirm we got a path that contains a trailing "\\" and be sure we have a valid path
            if (!String.IsNullOrEmpty(defaultUserDbPath))
            {
                // The configured folder is used only when it is non-empty and exists right now.
                // Otherwise the fixed default under ApplicationData is returned.
                if (Directory.Exists(defaultUserDbPath))
                {
                    // Callers append a file name directly, so the path must end in a separator.
                    // For example, "D:\Data" becomes "D:\Data\".
                    if (!defaultUserDbPath.EndsWith("\\"))
                    {
                        defaultUserDbPath += "\\";
                    }
                    return defaultUserDbPath;
                }
            }
            return this.defaultAllUserDatabasePath;
        }

        /// <summary>
        /// Method to set the local user's database path from the xml config.
        /// </summary>
        private bool SetLocalUserDbPath(string localUserDbPath)
        {
            // Max Database Size is given in megabytes. 4091 sets the limit close to the 4 GB SQL
            // Server Compact ceiling.
            connectionString = "Data Source=" + localUserDbPath + ";Persist Security Info=False;" + "Max Database Size=4091;";
            LocalDbPath = localUserDbPath;
            return true;
        }

        /// <summary>
        /// Private method to route the usage to local user database in case of multiple user database 
        /// </summary>
        /// <param name="userId">An user's unique id</param>
        private void RouteToUserDb(string userId)
        {
            // Ids are lower-cased before every lookup and before new entries are written, so that
            // ids differing only in letter case map to the same entry and the same file.
            userId = userId.ToLower();

            string defaultUserDbPath = TelbenoUserFolderPath + @"UserStorageArea\LmoUsaDatabase.sdf";

            string localUserDbPath = GetLocalUserDbPath(userId);

            // Backslashes are replaced so that a domain-qualified id becomes one file name, e.g.
            // "corp\jo" gives "LmoUsaDatabase_corp_jo.sdf".
            string friendlyUserId = userId.Replace(@"\", "_");

            if (string.IsNullOrEmpty(localUserDbPath))
            {
                // The path passed in is empty here and is not used. The returned path is always
                // the default folder plus "LmoUsaDatabase_" + friendlyUserId + ".sdf".
                localUserDbPath = CreateXmlEntryForSdfDatabasePath(userId, localUserDbPath, friendlyUserId);
                // The template is copied only when no file exists yet, so a user whose mapping
                // entry was lost keeps the data in their existing file.
                if (!File.Exists(localUserDbPath))
                    File.Copy(defaultUserDbPath, localUserDbPath, true);
            }
            else
            {
                if (!File.Exists(localUserDbPath))
                {
                    // The file is missing but its folder still exists, so the template is copied
                    // back to the same path and the mapping entry stays as it is.
                    if (Directory.Exists(localUserDbPath.Substring(0, localUserDbPath.LastIndexOf('\\'))))
                    {
                        File.Copy(defaultUserDbPath, localUserDbPath, true);
                    }
                    else
                    {
                        // The folder itself is gone, so every entry for this user is removed
                        // before a new one is added under the current default folder. The order
                        // matters: adding first would leave two entries, and GetLocalUserDbPath
                        // would then return the last one.
                        DeleteInvalideUserSdfEntry(userId);
                        localUserDbPath = CreateXmlEntryForSdfDatabasePath(userId, localUserDbPath, friendlyUserId);
                        File.Copy(defaultUserDbPath, localUserDbPath, true);
                    }
                }
            }


            //FOR THE DELETION SIGNAL USER DATABASES NEED TO BE UPDATED
            UpdateNewMapping();


            // The connection string is switched only after the mapping, the file copy and the
            // signal update have all succeeded. If any of them throws, the fields keep their
            // previous values.
            SetLocalUserDbPath(localUserDbPath);
        }

        /// <summary>
        /// Updates the signal ids in all the user databases when a signal update has been flagged in the common client data.
        /// </summary>
        private void UpdateNewMapping()
        {
            XDocument commonClientDataXml;
            // ReadWrite sharing lets this read succeed even while another process has the file
            // open for writing.
            using (FileStream fileStreamCommonData = new FileStream(TelbenoUserFolderPath + @"\CommonClientData.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                commonClientDataXml = XDocument.Load(fileStreamCommonData);
            }

            XElement signalUpdateElement = commonClientDataXml.Root.Element("IsSignalUpdate");
            // A missing IsSignalUpdate element or Value attribute throws here, and so does a value
            // that is not "true" or "false" (in any letter case). Either way, routing fails before
            // the connection string is set.
            bool isSignalUpdate = Convert.ToBoolean(signalUpdateElement.Attribute("Value").Value);
            if (isSignalUpdate)
            {
                try
                {
                    // Every .sdf file in the storage folder, and in the default folder that the
                    // mapping XML configures, is visited, not only the files listed in the mapping.
                    string[] sdfFiles = Directory.GetFiles(TelbenoUserFolderPath + @"\UserStorageArea\", "*.sdf");
                    string userDbFolder = GetDefaultAllUserDbPath();
                    if (userDbFolder != this.defaultAllUserDatabasePath)
                    {
                        sdfFiles = sdfFiles.Concat(Directory.GetFiles(userDbFolder, "*.sdf")).ToArray();
                    }
                    foreach (string sdfFile in sdfFiles)
                    {
                        if (!sdfFile.Contains("LmoUsaDatabase.sdf") && !sdfFile.Contains("LmoUsaDatabase_none.sdf"))
                        {
                            string userConnectionString = "Data Source=" + sdfFile + ";Persist Security Info=False;" + "Max Database Size=4091;";

                            int remappedSignalCount = 0;
                            using (SqlCeConnection connection = new SqlCeConnection(userConnectionString))
                            {
                                connection.Open();
                                using (SqlCeCommand command = new SqlCeCommand("select count([SignalID]) from [LmoSignal] where [SignalID]=18", connection))
                                {
                                    remappedSignalCount = Convert.ToInt32(command.ExecuteScalar());
                                }
                                connection.Close();
                            }

                            int auSignalCount = 0;
                            using (SqlCeConnection connection = new SqlCeConnection(userConnectionString))
                            {
                                connection.Open();
                                using (SqlCeCommand command = new SqlCeCommand("select count([SignalID]) from [LmoSignal] where [SignalID]=102", connection))
                                {
                                    auSignalCount = Convert.ToInt32(command.ExecuteScalar());
                                }
                                connection.Close();
                            }

                            // Renumbering runs only when the database does not hold exactly one
                            // row with SignalID 18, so a file that was already converted is
                            // skipped on later passes. The updates must run before the inserts.
                            // The inserts reuse ids 1, 2, 3, 4 and 6, and if they ran first, the
                            // new rows would be moved to 18–22 along with the old ones.
                            if (remappedSignalCount != 1)
                            {
                                string[] remapStatements = new string[]
                                {
                                    "update [LmoSignal] set [SignalID]=18 where [SignalID]=1",
                                    "update [LmoSignal] set [SignalID]=19 where [SignalID]=2",
                                    "update [LmoSignal] set [SignalID]=20 where [SignalID]=3",
                                    "update [LmoSignal] set [SignalID]=21 where [SignalID]=4",
                                    "update [LmoSignal] set [SignalID]=22 where [SignalID]=6",
                                    "update [LmoSignal] set [SignalID]=23 where [SignalID]=7",
                                    "update [LmoEvent] set [SignalID]=18 where [SignalID]=1",
                                    "update [LmoEvent] set [SignalID]=19 where [SignalID]=2",
                                    "update [LmoEvent] set [SignalID]=20 where [SignalID]=3",
                                    "update [LmoEvent] set [SignalID]=21 where [SignalID]=4",
                                    "update [LmoEvent] set [SignalID]=22 where [SignalID]=6",
                                    "update [LmoEvent] set [SignalID]=23 where [SignalID]=7",
                                    "update [LmoPinnedItem] set [SignalID]=18 where [SignalID]=1",
                                    "update [LmoPinnedItem] set [SignalID]=19 where [SignalID]=2",
                                    "update [LmoPinnedItem] set [SignalID]=20 where [SignalID]=3",
                                    "update [LmoPinnedItem] set [SignalID]=21 where [SignalID]=4",
                                    "update [LmoPinnedItem] set [SignalID]=22 where [SignalID]=6",
                                    "update [LmoPinnedItem] set [SignalID]=23 where [SignalID]=7",
                                    "update [LmoSignal] set [SignalTitle]='PositiveCA' where [SignalID]=5",
                                    "insert into [LmoSignal] values(1,'NegativeCA')",
                                    "insert into [LmoSignal] values(2,'PossibleNegativeCA')",
                                    "insert into [LmoSignal] values(3,'NeutralCA')",
                                    "insert into [LmoSignal] values(4,'SignalCiteInfoAvailableCA')",
                                    "insert into [LmoSignal] values(6,'CiteInfoAvailableLegislationsCA')",
                                    "insert into [LmoSignal] values(105,'RepealedStatus')",
                                    "insert into [LmoSignal] values(108,'BillsWarning')",
                                    "insert into [LmoSignal] values(485,'AmbiguousSignalAU')",
                                    "insert into [LmoSignal] values(-485,'AmbiguousSignalAU')"
                                };
                                // Each statement opens its own connection and there is no
                                // transaction. If one statement throws, the earlier statements in
                                // this file stay applied, the exception leaves the method, and the
                                // update flag stays true, so the whole pass runs again on the next
                                // call.
                                foreach (string statement in remapStatements)
                                {
                                    using (SqlCeConnection connection = new SqlCeConnection(userConnectionString))
                                    {
                                        connection.Open();
                                        using (SqlCeCommand command = new SqlCeCommand(statement, connection))
                                        {
                                            command.ExecuteNonQuery();
                                        }
                                        connection.Close();
                                    }
                                }
                            }

                            // This check is independent of the renumbering above. A database that
                            // was already renumbered but lacks the row with SignalID 102 still
                            // gets the AU rows, and one that has it gets none.
                            if (auSignalCount != 1)
                            {
                                string[] auSignalStatements = new string[]
                                {
                                    "insert into [LmoSignal] values(101,'InForceSignalAU')",
                                    "insert into [LmoSignal] values(102,'NotInForceSignalAU')",
                                    "insert into [LmoSignal] values(103,'DisallowedSignalAU')",
                                    "insert into [LmoSignal] values(104,'UncommencedSignalAU')",
                                    "insert into [LmoSignal] values(106,'ExpiredSignalAU')",
                                    "insert into [LmoSignal] values(107,'DisallowedInPartSignalAU')",
                                    "insert into [LmoSignal] values(109,'AmendmentsSignalAU')",
                                    "insert into [LmoSignal] values(110,'CautionSignalAU')"
                                };
                                foreach (string statement in auSignalStatements)
                                {
                                    using (SqlCeConnection connection = new SqlCeConnection(userConnectionString))
                                    {
                                        connection.Open();
                                        using (SqlCeCommand command = new SqlCeCommand(statement, connection))
                                        {
                                            command.ExecuteNonQuery();
                                        }
                                        connection.Close();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The flag is cleared only after every .sdf file has been processed without an
                // exception. Because of this, every later routing call skips the database pass
                // until something sets the flag again.
                signalUpdateElement.Attribute("Value").Value = "false";
                // XmlTextWriter creates the file anew and overwrites the whole
                // CommonClientData.xml with the loaded document plus the changed flag.
                XmlTextWriter commonDataWriter = new XmlTextWriter(TelbenoUserFolderPath + @"\CommonClientData.xml", null);
                commonDataWriter.Formatting = Formatting.Indented;
                commonClientDataXml.Save(commonDataWriter);
                commonDataWriter.Close();
                commonClientDataXml = null;
            }
        }

        /// <summary>
        /// Creates a mapping entry for the user's database in the user storage xml config.
        /// </summary>
        private string CreateXmlEntryForSdfDatabasePath(string userId, string localUserDbPath, string friendlyUserId)
        {
            localUserDbPath = GetDefaultAllUserDbPath() + "LmoUsaDatabase_" + friendlyUserId + ".sdf";

            XmlDocument docLocalMappingXml = new XmlDocument();
            // With a null resolver, no external DTDs or entities are fetched while the mapping
            // file is loaded.
            docLocalMappingXml.XmlResolver = null;
            // ReadWrite sharing lets the file be opened while another reader holds it. The stream
            // is closed before the writer below reopens the same path.
            using (FileStream fileStreamLocalMapping = new FileStream(TelbenoLocalUserDbConfigXmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                docLocalMappingXml.Load(fileStreamLocalMapping);
            }

            // SelectSingleNode("users") expects users to be the root element. If it is not,
            // usersNode is null and AppendChild throws before anything is written.
            XmlNode usersNode = docLocalMappingXml.SelectSingleNode("users");
            XmlNode userNode = docLocalMappingXml.CreateNode(XmlNodeType.Element, "user", null);
            XmlAttribute idAttribute = docLocalMappingXml.CreateAttribute("id");
            idAttribute.Value = userId;
            XmlAttribute pathAttribute = docLocalMappingXml.CreateAttribute("path");
            pathAttribute.Value = localUserDbPath;
            userNode.Attributes.Append(idAttribute);
            userNode.Attributes.Append(pathAttribute);
            usersNode.AppendChild(userNode);

            // The mapping file is rewritten in full, so an entry added by another caller between
            // the load and this save is lost.
            XmlTextWriter mappingWriter = new XmlTextWriter(TelbenoLocalUserDbConfigXmlPath, null);
            mappingWriter.Formatting = Formatting.Indented;
            docLocalMappingXml.Save(mappingWriter);
            mappingWriter.Close();
            docLocalMappingXml = null;
            return localUserDbPath;
        }

        /// <summary>
        /// Removes the user's mapping entries from the user storage xml config.
        /// </summary>
        private void DeleteInvalideUserSdfEntry(string userId)
        {
            XDocument docLocalMappingXml = null;
            using (FileStream fileStreamLocalMapping = new FileStream(TelbenoLocalUserDbConfigXmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                docLocalMappingXml = XDocument.Load(fileStreamLocalMapping);
            }

            var invalidEntries = from node in docLocalMappingXml.Descendants("user")
                                 let attr = node.Attribute("id")
                                 where attr != null && attr.Value == userId
                                 select node;

            // The matches are copied to a list first, because removing nodes while the lazy query
            // is still enumerating would disturb the traversal.
            invalidEntries.ToList().ForEach(x => x.Remove());

            XmlTextWriter mappingWriter = new XmlTextWriter(TelbenoLocalUserDbConfigXmlPath, null);
            mappingWriter.Formatting = Formatting.Indented;
            docLocalMappingXml.Save(mappingWriter);
            mappingWriter.Close();
            docLocalMappingXml = null;
        }
        #endregion
    }
}
