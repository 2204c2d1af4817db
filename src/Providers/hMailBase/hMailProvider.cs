/*
 * Provides the shared machinery for backing up mailbox messages through a mail server's COM
 * automation object, reached entirely by late-bound reflection calls. Start resets the object and
 * runs DoInit, which drops any cached database connection, creates the object from the subclass's
 * ProgID, lets the subclass authenticate, and then verifies the database. The mailApp property
 * repeats this whenever a Version probe on the cached object throws. DoBackupMessages finds the
 * account across all domains, loads folder paths and IMAP flags directly from the server's SQL
 * database using settings from its ini file, and writes each message file not already excluded to
 * the dump. The database connection is cached until DoInit or Shutdown disposes it, and the data
 * path, once found, stays cached.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Provider;
using Microsoft.Win32;
using System.Collections;
using MailMigrator.Core.Logging;
using MailMigrator.Utils;
using System.Data.SqlClient;
using MailMigrator.Utils.MySqlClient;

namespace MailMigrator.Providers.hMailBase
{
    public abstract class hMailProvider : BaseProvider
    {
        /// <summary>
        /// IsInstalled reads this field directly, so a null object reports false without any
        /// attempt to recreate it; other members go through mailApp.
        /// </summary>
        private object m_hmailApp;

        protected abstract bool CheckVersion(string version);

        public abstract string GetShortTitle();

        protected abstract string GetClassName();

        protected abstract void RestartService();

        protected object mailApp
        {
            // If the Version probe fails, the error is swallowed and the whole DoInit sequence
            // reruns. A null object also fails the probe, because GetType on null throws inside
            // it. Exceptions from DoInit itself, such as a failed database check, propagate to the
            // caller, and the result can still be null when the ProgID is not registered.
            get
            {
                try
                {
                    CheckMailObject(m_hmailApp);
                }
                catch (Exception ex)
                {
                    Logger.IgnoreException(ex);
                    DoInit();
                }
                return m_hmailApp;
            }
        }

        /// <summary>
        /// Any readable Version property counts as a live object; subclasses can override this
        /// probe.
        /// </summary>
        protected virtual void CheckMailObject(object hmailApp)
        {
            hmailApp.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, hmailApp, null);
        }

        public bool IsInstalled()
        {
            // This needs an object created by an earlier Start and a version the subclass accepts.
            // GetVersion goes through mailApp, so a stale object is recreated before the check.
            return (m_hmailApp != null) && CheckVersion(GetVersion());
        }

        public override void Start()
        {
            // Clearing the field first means that if the ProgID lookup fails, no earlier instance
            // survives. Errors from DoInit are swallowed, so Start does not throw even when the
            // database check fails after the object was created.
            m_hmailApp = null;
            try
            {
                DoInit();
            }
            catch (Exception ex)
            {
                Logger.IgnoreException(ex);
            }
        }

        public string GetVersion()
        {
            // The property value is cast to string, and the CheckVersion overrides parse the part
            // before its first dot.
            return (string)mailApp.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, mailApp, null);
        }

        public string GetFullTitle()
        {
            return string.Format("{0}, v.{1}", GetShortTitle(), GetVersion());
        }

        /// <summary>
        /// These are late-bound helpers for COM collections: Count is read as an int, and Item is
        /// read as an indexed property with the zero-based int indexes the loops here pass.
        /// </summary>
        protected int GetCount(object Object)
        {
            return (int)Object.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, Object, null);
        }

        protected object GetItem(object Object, int Index)
        {
            return Object.GetType().InvokeMember("Item", BindingFlags.GetProperty,
              null, Object, new object[] { Index });
        }

        protected void DoInit()
        {
            // The cached database connection is disposed first, with disposal errors ignored, so
            // the next GetDbConnection opens a fresh one for the new COM object.
            if (m_connection != null)
            {
                try
                {
                    m_connection.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.IgnoreException(ex);
                }
            }
            m_connection = null;
            // Type.GetTypeFromProgID returns null for an unregistered ProgID, which Init turns
            // into a null object instead of an exception.
            Init(Type.GetTypeFromProgID(GetClassName()));
        }

        private void Init(Type type)
        {
            if (type != null)
            {
                // The object must exist before the subclass hook authenticates on it, and the hook
                // runs before the database check. A CheckDb failure propagates and leaves the new
                // object in the field.
                m_hmailApp = Activator.CreateInstance(type);
                DoAfterSuccessInit();
                CheckDb();
            }
            else
            {
                m_hmailApp = null;
            }
        }

        /// <summary>
        /// This is a hook for subclasses to act on a freshly created object before the database is
        /// checked; it is empty here.
        /// </summary>
        protected virtual void DoAfterSuccessInit()
        {
        }

        protected void CheckDb()
        {
            try
            {
                DoCheckDb();
            }
            catch (Exception ex)
            {
                // Any DoCheckDb failure is logged and rethrown as a connection exception wrapping
                // the original. GetFullTitle reads the version through mailApp, so building these
                // messages touches the COM object again.
                Logger.Warning("Cannot get hMail database for '{0}'. Is hMailServer database running? Reason: {1}", GetFullTitle(), ex.Message);
                throw new MailMigratorConnectException(string.Format("Cannot get hmail database for '{0}'. Is hMailServer database running?", GetFullTitle()), ex);
            }
        }

        protected virtual void DoCheckDb()
        {
            object database = this.mailApp.GetType().InvokeMember("Database", BindingFlags.GetProperty, null, this.mailApp, null);
            // CurrentVersion is cast to int, and 0 is treated as no usable database.
            int version = (int)database.GetType().InvokeMember("CurrentVersion", BindingFlags.GetProperty, null, database, null);
            if (version == 0)
            {
                throw new InvalidOperationException("Unknown db version");
            }
        }

        private void RefreshObject(object Object)
        {
            try
            {
                // Refresh is tried on collections before they are counted. Any error is ignored,
                // so the lookup still goes ahead, possibly on stale data.
                Object.GetType().InvokeMember("Refresh", BindingFlags.InvokeMethod, null, Object, null);
            }
            catch (Exception ex)
            {
                Logger.IgnoreException(ex);
            }
        }

        protected object GetMailAccount(MailAccount MailAccount)
        {

            // The database is checked first, so a database that is down surfaces as a connection
            // exception before any domain is scanned.
            CheckDb();
            object domains = this.mailApp.GetType().InvokeMember("Domains", BindingFlags.GetProperty, null, this.mailApp, null);

            this.RefreshObject(domains);
            int count = this.GetCount(domains);
            // Domains are searched in index order and the first match wins. If no domain holds the
            // address, null is returned and the caller decides what that means.
            for (int i = 0; i < count; i++)
            {
                object domain = this.GetItem(domains, i);
                object accounts = domain.GetType().InvokeMember("Accounts", BindingFlags.GetProperty, null, domain, null);
                this.RefreshObject(accounts);

                try
                {
                    // As a fast path, ItemByAddress is called on the domain's accounts with the
                    // user@domain form. Both a null result and an exception fall through to the
                    // linear scan below.
                    object account = accounts.GetType().InvokeMember("ItemByAddress", BindingFlags.GetProperty, null, accounts, new object[] { MailAccount.UserNameWithDomain });
                    if (account != null)
                    {
                        return account;
                    }
                }
                catch (Exception ex)
                {
                    // Only a message that differs from the previous one is logged, so the same
                    // error repeated for every domain is reported once. The last message is kept
                    // in a field across calls.
                    if ((this.lastErrorMessageFromItemByAddress == null) || (this.lastErrorMessageFromItemByAddress != ex.Message))
                    {
                        Logger.IgnoreException(ex);
                    }
                    this.lastErrorMessageFromItemByAddress = ex.Message;
                }

                Logger.Debug("ItemByAddress returns null. Try manuall search.");

                try
                {
                    int accountCount = this.GetCount(accounts);
                    for (int j = 0; j < accountCount; j++)
                    {
                        object account = accounts.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, accounts, new object[] { j });
                        if (account != null)
                        {
                            string address = account.GetType().InvokeMember("Address", BindingFlags.GetProperty, null, account, null) as string;
                            if ((address != null) && ((address.Trim().ToLower() == MailAccount.UserNameWithDomain.ToLower())))
                            {
                                return account;
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Logger.IgnoreException(ex2);
                }

            }
            return null;
        }

        private string lastErrorMessageFromItemByAddress;

        protected string GetDataPath(MailAccount MailAccount)
        {
            // Builds data path, domain, user: D:\Mail\Data with domain example.com and user info
            // gives D:\Mail\Data\example.com\info.
            return Path.Combine(Path.Combine(GetDataPath(), MailAccount.DomainName), MailAccount.UserName);
        }

        private string m_datapath;

        protected string GetDataPath()
        {
            // Only a path that exists is cached. A failure is not cached, so each later call
            // retries DoGetDataPath.
            if (m_datapath != null)
            {
                return m_datapath;
            }
            try
            {
                string path = DoGetDataPath();
                if (!Directory.Exists(path))
                {
                    // A missing directory, a null path and any lookup error all come out as a
                    // server exception with the cause attached.
                    throw new DirectoryNotFoundException(path);
                }
                m_datapath = path;
            }
            catch (Exception ex)
            {
                throw new MailMigratorServerException("Can not determine hmail data path!", ex);
            }
            return m_datapath;
        }

        protected virtual string DoGetDataPath()
        {
            // Resolves the path from the COM registration: the ProgID key gives a CLSID default
            // value, which gives the server binary path under LocalServer32, with InprocServer32
            // as the fallback.
            string clsID = null;
            string binPath = null;

            // Getting CLSID from the COM class name
            using (RegistryKey clsKey = Registry.ClassesRoot.OpenSubKey(GetClassName()))
            {
                if (clsKey != null)
                {
                    Logger.Debug("Open key: {0}", clsKey.Name);
                    using (RegistryKey keyClsID = clsKey.OpenSubKey("CLSID"))
                    {
                        if (keyClsID != null)
                        {
                            Logger.Debug("Open key: {0}", keyClsID.Name);
                            clsID = keyClsID.GetValue(null) as string;
                        }
                    }
                }
            }

            // Getting bin path from CLSID
            if (clsID != null)
            {
                using (RegistryKey ClsKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsID))
                {
                    if (ClsKey != null)
                    {
                        Logger.Debug("Open key: {0}", ClsKey.Name);
                        // LocalServer32 first
                        using (RegistryKey localKey = ClsKey.OpenSubKey("LocalServer32"))
                        {
                            if (localKey != null)
                            {
                                Logger.Debug("Open key: {0}", localKey.Name);
                                binPath = localKey.GetValue(null) as string;
                            }
                        }
                        // Then InprocServer32
                        if (binPath == null)
                        {
                            using (RegistryKey inKey = ClsKey.OpenSubKey("InprocServer32"))
                            {
                                if (inKey != null)
                                {
                                    Logger.Debug("Open key: {0}", inKey.Name);
                                    binPath = inKey.GetValue(null) as string;
                                }
                            }
                        }
                    }
                }
            }
            // If no registration is found at either step, this ends in an exception, which
            // GetDataPath wraps.
            if (binPath == null)
            {
                throw new ArgumentNullException("getDataPath");
            }

            Logger.Debug("Bin path: {0}", binPath);


            // Quotes are stripped, then two directory levels are removed before Data is appended;
            // for example, "C:\Server\Bin\server.exe" gives C:\Server\Data.
            binPath = binPath.Replace("\"", string.Empty);
            binPath = Path.GetDirectoryName(binPath);
            binPath = Path.GetDirectoryName(binPath);
            binPath = Path.Combine(binPath, "Data");
            return binPath;
        }

        private IDbConnection GetDbConnection()
        {
            // The connection is opened lazily and cached. On any error, such as a missing ini, a
            // bad port or a failed open, the error is logged, null is left in place, and the next
            // call retries. An unrecognized type value also returns null without caching anything.
            if (m_connection == null)
            {
                try
                {
                    string dataPath = this.GetDataPath();
                    // The ini sits in a Bin folder next to the data folder; for example,
                    // C:\Server\Data gives C:\Server\Bin\hMailServer.INI.
                    dataPath = Path.Combine(Path.GetDirectoryName(dataPath), @"Bin\hMailServer.INI");
                    string dbType = IniFile.GetStringFromIniFile("Database", "type", string.Empty, dataPath);
                    string dbLogin = IniFile.GetStringFromIniFile("Database", "username", string.Empty, dataPath);
                    string dbPassword = IniFile.GetStringFromIniFile("Database", "password", string.Empty, dataPath);
                    string dbPasswordEncryption = IniFile.GetStringFromIniFile("Database", "passwordencryption", string.Empty, dataPath);
                    string dbServer = IniFile.GetStringFromIniFile("Database", "server", string.Empty, dataPath);
                    string dbPort = IniFile.GetStringFromIniFile("Database", "port", string.Empty, dataPath);
                    string dbName = IniFile.GetStringFromIniFile("Database", "database", string.Empty, dataPath);

                    // Decrypt password
                    if (dbPasswordEncryption == "1")
                    {
                        // When passwordencryption is "1", the stored password is passed to the COM
                        // object's Utilities.BlowfishDecrypt, and the result replaces it.
                        object Utilities = mailApp.GetType().InvokeMember("Utilities", BindingFlags.GetProperty, null, mailApp, null);

                        dbPassword = (string)Utilities.GetType().InvokeMember("BlowfishDecrypt", BindingFlags.InvokeMethod, null, Utilities, new object[] { dbPassword });
                    }

                    // The type comparison is case-insensitive. MSSQL uses SQL login with the ini
                    // username, and the logged connection string shows asterisks in place of the
                    // password.
                    if (string.Compare(dbType, "mssql", true) == 0)
                    {
                        SqlConnection conn = new SqlConnection();
                        conn.ConnectionString = "SERVER=" + dbServer + ";" +
                                                "database=" + dbName + ";" +
                                                "UID=" + dbLogin + ";" +
                                                "PWD=" + dbPassword + ";" +
                                                "Trusted_Connection=False";
                        Logger.Debug("Connect to hmail mssql database '{0}'", string.Format("SERVER={0};database={1};UID={2};PWD={3};Trusted_Connection=False", dbServer, dbName, dbLogin, "******"));
                        conn.Open();
                        m_connection = conn;
                    }
                    else if (string.Compare(dbType, "mysql", true) == 0)
                    {
                        MySqlConnection conn = new MySqlConnection();
                        MySqlConnectionParameters conn_params = new MySqlConnectionParameters();
                        conn_params.host = dbServer;
                        // uint.Parse throws on an empty or non-numeric port, and the catch turns
                        // that into a null connection.
                        conn_params.port = uint.Parse(dbPort);
                        conn_params.database = dbName;
                        conn_params.user = dbLogin;
                        conn_params.password = dbPassword;
                        conn.ConnectionParameters = conn_params;
                        Logger.Debug("Connect to hmail mysql database '{0}'", string.Format("SERVER={0};PORT={1};UID={2};PASSWORD={3};Database={4}", dbServer, dbPort, dbLogin, "******", dbName));
                        conn.Open();
                        m_connection = conn;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                    m_connection = null;
                }
            }
            return m_connection;
        }

        /// <summary>
        /// Pairs a message's IMAP folder id with its flags; instances are stored in imapFlags,
        /// keyed by message id.
        /// </summary>
        private class ImapStruct
        {
            public int ImapFolderId;
            public IMAPFlags ImapFlags;

            public ImapStruct(int FolderId, IMAPFlags Flags)
            {
                this.ImapFolderId = FolderId;
                this.ImapFlags = Flags;
            }
        }

        private IDbConnection m_connection;

        /// <summary>
        /// Fills imapFolders with folder id to full path and imapFlags with message id to
        /// ImapStruct for one account, reading the tables directly. Errors are logged and leave the
        /// tables partly filled, so the backup goes on with empty folder names or no flags.
        /// </summary>
        private void LoadMessageFlags(object Account, Hashtable imapFolders, Hashtable imapFlags)
        {
            try
            {
                int aid = Convert.ToInt32(Account.GetType().InvokeMember("ID", BindingFlags.GetProperty,
                                                                         null, Account, null));
                IDbConnection conn = GetDbConnection();
                // With no connection, both tables stay empty.
                if (conn != null)
                {
                    IDbCommand cmd = conn.CreateCommand();
                    try
                    {
                        cmd.CommandText = "select * from hm_imapfolders where folderaccountid = '" + aid + "'";
                        Hashtable childParents = new Hashtable();
                        using (IDataReader reader = cmd.ExecuteReader())
                        {
                            int folderIdOrd = reader.GetOrdinal("folderid");
                            int folderNameOrd = reader.GetOrdinal("foldername");
                            int folderParentIdOrd = reader.GetOrdinal("folderparentid");
                            while (reader.Read())
                            {
                                int fid = reader.GetInt32(folderIdOrd);
                                String name = reader.GetString(folderNameOrd);
                                if (name == null) name = string.Empty;
                                // Hashtable.Add throws on a duplicate folder id, which stops
                                // folder loading in the catch below but not flag loading.
                                imapFolders.Add(fid, name);
                                childParents.Add(fid, reader.GetInt32(folderParentIdOrd));
                            }
                            // Builds full paths by prefixing ancestor names with backslashes,
                            // taken from the names as loaded, so a parent already expanded is not
                            // prepended whole. The loop stops at a self-parent or an unknown
                            // parent id.
                            Hashtable names = (Hashtable)imapFolders.Clone();
                            // For Inbox (1, parent 0) and Work (2, parent 1) with no folder 0,
                            // Inbox stays "Inbox" and Work becomes "Inbox\Work". A grandchild Q
                            // (3, parent 2) gets "Work\Q" and then "Inbox\Work\Q" from the
                            // original names.
                            foreach (int childId in childParents.Keys)
                            {
                                int parentId = (int)childParents[childId];
                                while (parentId != childId && imapFolders.ContainsKey(parentId))
                                {
                                    // An empty child name is replaced by the parent name alone,
                                    // with no separator.
                                    if (imapFolders[childId].ToString() == string.Empty)
                                        imapFolders[childId] = names[parentId].ToString();
                                    else
                                        imapFolders[childId] = names[parentId].ToString() + '\\' + imapFolders[childId].ToString();

                                    if (!childParents.ContainsKey(parentId))
                                        break;

                                    parentId = (int)childParents[parentId];
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex);
                    }

                    // The same command object is reused for the messages query, which runs even if
                    // folder loading failed.
                    cmd.CommandText = "select * from hm_messages where messageaccountid = '" + aid + "'";
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        int idOrd = reader.GetOrdinal("messageid");
                        int folderOrd = -1;
                        int seenOrd = -1;
                        int answeredOrd = -1;
                        int flaggedOrd = -1;
                        int draftOrd = -1;
                        // Each flag column is located by case-insensitive name and is optional. A
                        // missing column leaves its ordinal at -1, and that flag is never set. The
                        // deleted-flag column is matched but not recorded.
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string s = reader.GetName(i);
                            if (string.Compare(s, "messagefolderid", true) == 0)
                                folderOrd = i;
                            else if (string.Compare(s, "messageflagseen", true) == 0)
                                seenOrd = i;
                            else if (string.Compare(s, "messageflagdeleted", true) == 0)
                            { }
                            else if (string.Compare(s, "messageflaganswered", true) == 0)
                                answeredOrd = i;
                            else if (string.Compare(s, "messageflagflagged", true) == 0)
                                flaggedOrd = i;
                            else if (string.Compare(s, "messageflagdraft", true) == 0)
                                draftOrd = i;
                        }
                        while (reader.Read())
                        {
                            IMAPFlags flags = IMAPFlags.None;
                            int aifid = -1;
                            if (folderOrd >= 0) aifid = reader.GetInt32(folderOrd);
                            // Flag columns are read as 16-bit integers, and any positive value
                            // sets the flag. A missing folder column gives folder id -1.
                            if (seenOrd >= 0 && reader.GetInt16(seenOrd) > 0) flags |= IMAPFlags.Seen;
                            if (flaggedOrd >= 0 && reader.GetInt16(flaggedOrd) > 0) flags |= IMAPFlags.Flagged;
                            if (answeredOrd >= 0 && reader.GetInt16(answeredOrd) > 0) flags |= IMAPFlags.Answered;
                            if (draftOrd >= 0 && reader.GetInt16(draftOrd) > 0) flags |= IMAPFlags.Draft;
                            // A duplicate message id throws here and ends flag loading through the
                            // outer catch.
                            imapFlags.Add(reader.GetInt32(idOrd), new ImapStruct(aifid, flags));
                        }
                    }
                    cmd.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
            }
        }

        /// <summary>
        /// Fails with an account exception if no domain holds the address. Otherwise it walks the
        /// COM message collection by index and writes each message with its folder path and flags.
        /// Per-message failures are counted and logged without stopping the loop, and one summary
        /// exception is thrown at the end if any occurred.
        /// </summary>
        public void DoBackupMessages(MailAccount mailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            object Account = GetMailAccount(mailAccount);
            if (Account == null)
                throw new MailMigratorAccountException(string.Format("account {0} not found", mailAccount.UserNameWithDomain));

            Hashtable imapFolders = new Hashtable();
            Hashtable imapFlags = new Hashtable();

            LoadMessageFlags(Account, imapFolders, imapFlags);

            object hMailMessages = Account.GetType().InvokeMember("Messages", BindingFlags.GetProperty, null, Account, null);

            int imapCount = GetCount(hMailMessages);

            MailMigratorLogger.LogMessageCount(imapCount, mailAccount);

            int messageNumber = 0;
            int errorCount = 0;

            for (int i = 0; i < imapCount; i++)
            {
                messageNumber++;

                try
                {
                    object hMailMessage = GetItem(hMailMessages, i);
                    string fileName = (string)hMailMessage.GetType().InvokeMember("Filename", BindingFlags.GetProperty, null, hMailMessage, null);
                    // The dump id is the file name without its extension when that parses as a
                    // GUID; otherwise a normalized Message-ID is read from the file itself.
                    // Skipped ids still count toward messageNumber.
                    string messageId = Path.GetFileNameWithoutExtension(fileName);
                    {
                        Guid guid;
                        if (!Guid.TryParse(messageId, out guid))
                        {
                            messageId = MailMessageUtils.GetNormalizedMessageIDFromFile(fileName);
                        }
                        if (excludeMessageIds.ContainsId(messageId)) continue;
                    }

                    // The COM ID is kept boxed and used directly as the Hashtable key, so the
                    // lookup hits only when it boxes to an int equal to a key stored by
                    // LoadMessageFlags.
                    object messageID = hMailMessage.GetType().InvokeMember("ID", BindingFlags.GetProperty, null, hMailMessage, null);
                    // Messages with no flags entry or an unknown folder id go to the dump with an
                    // empty folder name and no flags.
                    string folderName = "";
                    IMAPFlags flags = IMAPFlags.None;
                    if (imapFlags.ContainsKey(messageID))
                    {
                        ImapStruct imapStruct = imapFlags[messageID] as ImapStruct;
                        if (imapStruct != null)
                        {
                            flags = imapStruct.ImapFlags;
                            if (imapFolders.ContainsKey(imapStruct.ImapFolderId))
                                folderName = imapFolders[imapStruct.ImapFolderId].ToString();
                        }
                    }
                    dumpWriter.DumpFromFile(messageId, folderName, flags, fileName);
                }
                catch (Exception ex)
                {
                    MailMigratorLogger.LogMessageBackupFailed(messageNumber, mailAccount, ex);
                    errorCount++;
                }

            } //end foreach message

            if (errorCount > 0)
            {
                throw new MailMigratorException(string.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
            }

        }

        public override void Shutdown()
        {
            // If disposal throws, the field keeps the old reference.
            if (m_connection != null)
            {
                try
                {
                    m_connection.Dispose();
                    m_connection = null;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex);
                }
            }
        }

    }
}
