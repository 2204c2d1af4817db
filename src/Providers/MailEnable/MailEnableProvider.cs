/*
 * Backs up and restores mailboxes of a Windows mail server by reading and writing its on-disk
 * message store directly. Install state and paths come from registry keys under the local machine
 * hive, and the resolved mail root and data paths are cached in static fields. Start must run
 * first so that the COM mailbox type is looked up. Backup walks each account folder tree, skips
 * excluded ids and attaches IMAP flags read from each folder's _index.xml. Restore writes .mai
 * files into folders; RegisterRestoredMessages then gathers existing flags, deletes the index
 * files, selects each folder over IMAP and writes the flags back into the indexes.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers.TCP;
using MailMigrator.Utils;
using Microsoft.Win32;

namespace MailMigrator.Providers.MailEnable
{
    /// <summary>
    /// Works against the folder layout
    /// &lt;root&gt;\&lt;domain&gt;\MAILROOT\&lt;user&gt;\&lt;folder&gt;, where each message is a
    /// .mai file and a folder may hold an _index.xml with per-message flags.
    /// </summary>
    public sealed class MailEnableProvider : BaseProvider, IBackupProvider, IRestoreProvider
    {

        private const string MAIL_ENABLE_PATH = "SOFTWARE\\Mail Enable\\Mail Enable";
        /// <summary>
        /// Preferred source of the mail root. When this key is absent, the root is read from the
        /// key in MAIL_ENABLE_PATH instead, under a different value name.
        /// </summary>
        private const string MAIL_ENABLE_MAIL_ROOT = "SOFTWARE\\Mail Enable\\Mail Enable\\connectors\\sf";

        /// <summary>predifined IMAP folders. Key is lowercased message directory name.
        /// Value is always IMAP standards compatible named folder name.</summary>
        private static readonly Dictionary<string, string> s_predifinedImapFoldersMapping = new Dictionary<string, string>
        {
            {"contacts", null}, // don't backup/restore "special" Contacts folder
        };


        /// <summary>To generate unique files names</summary>
        private static int m_messageCount = 1;
        
        
        /// <summary>
        /// Cached mail root, shared by all instances and resolved on first use by
        /// MailEnableMailRootPath. It stays null, and is read again, while the registry lookup
        /// yields no value.
        /// </summary>
        private static string s_mailEnableMailRootPath;
        
        /// <summary>
        /// Cached data directory, used to anchor a relative mail root. When the key or value is
        /// missing it stays null and the lookup repeats on each access.
        /// </summary>
        private static string s_mailEnableDataPath;

        /// <summary>
        /// COM type found by ProgID in Start. It is null until Start runs or when the ProgID is not
        /// registered, and IsInstalled treats null as not installed.
        /// </summary>
        private Type mailboxClass;

        public string GetProviderId()
        {
            return "mailenable";
        }
        public bool IsInstalled()
        {
            // Reports installed only when the COM type was found and the registry yields a version
            // string. Any exception during the check is logged at debug level and counted as not
            // installed.
            try
            {
                // found out if component registered
                if (mailboxClass == null)
                {
                    return false;
                }

                return GetVersion() != null;
            }
            catch (Exception ex)
            {
                Logger.Debug("MailEnableSrvProvider::Installed: {0}", ex.Message);
            }
            return false;
        }

        public string GetShortTitle()
        {
            return "MailEnable";
        }
        public string GetFullTitle()
        {
            // When GetVersion finds nothing, concatenating null leaves the short title followed by
            // " v." with nothing after it.
            return (GetShortTitle() + " " + "v." + GetVersion());
        }
        /// <summary>
        /// Tries three value names in order (Enterprise, then Professional, then the plain Version
        /// value) and returns the first that is set. Returns null when the key is absent or none of
        /// the values exist.
        /// </summary>
        public string GetVersion()
        {
            using (RegistryKey rk=Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
            {
                if (null == rk)
                    return null;
                string val = (string)rk.GetValue("Enterprise Version");
                if (null != val)
                    return val;
                val = (string)rk.GetValue("Professional Version");
                if (null != val)
                    return val;
                return (string)rk.GetValue("Version");
            }
        }
        public override void Start()
        {
            // Type.GetTypeFromProgID returns null rather than throwing when the ProgID is not
            // registered, so this must run before IsInstalled can report true.
            mailboxClass = Type.GetTypeFromProgID("MEAOPO.MailBox");
        }

        /// <summary>
        /// Resets a COM mailbox object through late-bound property sets: the three string
        /// properties become empty and the three numeric ones become -1.
        /// </summary>
        private void ResetMailboxClass(object mb)
        {
            mailboxClass.InvokeMember("Host", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
            mailboxClass.InvokeMember("Postoffice", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
            mailboxClass.InvokeMember("RedirectAddress", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { string.Empty });
            mailboxClass.InvokeMember("RedirectStatus", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
            mailboxClass.InvokeMember("Size", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
            mailboxClass.InvokeMember("Status", System.Reflection.BindingFlags.SetProperty, null, mb, new object[] { -1 });
        }

        private string MailEnableMailRootPath
        {
            get
            {
                // If the connector key exists, its "Mail Root Directory" value is used; otherwise
                // "Mail Root" from the main key is used. If neither key exists, an exception is
                // thrown. The result is cached statically after the first success.
                if (s_mailEnableMailRootPath == null)
                {
                    using (RegistryKey rk=Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_MAIL_ROOT))
                    {
                        if (null == rk)
                        {
                            using (RegistryKey rk2=Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
                            {
                                if (null == rk2)
                                {
                                    throw new Exception("Can not get Mail root path");
                                }
                                s_mailEnableMailRootPath = (string)rk2.GetValue("Mail Root");
                            }
                        }
                        else
                        {
                            s_mailEnableMailRootPath = (string)rk.GetValue("Mail Root Directory");
                        }
                    }
                }
                return s_mailEnableMailRootPath;
            }
        }

        private string MailEnableDataPath
        {
            get
            {
                // Read once from the "Data Directory" value; GetMailAccountFolder uses it only
                // when the mail root is not absolute.
                if (s_mailEnableDataPath == null)
                {
                    using (RegistryKey rk=Registry.LocalMachine.OpenSubKey(MAIL_ENABLE_PATH))
                    {
                        s_mailEnableDataPath = (rk == null) ? null : (string)rk.GetValue("Data Directory");
                    }
                }
                return s_mailEnableDataPath;
            }
        }
    
        /// <summary>Get (and create if not exist) directory where mail account messages are stored</summary>
        private string GetMailAccountBoxFolder(MailAccount mailAccount, string folderName)
        {
            // An empty name or "Inbox" in any case maps to the Inbox directory, so "inbox"
            // resolves to <account>\Inbox.
            bool inboxFolder = String.IsNullOrEmpty(folderName) || folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase);
            string accountFolder = GetMailAccountFolder(mailAccount);
            string path = Path.Combine(
                accountFolder,
                inboxFolder ? "Inbox": folderName
            );
            // The folder name comes from the restored message, so names that escape the account
            // folder, such as "..\other", are rejected here.
            if (!IsInsideFolder(accountFolder, path))
            {
                throw new Exception(String.Format("Mail folder '{0}' for mailbox {1} is outside of the mail account folder", folderName, mailAccount.DomainName));
            }
            if (!Directory.Exists(path))
            {
                // A missing Inbox means the account itself is not set up, so this throws instead
                // of creating it. Other folders are created on demand, along with any missing
                // parent directories.
                if (inboxFolder)
                {
                    throw new Exception(String.Format("Mail account folder {0} for mailbox {1} not found", path, mailAccount.DomainName));
                }
                //Just in case
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>Check that path lies below the base folder</summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Get mail account folder (folder with mail account messages)</summary>
        private string GetMailAccountFolder(MailAccount mailAccount)
        {
            string path = MailEnableMailRootPath;
            // A root with a single leading backslash (not a UNC \\server path), or a relative
            // root, is anchored under the data directory: data C:\Data and root \MAIL give
            // C:\Data\MAIL. The backslash is stripped first because Path.Combine returns a rooted
            // second argument unchanged. If the data directory is unknown, the root is used as it
            // stands.
            if ((path.StartsWith("\\") && !path.StartsWith("\\\\")) || !Path.IsPathRooted(path))
            {
                string dataFolder = MailEnableDataPath;
                if (dataFolder != null)
                {
                    if (path.StartsWith("\\"))
                    {
                        path = path.Substring(1);
                    }
                    path = Path.Combine(dataFolder, path);
                }
            }

            // The final layout is <root>\<domain>\MAILROOT\<user>.
            path = Path.Combine(path, mailAccount.DomainName);
            path = Path.Combine(path, "MAILROOT");
            path = Path.Combine(path, mailAccount.UserName);

            return path;
        }

        /// <summary>Load messages IMAP flags</summary>
        /// <returns>StringDictionary: key(message file name) => value(IMAP flags string)</returns>
        private StringDictionary LoadMessageFilesFlags(string path)
        {
            // Keys are each ELEMENT's ID attribute exactly as written in the index, that is file
            // names with extension. StringDictionary compares keys case-insensitively. A missing
            // index yields an empty dictionary.
            var flags = new StringDictionary();
            path = Path.Combine(path, "_index.xml");
            if (File.Exists(path))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(path))
                    {
                        XmlTextReader xr = new XmlTextReader(sr);
                        // With no resolver, the reader does not fetch external entities or DTD
                        // references.
                        xr.XmlResolver = null;
                        string currentElementID = null;
                        bool isFlagStatus = false;
                        while (xr.Read())
                        {
                            if (xr.NodeType == XmlNodeType.Element)
                            {
                                // Every element start clears the marker, so only text that
                                // directly follows a FLAGSTATUS start tag is captured.
                                isFlagStatus = false;
                                if (xr.Name == "ELEMENT")
                                {
                                    currentElementID = xr.GetAttribute("ID");
                                }
                                if (xr.Name == "FLAGSTATUS")
                                {
                                    isFlagStatus = true;
                                }
                            }
                            else
                            {
                                if (xr.NodeType == XmlNodeType.EndElement && xr.Name == "ELEMENT")
                                {
                                    // Leaving an ELEMENT drops its ID, so FLAGSTATUS text outside
                                    // any ELEMENT is ignored.
                                    currentElementID = null;
                                }
                                else
                                {
                                    if (xr.NodeType == XmlNodeType.Text && xr.Value != null)
                                    {
                                        if (isFlagStatus && currentElementID != null)
                                        {
                                            // Several FLAGSTATUS texts for one ID are joined with
                                            // spaces: "\Seen" then "\Flagged" give "\Seen
                                            // \Flagged".
                                            if (flags.ContainsKey(currentElementID))
                                            {
                                                flags[currentElementID] = flags[currentElementID] + " " + xr.Value;
                                            }
                                            else
                                            {
                                                flags.Add(currentElementID, xr.Value);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A malformed index is not fatal: the exception is swallowed and whatever
                    // flags were read before it are returned.
                    Logger.IgnoreException(ex);
                }
            }
            return flags;
        }

        /// <summary> Save messages IMAP flags </summary>
        private void SaveMessageFlags(string path, StringDictionary flags)
        {
            // Streams a patched copy of the index into _index.xml.new and then swaps it in. The
            // index must already exist; otherwise the StreamReader throws and the exception
            // reaches the caller after cleanup.
            path = Path.Combine(path, "_index.xml");

            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    XmlTextReader xr = new XmlTextReader(sr);
                    xr.XmlResolver = null;
                    using (StreamWriter sw = new StreamWriter(path + ".new"))
                    {
                        XmlTextWriter xw = new XmlTextWriter(sw);
                        while (xr.Read())
                        {
                            if (xr.NodeType == XmlNodeType.Element)
                            {
                                if (xr.Name == "ELEMENT")
                                {
                                    string elementID = xr.GetAttribute("ID");
                                    // The lookup key is the ID without extension, lowercased, so
                                    // an ELEMENT with ID "Import3.MAI" reads the entry for
                                    // "import3".
                                    elementID = Path.GetFileNameWithoutExtension(elementID);
                                    elementID = elementID.ToLowerInvariant();
                                    xw.WriteStartElement(xr.Name);
                                    xw.WriteAttributes(xr, false);
                                    // An empty ELEMENT has no FLAGSTATUS to patch and is closed
                                    // right away.
                                    if (xr.IsEmptyElement)
                                    {
                                        //empty element
                                        xw.WriteEndElement();
                                    }
                                    else
                                    {
                                        // element with content or endelement
                                        xr.Read();
                                        // After stepping to the first child, WriteNode and Skip
                                        // each consume one whole child subtree, so the first
                                        // EndElement met at this level is the ELEMENT's own
                                        // closing tag.
                                        while (xr.NodeType != XmlNodeType.EndElement)
                                        {
                                            if (xr.Name == "FLAGSTATUS")
                                            {
                                                xw.WriteStartElement(xr.Name);
                                                xw.WriteAttributes(xr, false);
                                                // Without a dictionary entry the FLAGSTATUS is
                                                // written empty, so the message's old flags are
                                                // dropped, not kept.
                                                if (flags.ContainsKey(elementID))
                                                {
                                                    xw.WriteString(flags[elementID]);
                                                }
                                                xw.WriteEndElement();
                                                // skip flagstatus from original index
                                                xr.Skip();
                                            }
                                            else
                                            {
                                                xw.WriteNode(xr, false);
                                            }
                                        }
                                        // Closes the ELEMENT in the output; the outer Read then
                                        // moves past the original end tag, which is never copied.
                                        xw.WriteEndElement();
                                    }
                                }
                                else
                                {
                                    // Other start tags are copied with their attributes. Their
                                    // children and end tags reach the writer through WriteNode in
                                    // the else branch.
                                    xw.WriteStartElement(xr.Name);
                                    xw.WriteAttributes(xr, false);
                                    if (xr.IsEmptyElement)
                                    {
                                        xw.WriteEndElement();
                                    }
                                }
                            }
                            else
                            {
                                xw.WriteNode(xr, false);
                            }
                        }
                    }
                }
                // Deletes any stale .old, moves the original aside, then moves the new file into
                // place.
                if (File.Exists(path + ".old"))
                {
                    File.Delete(path + ".old");
                }

                File.Move(path, path + ".old");
                File.Move(path + ".new", path);
            }
            finally
            {
                // Runs on success and on failure: the .old backup is discarded and a partial .new
                // is removed, so a failure before the swap leaves the original index untouched.
                if (File.Exists(path + ".old"))
                {
                    File.Delete(path + ".old");
                }
                if (File.Exists(path + ".new"))
                {
                    File.Delete(path + ".new");
                }
            }
        }

        public void DoBackupMessages(MailAccount mailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
        {
            string path = GetMailAccountFolder(mailAccount);
            // Only top-level folders go through the mapping, and names are lowercased for lookup.
            // "Contacts" in any case maps to null and is skipped together with its subfolders;
            // other folders keep their directory name as the IMAP folder.
            foreach (string mboxpath in Directory.GetDirectories(path))
            {
                string imapPath = Path.GetFileName(mboxpath);
                if (s_predifinedImapFoldersMapping.ContainsKey(imapPath.ToLower()))
                {
                    imapPath = s_predifinedImapFoldersMapping[imapPath.ToLower()];
                }

                if (imapPath != null)
                {
                    BackupMessageFolder(mailAccount, dumpWriter, mboxpath, imapPath, excludeMessageIds);
                }
            }
        }

        /// <summary>recursively backup messages for folder and all subfolders</summary>
        /// <param name="path">physical path to current message folder</param>
        /// <param name="imapPath">folder's name</param>
        private void BackupMessageFolder(
            MailAccount mailAccount,
            DumpWriter dumpWriter,
            string path,
            string imapPath,
            MessageIDList excludeMessageIds)
        {
            // Loads flags for this folder only; each subfolder loads its own index in the
            // recursive call.
            StringDictionary flags = LoadMessageFilesFlags(path);

            foreach (string fnmsg in Directory.GetFiles(path, "*.mai"))
            {
                try
                {
                    string messageId = MailMessageUtils.NormalizeFilename(fnmsg);
                    // A message is skipped if either its file-derived id or the message id read
                    // from its content is already in the exclude list, so a message known under
                    // either form is not dumped again.
                    if (excludeMessageIds.ContainsId(messageId))
                    {
                        continue;
                    }
                    string normalizedMsgId = MailMessageUtils.GetNormalizedMessageIDFromFile(fnmsg);
                    if (excludeMessageIds.ContainsId(normalizedMsgId))
                    {
                        continue;
                    }

                    IMAPFlags msgFlags = IMAPFlags.None;
                    // Index keys are file names with extension, so the lookup uses the bare file
                    // name. Messages absent from the index are dumped with no flags.
                    if (flags.ContainsKey(Path.GetFileName(fnmsg)))
                    {
                        msgFlags= IMAPFlagsUtils.FlagsFromString(flags[Path.GetFileName(fnmsg)]);
                    }
                    dumpWriter.DumpFromFile(
                        messageId,
                        imapPath,
                        msgFlags,
                        fnmsg
                    );
                }
                catch (Exception ex)
                {
                    // One unreadable message is logged and skipped; the rest of the folder and its
                    // subfolders are still backed up.
                    Logger.Exception(ex);
                    Logger.Error ("Failed to backup message of mailbox {0} from file '{1}'. Reason: {2}", mailAccount.UserNameWithDomain, fnmsg, ex.Message);
                }
            }

            foreach (string fndir in Directory.GetDirectories(path))
            {
                // Nested IMAP names are joined with the platform separator, so a child Archive
                // under Sent becomes Sent\Archive.
                BackupMessageFolder(
                    mailAccount,
                    dumpWriter,
                    fndir,
                    Path.Combine(imapPath, Path.GetFileName(fndir)),
                    excludeMessageIds
                );
            }
        }

        /// <summary>restore single message</summary>
        public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
        {
            // The folder name, joined with "/", goes to GetMailAccountBoxFolder, which rejects
            // names that leave the account folder and creates missing ones.
            string path = GetMailAccountBoxFolder(mailAccount, mailMessage.GetFolderName("/"));

            string fnmsg = null;
            if (mailMessage.HasUID)
            {
                // With a UID the file name is derived from it, and FileMode.Create below
                // overwrites an earlier file of the same name.
                fnmsg = Path.Combine(path, MailMessageFileUtils.GetValidFileNameUID(mailMessage)) + ".mai";
            }
            else
            {
                fnmsg = Path.Combine(path, GetMessageFileName());
                // Without a UID, the shared static counter advances until an unused name is found:
                // with import1.mai and import2.mai taken, the result is import3.mai. The counter
                // is never reset, so later calls start from there.
                while (File.Exists(fnmsg))
                {
                    m_messageCount++;
                    fnmsg = Path.Combine(path, GetMessageFileName());
                }
                // The generated base name, such as import3, is stored on the message as its UID.
                mailMessage.UID = Path.GetFileNameWithoutExtension(fnmsg);
            }

            using (FileStream fs = new FileStream(fnmsg, FileMode.Create))
            {
                fs.Write(mailMessage.BodyContent, 0, mailMessage.BodyContent.Length);
            }
        }

        /// <summary>Acquire all restored message IMAP flags and reindex affected mailboxes</summary>
        /// <param name="mailAccount"></param>
        /// <param name="flags">key => normalized message Id, value => IMAP flags</param>
        public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
        {
            string path = GetMailAccountFolder(mailAccount);
            // Flags are gathered from the existing index files before those files are deleted
            // below; reversing the order would lose every flag. Entries already in the dictionary
            // are overwritten when an index holds the same key.
            LoadAllImapFlags(mailAccount, flags);

            Logger.Debug("Removing mail account IMAP index files from {0}", path);
            try
            {
                FileUtils.DeleteAllFileEntiresFromTree(GetMailAccountFolder(mailAccount), "_index.xml");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex);
                // Logged, not rethrown, so the IMAP pass below still runs.
                Logger.Error("Unable to remove some of mail account IMAP index files in '{0}'. Migrated messages will be inaccessible via IMAP. Reason: {1}", path, ex.Message);
            }

            IMAPProvider imap = new IMAPProvider();
            if (imap != null)
            {
                List<string> depackedPathes = imap.LoadFolders(mailAccount);
                foreach (string folder in depackedPathes)
                {
                    // Folder names from the IMAP provider are packed and are unpacked with "/"
                    // before use.
                    string mboxFolder = MailMessageFolderUtils.Unpack(folder, "/");
                    // Selection happens before SaveMessageFlags, which needs this folder's
                    // _index.xml to exist and otherwise throws out of this method.
                    imap.SelectBox(mailAccount, mboxFolder);

                    path = GetMailAccountBoxFolder(mailAccount, mboxFolder);
                    SaveMessageFlags(path, flags);
                    // The folder's _folder.xml is removed after its flags are written.
                    string fnf = Path.Combine(path, "_folder.xml");
                    if (File.Exists(fnf))
                    {
                        File.Delete(fnf);
                    }
                }
            }
        }

        private void LoadAllImapFlags(MailAccount mailAccount, StringDictionary flags)
        {
            // Fills the dictionary from index files across the account folder tree through
            // LoadImapFlagsForDirectory.
            string path = GetMailAccountFolder(mailAccount);
            foreach (string mboxpath in Directory.GetDirectories(path))
            {
                LoadImapFlagsForDirectory(mailAccount, path, flags);
            }
        }

        private void LoadImapFlagsForDirectory(MailAccount mailAccount, string path, StringDictionary flags)
        {
            // Reads the folder's own index first, then each subfolder recursively; a key seen in
            // several folders keeps the last value written. Keys are passed through
            // NormalizeFilename.
            StringDictionary currentFlags = LoadMessageFilesFlags(path);
            foreach (string messageId in currentFlags.Keys)
            {
                flags[MailMessageUtils.NormalizeFilename(messageId)] = currentFlags[messageId];
            }

            foreach (string fndir in Directory.GetDirectories(path))
            {
                LoadImapFlagsForDirectory(mailAccount, fndir, flags);
            }
        }

        private string GetMessageFileName()
        {
            // Names follow import<n>.mai from the shared counter, giving import1.mai before any
            // collision.
            return "import" + m_messageCount.ToString() + ".mai";
        }


        public void ListMessageIds(MailAccount account, MessageIDList messageIds)
        {
            // Uses the same top-level mapping as backup, so skipped folders contribute no ids.
            string path = GetMailAccountFolder(account);
            foreach (string mboxpath in Directory.GetDirectories(path))
            {
                string imapPath = Path.GetFileName(mboxpath);
                if (s_predifinedImapFoldersMapping.ContainsKey(imapPath.ToLower()))
                {
                    imapPath = s_predifinedImapFoldersMapping[imapPath.ToLower()];
                }

                if (imapPath != null)
                {
                    ListFolderMessageIds(account, mboxpath, imapPath, messageIds);
                }
            }
        }

        private void ListFolderMessageIds(MailAccount account, string path, string imapPath, MessageIDList messageIds)
        {
            foreach (string fnmsg in Directory.GetFiles(path, "*.mai"))
            {
                // The id is the NormalizeFilename form of the path, the same form
                // BackupMessageFolder first checks against the exclude list.
                string id = MailMessageUtils.NormalizeFilename(fnmsg);
                messageIds.AddId(id);
            }

            foreach (string fndir in Directory.GetDirectories(path)) {
                ListFolderMessageIds(account, fndir, Path.Combine(imapPath, Path.GetFileName(fndir)), messageIds);
            }
        }
        
    }
}
