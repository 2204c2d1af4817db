/*
 * Backs up messages from an IMAP server into a dump and restores dumped messages back into server
 * folders, speaking IMAP as text lines over the inherited TCP connection. Every command is sent
 * with a tag built from a counter, and replies are read until a line carrying that same tag
 * arrives. The folder list, the index of the current folder and the server's hierarchy delimiter
 * are shared state: the folder loops set the index, and the select, fetch and append paths read
 * it. Login resets that state, and restores reuse one session per account, probing it with NOOP
 * first.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

using MailMigrator.Core;
using MailMigrator.Core.Logging;

using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;

#endregion

namespace MailMigrator.Providers.TCP {
    public sealed class IMAPProvider : TCPBackupProvider, IBackupProvider, IRestoreProvider {
        #region Constructors
        /// <summary>
        /// Defaults to the local host and the standard IMAP port 143.
        /// </summary>
        public IMAPProvider() : base(TCPClient.LOCAL_HOST, TCPClient.STDPORT_IMAP4) {
        }
        #endregion

        #region Constants
        private const string A_OK = "* OK";
        private const string A_PREAUTH = "* PREAUTH";
        /// <summary>
        /// Compared against the tagged reply after all spaces are removed, so "ABCD_5 OK done"
        /// matches as "ABCD_5OK".
        /// </summary>
        private const string A_COMMAND_OK = "OK";
        #endregion

        #region Fields
        /// <summary>
        /// Folder names in dump form, as produced by LoadFolders; null means they must be reloaded
        /// before use.
        /// </summary>
        private List<string> m_folders;
        /// <summary>
        /// Number in the current tag; each send increments it first, so the tag checks that follow
        /// see the same value.
        /// </summary>
        int m_commandID;
        /// <summary>
        /// Index into m_folders used by GetCurrentFolderName; an out-of-range value such as -1
        /// makes that method fall back to INBOX.
        /// </summary>
        int m_currentFolder;
        /// <summary>
        /// Hierarchy delimiter reported by the server in LIST replies; it is used to convert
        /// between dump and server folder names.
        /// </summary>
        private string m_folderDelimiter;

        /// <summary>
        /// Last unexpected continuation line, kept only so that the same text is not logged twice
        /// in a row.
        /// </summary>
        private string m_lastGoAhead;
        /// <summary>
        /// Account of the live session; cleared after a failed restore so the next TryLogin logs in
        /// again.
        /// </summary>
        private MailAccount m_lastMailAccount;
        #endregion

        #region IRestoreProvider Members
        
        /// <summary>
        /// Appends one message to the server folder named in the message, falling back to INBOX,
        /// and creates missing folders first.
        /// </summary>
        public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage) {
            bool wasCreated = false;
            TryLogin(mailAccount);
            try {
                // The folder list is loaded once and reused across restores until a folder is
                // created.
                if (m_folders == null) {
                    m_folders = LoadFolders();
                }
                string mapFolder = "INBOX";
                string flags = string.Empty;
                string ImapFolder = mailMessage.GetFolderName(MailMessageFolderUtils.DumpFolderDelimiter);
                if (!string.IsNullOrEmpty(ImapFolder)) {
                    mapFolder = ImapFolder;
                }
                flags = mailMessage.GetFlagsAsString();
                try {
                    // On failure the catch switches to INBOX; if INBOX is not in the list,
                    // FindFolder gives -1 and GetCurrentFolderName still yields "INBOX".
                    m_currentFolder = FindOrCreateMapFolder(mapFolder, out wasCreated);
                }
                catch (Exception e) {
                    Logger.Warning("Cannot create IMAP folder '{0}' [{1}].", mapFolder, e.Message);
                    mapFolder = "INBOX";
                    m_currentFolder = FindFolder(mapFolder);
                }
                // Non-empty flags become a parenthesised list followed by a space, so the command
                // reads as APPEND "folder" (flags) {length}.
                if (flags != string.Empty) {
                    flags = "(" + flags + ") ";
                }
                // The literal length in braces is the byte count of the body the server should
                // expect after the continuation.
                SendCommand(string.Format("APPEND {0} {1}{{{2}}}", QuoteString(GetCurrentFolderName(true)), flags, mailMessage.BodyContent.Length));
                CheckGoAhead();
                RFC822Reader reader = new RFC822Reader(mailMessage.BodyContent);
                reader.BeginRead();
                byte[] messageLine;
                // Body lines are sent as raw bytes, and an empty line then ends the APPEND
                // command.
                while ((messageLine = reader.ReadByteLine(false, false, false)) != null) {
                    SendBytes(messageLine);
                }
                SendLine(string.Empty);
                ReadAnswers("Append message.");
            }
            catch (Exception) {
                // Any failure drops the cached session so the next call reconnects instead of
                // reusing a connection in an unknown state.
                m_lastMailAccount = null;
                throw;
            }
            finally {
                // A created folder makes the cached list stale, so it is reloaded on the next
                // restore.
                if (wasCreated) {
                    m_folders = null;
                }
            }
        }
        public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags) {
        }
        #endregion

        /// <summary>
        /// Selects a mailbox by the name exactly as given, without converting it from dump form.
        /// </summary>
        public void SelectBox(MailAccount MailAccount, string Box) {
            TryLogin(MailAccount);
            SendCommand(string.Format("SELECT {0}", QuoteString(Box)));
            ReadAnswers(string.Format("Select \"{0}\" failed.", Box));
        }

        #region Public Members
        /// <summary>
        /// Ensures a session for the account and returns a fresh folder list without storing it in
        /// m_folders.
        /// </summary>
        public List<string> LoadFolders(MailAccount MailAccount) {
            TryLogin(MailAccount);
            return LoadFolders();
        }
        
        #region IBackupProvider Members

        public string GetProviderId() {
            return "imap";
        }

        public override string GetShortTitle() {
            return "IMAP";
        }
        #endregion

        #endregion

        #region Protected Members
        /// <summary>
        /// Accepts a greeting starting with "* OK" or "* PREAUTH" and keeps the rest as the version
        /// string; "* OK server ready" gives "server ready".
        /// </summary>
        protected override bool GetInstalled(string ServerAnswer) {
            if (ServerAnswer.StartsWith(A_OK)) {
                m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
                return true;
            }
            else if (ServerAnswer.StartsWith(A_PREAUTH)) {
                m_VersionString = ServerAnswer.Substring(A_PREAUTH.Length, ServerAnswer.Length - A_PREAUTH.Length).Trim();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The counter restarts at 1, so the first command after login is tagged ABCD_2.
        /// </summary>
        protected override void DoLogin(MailAccount MailAccount) {
            m_folders = null;
            m_currentFolder = 0;
            m_commandID = 1;
            base.DoLogin(MailAccount);

            string lineHead = ReadLine();//may be pre-authenticated message
            // A PREAUTH greeting means the session is already authenticated, so LOGIN is skipped.
            if (!IsPreauthString(lineHead)) {
                // Drops any data still pending from the greeting, so that ReadAnswers starts on
                // the reply to LOGIN.
                EmptyReciveBuffer();
                // The second string is what gets logged, with the password masked.
                SendCommandWithAlternativeLog(string.Format("LOGIN {0} {1}", QuoteString(MailAccount.UserNameWithDomain), QuoteString(MailAccount.UserPassword)),
                				string.Format("LOGIN {0} {1}", QuoteString(MailAccount.UserNameWithDomain), "*****"));
                ReadAnswers("Login failed");
            }
        }

        /// <summary>
        /// Selects the current folder and returns its message count, taken from the untagged EXISTS
        /// reply.
        /// </summary>
        protected override int DoGetMessagesCount() {
            Logger.Debug("Select folder \"{0}\"", GetCurrentFolderName(true));
            SendCommand(string.Format("SELECT {0}", QuoteString(GetCurrentFolderName(true))));
            try {
                // The log line decodes the folder name; a decoding failure is only logged at debug
                // level and does not stop the select.
                Logger.Info(
                	"Folder {0} is selected for the mailbox {1} on mail server {2}.",
                	System.Text.Encoding.UTF7.GetString(System.Text.Encoding.ASCII.GetBytes(MailMessageFolderUtils.Unpack(GetCurrentFolderName(false)))),
                	LoginAccount.UserName,
                	GetFullTitle());
            }
            catch (Exception ex) {
                Logger.Debug("IMAP4MailClient::DoGetMessagesCount() UTF-7 encoding: {0}", ex.ToString());
            }
            string[] answers = ReadAnswers("Select folder failed.");
            for (int i = 0; i < answers.Length; i++) {
                // An untagged line such as "* 12 EXISTS" becomes " 12 EXISTS", then " 12 ", then
                // 12 after trimming.
                if (answers[i].IndexOf("EXISTS") > 0 && answers[i][0] == '*') {
                    string s = answers[i].Replace('*', ' ');
                    s = s.Replace("EXISTS", string.Empty).Trim();
                    return int.Parse(s);
                }
            }
            throw new MailMigratorException("Can not determine message count");
        }
        
        /// <summary>
        /// Runs the base read once per folder by moving m_currentFolder, which the select and dump
        /// calls read.
        /// </summary>
        protected override void DoReadMessages(MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds) {
            m_folders = LoadFolders();
            for (int i = 0; i < m_folders.Count; i++) {
                Logger.Debug("Found folder {0}", m_folders[i]);
            }
            int criticalErrorsCount = 0;
            m_currentFolder = 0;
            while (m_currentFolder < m_folders.Count) {
                try {
                    base.DoReadMessages(MailAccount, dumpWriter, excludeMessageIds);
                }
                catch (Exception e) {
                    Logger.Exception(e);
                    Logger.Warning("IMAP4MailSrvBackupProvider::DoReadMessages: {0}", e.Message);
                    // Only fatal connection errors are counted so the loop can try the next
                    // folder; any other error stops the backup at once.
                    if (!IsFatalConnectionException(e)) {
                        throw;
                    }
                    criticalErrorsCount++;
                }
                m_currentFolder++;
            }
            // After all folders have been tried, any counted failure is raised as one error for
            // the mailbox.
            if (criticalErrorsCount > 0) {
                throw new MailMigratorException(
                        string.Format(
                        "Error occured while reading messages from the mailbox {0} on mail server {1}.",
                        LoginAccount.UserName, GetFullTitle()));
            }
        }
        
        /// <summary>
        /// Collects message ids from every folder in turn, with no per-folder error handling.
        /// </summary>
        protected override void DoListMessagesIds(MailAccount account, MessageIDList messageIDs) {
            m_folders = LoadFolders();
            m_currentFolder = 0;
            while (m_currentFolder < m_folders.Count) {
                base.DoListMessagesIds(account, messageIDs);
                m_currentFolder++;
            }
        }
        /// <summary>
        /// Message numbers are zero-based here while IMAP sequence numbers start at 1, hence the
        /// +1; PEEK leaves the \Seen flag unchanged.
        /// </summary>
        protected override string RetrieveMessageId(int MessageNumber, MailAccount MailAccount) {
            SendCommand(string.Format("FETCH {0} (BODY.PEEK[])", MessageNumber + 1));
            //read body
            string prefix = "message-id:";
            string s = null;
            
            string[] lines = ReadAnswers("Fetch message failed");
            foreach (string line in lines) {
                // The first empty line ends the header block, so body lines are never searched.
                if (line == "") {
                    break;
                }
                // The value folded onto the line after the header
                if (s == "" && (line[0] == ' ' || line[0] == '\t')) {
                    s = line.Trim();
                }
                // The header name is matched case-insensitively; if it is never found, null is
                // passed on for normalising.
                if (line.ToLower().StartsWith(prefix)) {
                    s = line.Substring(prefix.Length).Trim();
                }
            }

            return MailMessageUtils.NormalizeMessageID(s);
        }

        /// <summary>
        /// Fetches UID, flags and the full body, reads the literal line by line, and dumps it
        /// unless its id is excluded.
        /// </summary>
        protected override void DoReadMessage(int MessageNumber, MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds) {
            SendCommand(string.Format("FETCH {0} (UID FLAGS BODY.PEEK[])", MessageNumber + 1));
            int row = 0;
            bool isBody = false;
            
            MemoryStream bodyContent = new MemoryStream();
            int bodyLength = -1;
            int readChars = 0;
            IMAPFlags messageFlags = IMAPFlags.None;
            while (true) {
                row++;
                byte[] lineBufferBytes = ReadByteLine(false);
                
                // The first line is the untagged FETCH header, for example "* 3 FETCH (UID 17
                // FLAGS (\Seen) BODY[] {1234}"; flags and length are parsed from it and it is not
                // stored.
                if (row == 1 && 
                	lineBufferBytes.Length > 0 && 
                	lineBufferBytes[0] == '*') {         //see RFC 1730, Page 29 
                    try {
                        string s = new string(Encoding.ASCII.GetChars(lineBufferBytes));
                        int start, n = s.IndexOf("FLAGS", 0, s.Length);
                        if (n >= 0) {
                            //Magic with parser
                            for (; n < s.Length && s[n] != '('; n++) {
                            }
                            // start points at '(', so the substring handed to FlagsFromString
                            // includes it, as in "(\Seen".
                            start = n;
                            for (; n < s.Length && s[n] != ')'; n++) {
                            }
                            // If no ')' follows, s[n] is out of range and the catch below only
                            // logs it, leaving the flags as None.
                            if (s[n] == ')' && start < n) {
                                //Convert string to IMAPFlags
                                messageFlags = IMAPFlagsUtils.FlagsFromString(s.Substring(start, n - start));
                            }
                            Logger.Debug("Message Flags={0}", messageFlags.ToString());
                        }
                        // The length search starts after RFC822 or at BODY, so that digits such as
                        // the UID are skipped.
                        n = s.IndexOf("RFC822", 0, s.Length);
                        if (n < 0) {
                            n = s.IndexOf("BODY", 0, s.Length);
                        }
                        else {
                            n = n + 6;
                        }
                        if (n > 0) {
                            string len = string.Empty;
                            bool digitFound = false;
                            // The first run of digits ends at the next non-digit; "{1234}" gives
                            // 1234. A run that reaches the end of the line leaves the length
                            // unknown.
                            for (; n < s.Length; n++) {
                                if (Char.IsNumber(s, n)) {
                                    digitFound = true;
                                    len = len + s[n];
                                }
                                else if (digitFound) {
                                    bodyLength = int.Parse(len);
                                    Logger.Debug("Message Len={0}", bodyLength.ToString());
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        Logger.Debug("Get message length failed: {0}", e.Message);
                    }
                    Logger.Debug("Start row skipped");
                }
                else {
                    if (isBody) {
                        // A tagged line counts as the end only after a line ending in ")\r\n" and
                        // once the known length has been read, or when the length is unknown.
                        if (bodyLength < 0 || readChars >= bodyLength) {
                            if (IsAnswer(lineBufferBytes)) {
                                Logger.Debug("End row found. Check for Ok");
                                CheckAnswer(lineBufferBytes, true, "Fetch message failed");
                                Logger.Debug("Ok answered");

                                //Store message
                                bodyContent.SetLength(bodyContent.Length - 3); //3=strlen(")\r\n") Right trim message
                                bodyContent.Position = 0;
                                byte[] msgContent = bodyContent.ToArray();
                                string messageId = MailMessageUtils.GetNormalizedMessageID(msgContent);
                                // The whole message has already been read at this point, because
                                // its id comes from its own content.
                                if (excludeMessageIds.ContainsId(messageId)) {
                                    // If id was not proccessed ever and it id exists
                                    // when skip store this messaage
                                    break;
                                }
                                Logger.Debug("Dump message");
                                dumpWriter.DumpFromContents(
                                		messageId,
                                		GetCurrentFolderName(false),
                                		messageFlags,
                                		msgContent);
                                Logger.Debug("Dump message Ok");
                                return;
                            }
                        }
                        // The tagged line did not end the reply, so it is kept as body data.
                        isBody = false;
                    }
                    // Lines keep their CRLF, so a ')' three bytes from the end marks a possible
                    // end of the literal.
                    if (lineBufferBytes.Length >= 3 && lineBufferBytes[lineBufferBytes.Length - 3] == ')') {
                        isBody = true;
                    }
                    
                    bodyContent.Write(lineBufferBytes, 0, lineBufferBytes.Length);
                    readChars += lineBufferBytes.Length;
                }
            }
        }
        #endregion
        
        private bool IsPreauthString(string ServerAnswer) {
        	return ServerAnswer.StartsWith(A_PREAUTH);
        }
        
        #region IMAP service functions
        /// <summary>
        /// Lists all folders and parses each "* LIST (attrs) "delim" name" line from its end,
        /// because quoted names can contain spaces.
        /// </summary>
        private List<string> LoadFolders() {
            List<string> folders = new List<string>();
            SendCommand("LIST \"\" *");
            string[] answers = ReadAnswers("Get folders list failed!");
            m_folderDelimiter = string.Empty;
            for (int i = 0; i < answers.Length; i++) {
                if (answers[i].StartsWith("* LIST")) {
                    bool quoted = false;
                    string answer = answers[i].Trim();
                    int n = answer.Length - 1;
                    // Scanning backward, a closing quote at the very end turns on quoted mode; the
                    // opening quote then stops the scan one character earlier, at the space before
                    // the name.
                    for (; n >= 0; n--) {
                        if (answer[n] == '"') {
                            if (n == answer.Length - 1) {
                                quoted = true;
                            }
                            else {
                                --n;
                                break;
                            }
                        }
                        if (answer[n] == ' ' && !quoted) {
                            break;
                        }
                    }
                    // For `* LIST () "/" "Sent Items"` this yields `"Sent Items"` with its quotes,
                    // which UnQuoteString removes below.
                    string folderName = answer.Substring(n + 1, answer.Length - n - 1);
                    // The delimiter is taken from the first line that has a quoted one, reading
                    // back from the name, so `"/"` gives "/".
                    if (m_folderDelimiter == string.Empty) {
                        string s = string.Empty;
                        quoted = false;
                        for (int j = n; j >= 0; j--) {
                            if (answer[j] == '"') {
                                if (quoted) break;
                                quoted = true;
                            }
                            else if (quoted) {
                                s = answer[j] + s;
                            }
                        }
                        if (s != string.Empty) {
                            m_folderDelimiter = s;
                        }
                    }
                    // Only the attribute and delimiter part before the name is searched, and
                    // folders flagged \Noselect are left out.
                    if (answer.IndexOf("\\Noselect", 0, n, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        folderName = MailMessageFolderUtils.Pack(folderName, m_folderDelimiter);
                        folders.Add(StringUtils.UnQuoteString(folderName));
                    }
                }
            }
            // An empty listing still yields INBOX, so the folder loops always run at least once.
            if (folders.Count == 0) {
                folders.Add("INBOX");
            }
            return folders;
        }

        /// <summary>
        /// Builds an IMAP quoted string. CR, LF and NUL cannot appear in one, so they are rejected
        /// rather than sent.
        /// </summary>
        private static string QuoteString(string value) {
            if (value == null) {
                value = string.Empty;
            }
            if (value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0 || value.IndexOf('\0') >= 0) {
                throw new ArgumentException("Line breaks are not allowed in IMAP quoted strings.");
            }
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; a"b becomes "a\"b".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private void SendCommandWithAlternativeLog(string Command, string LogRecord) {
            m_commandID++;
            SendLineWithAlternativeLog(CurrentCommand() + ' ' + Command, CurrentCommand() + ' ' + LogRecord);
        }
        private void SendCommand(string Command) {
            m_commandID++;
            SendLine(CurrentCommand() + ' ' + Command);
        }
        private string CurrentCommand() {
            return string.Format("ABCD_{0}", m_commandID);
        }
        /// <summary>
        /// Waits for the continuation before the literal is sent; only a tagged reply that is not
        /// OK stops the append.
        /// </summary>
        private void CheckGoAhead() {
            try {
                string echo = ReadLine().Trim();
                if (echo.StartsWith("+ go ahead")) {
                    return;
                }
                else {
                    // A tagged answer in place of the continuation refuses the command.
                    if (echo.StartsWith(CurrentCommand())) {
                        CheckAnswer(echo, true, "Append message.");
                    }
                    // Other lines and a timeout are only logged, and the caller goes on to send
                    // the message.
                    if (m_lastGoAhead == null || m_lastGoAhead != echo) {
                        m_lastGoAhead = echo;
                        Logger.Debug("Go ahead answer: {0}", echo);
                    }
                }
            }
            catch (MailMigratorTimeOutException) {
                Logger.Debug("Go ahead answer timeout!");
            }
        }
        /// <summary>
        /// Returns every line up to and including the one tagged with the current command, and
        /// throws unless that line reports OK.
        /// </summary>
        private string[] ReadAnswers(string InfoMsg) {
            List<string> answers = new List<string>();
            string currentCommand = CurrentCommand();
            string answer;
            do {
                answer = ReadLine();
                answers.Add(answer);
            }
            while (!answer.StartsWith(currentCommand));
            CheckAnswer(answer, true, InfoMsg);
            return answers.ToArray();
        }
        /// <summary>
        /// Returns false when the reply is not OK and raising is off; with raising on, the message
        /// is prefixed with InfoMsg.
        /// </summary>
        private bool CheckAnswer(byte[] ServerAnswer, bool RaiseError, string InfoMsg) {
            return CheckAnswer(new string(Encoding.ASCII.GetChars(ServerAnswer)), RaiseError, InfoMsg);
        }
        private bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg) {
            string s = ServerAnswer.Replace(" ", string.Empty);
            string checkPrefix = CurrentCommand() + A_COMMAND_OK;
            bool result = s.StartsWith(checkPrefix);
            if (!result) {
                if (RaiseError) {
                    if (InfoMsg != null) {
                        ServerAnswer = string.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);
                    }
                    throw new MailMigratorServerException(ServerAnswer);
                }
            }
            return result;
        }
        /// <summary>
        /// True only when the bytes start with the current tag and also run longer than it.
        /// </summary>
        private bool IsAnswer(byte[] data) {
            byte[] tmp = Encoding.ASCII.GetBytes(CurrentCommand());
            if (data.Length > tmp.Length) {
                for (int i = 0; i < tmp.Length; ++i) {
                    if (data[i] != tmp[i]) {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Native true converts the dump-form name to the server's form using the learned
        /// delimiter; without a list or valid index the result is "INBOX".
        /// </summary>
        private string GetCurrentFolderName(bool Native) {
            if (m_folders != null && m_currentFolder >= 0 && m_currentFolder < m_folders.Count) {
                string folder = m_folders[m_currentFolder];
                if (Native) {
                    //Convert "Send &AMs-" to "Send/&AM,-"
                    folder = MailMessageFolderUtils.Unpack(folder, m_folderDelimiter);
                }
                return folder;
            }
            return "INBOX";
        }
        /// <summary>
        /// Compares names case-insensitively after unquoting and returns -1 when there is no match
        /// or no list.
        /// </summary>
        private int FindFolder(string folderName) {
            if (folderName == null) {
                throw new ArgumentNullException("folderName");
            }
            folderName = StringUtils.UnQuoteString(folderName);

            if (m_folders == null ||
                m_folders.Count == 0) return -1;

            for (int i = 0; i < m_folders.Count; i++) {
                if (String.Compare(m_folders[i], folderName, true) == 0) {
                    return i;
                }
            }
            return -1;
        }
        #region InternetProvider Members
        /// <summary>
        /// Logs in when there is no session, the account differs or the socket is down; otherwise
        /// NOOP checks the session and a failure leads to a fresh login.
        /// </summary>
        private void TryLogin(MailAccount MailAccount) {
            if (m_lastMailAccount == null ||
                m_lastMailAccount != MailAccount ||
                !Connected) {
                this.Login(MailAccount);
                m_lastMailAccount = MailAccount;
                return;
            }
            //test connection
            try {
                SendCommand("NOOP");
                ReadAnswers("Noop failed!");
            }
            catch (Exception e) {
                Logger.IgnoreException(e);
                this.Login(MailAccount);
                m_lastMailAccount = MailAccount;
            }
        }
        #endregion

        /// <summary>
        /// Creates a missing folder after creating its parents, by recursing on the part of the
        /// name before its last dump delimiter.
        /// </summary>
        private int FindOrCreateMapFolder(string imapFolder, out bool wasCreated) {
            wasCreated = false;
            int i = this.FindFolder(imapFolder);
            if (i >= 0) {
                return i;
            }
            if (imapFolder.IndexOf(MailMessageFolderUtils.DumpFolderDelimiter) >= 0) {
                //first create parent
                this.FindOrCreateMapFolder(
                		imapFolder.Substring(0, imapFolder.LastIndexOf(MailMessageFolderUtils.DumpFolderDelimiter)),
                		out wasCreated);
            }
            // wasCreated is set to true whenever this level sends CREATE, whatever the recursive
            // parent call reported.
            wasCreated = true;
            SendCommand(string.Format("CREATE {0}",
            	QuoteString(MailMessageFolderUtils.Unpack(imapFolder, m_folderDelimiter))));
            Logger.Debug("Try to create IMAP folder '{0}'", MailMessageFolderUtils.Unpack(imapFolder, m_folderDelimiter));
            ReadAnswers("Create folder failed.");
            // The new name is added to the cached list, so later lookups in this restore find it.
            m_folders.Add(imapFolder);
            return FindFolder(imapFolder);
        }
        
        #endregion
    }
}
