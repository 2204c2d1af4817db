/*
 * Backs up an MDaemon account's messages, using MDaemon's user COM objects through late binding to
 * find the account's mail directory. Start must run first: it resolves the COM types that
 * IsInstalled tests and that the directory lookup instantiates. The backup reads every .msg file
 * in the directory and in nested *.IMAP subfolders. Flags for each file come from the per-folder
 * Imap.mrk file, message and error counts are shared through ref parameters, and any error fails
 * the account after the count is logged.
 */
using System;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Exceptions;
using System.Collections;

namespace MailMigrator.Providers.MDaemon {
	public class MDaemonProvider : MailMigrator.Core.Provider.BaseProvider, IBackupProvider {
		public bool IsInstalled() {
			// This is true only after Start has resolved all four ProgIDs; before that, it always
			// reports not installed.
			return m_users != null && m_userInfo != null && m_listInfo != null && m_listMemberInfo != null;
		}

		public string GetProviderId() {
			return "mdaemon";
		}

		public string GetShortTitle() {
			return "MDaemon";
		}

		public string GetVersion() {
			return "x.x";
		}

		public string GetFullTitle() {
			return String.Format("{0} v.{1}", GetShortTitle(), GetVersion());
		}

		static Type m_users, m_userInfo, m_listInfo, m_listMemberInfo;
		public override void Start() {
			if (m_users == null) {
				// GetTypeFromProgID returns null for an unregistered ProgID, and because of the
				// null check on m_users, a later Start call tries again.
				m_users = Type.GetTypeFromProgID("MDUserCOM.MDUser");
				m_userInfo = Type.GetTypeFromProgID("MDUserCOM.MDUserInfo");
				m_listInfo = Type.GetTypeFromProgID("MDUserCOM.MDList");
				m_listMemberInfo = Type.GetTypeFromProgID("MDUserCOM.MDListMember");
			}
		}

		/// <summary>
		/// Creates a new COM user object on each call and requires LoadUserDll to return true
		/// before the object is used.
		/// </summary>
		private object GetUsersObject() {
			object res = Activator.CreateInstance(m_users);
			bool OK = (bool)res.GetType().InvokeMember("LoadUserDll", System.Reflection.BindingFlags.InvokeMethod, null, res, null);
			if (!OK) {
				throw new MailMigratorException("Load user dll failed!");
			}
			return res;
		}

		/// <summary>
		/// GetByEmail returns -1 for an unknown account, and in that case the result is null.
		/// Otherwise the user-info object is initialised and filled for that index before MailDir
		/// is read, and GetFree is called with the index afterwards.
		/// </summary>
		private string GetMailAccountDir(MailAccount MailAccount) {
			object users = GetUsersObject();

			int uidx = (int)users.GetType().InvokeMember("GetByEmail", System.Reflection.BindingFlags.InvokeMethod, null, users, new object[] { MailAccount.UserNameWithDomain });
			if (uidx != -1) {
				object ui = Activator.CreateInstance(m_userInfo);
				users.GetType().InvokeMember("InitUserInfo", System.Reflection.BindingFlags.InvokeMethod, null, users, new object[] { ui });
				users.GetType().InvokeMember("GetUserInfo", System.Reflection.BindingFlags.InvokeMethod, null, users, new object[] { uidx, ui });
				string MailDir = m_userInfo.InvokeMember("MailDir", System.Reflection.BindingFlags.GetProperty, null, ui, null) as string;

				users.GetType().InvokeMember("GetFree", System.Reflection.BindingFlags.InvokeMethod, null, users, new object[] { uidx });
				return MailDir;
			}
			return null;
		}



		#region IBackupProvider Members

		/// <summary>
		/// Only the length of this string is used, as the fixed width of the file-name field in
		/// Imap.mrk records.
		/// </summary>
		const string m_maxFilename = "md5000000000000038.msg";

		/// <summary>
		/// A null, empty or missing directory raises an account exception. An exception escaping
		/// LoadMessages, such as a directory read failure, counts as one error.
		/// </summary>
		public void DoBackupMessages(MailAccount mailAccount, MailMigrator.Core.Dumps.DumpWriter dumpWriter, MessageIDList excludeMessageIds) {
			string dir = GetMailAccountDir(mailAccount);
			if (dir != null && dir != string.Empty && System.IO.Directory.Exists(dir)) {
				int ErrCount = 0;
				int MsgCount = 0;
				try {
					LoadMessages(mailAccount, null, dumpWriter, dir, ref MsgCount, ref ErrCount, excludeMessageIds);
				} catch (Exception X) {
					Logger.Exception(X);
					ErrCount++;
				}
				MailMigratorLogger.LogMessageCount(MsgCount, mailAccount);
				if (ErrCount > 0) {
					throw new MailMigratorException(string.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
				}
			} else {
				throw new MailMigratorAccountException(string.Format("Mailbox {0} path not found!", mailAccount.UserNameWithDomain));
			}
		}

		private Hashtable LoadImapFlags(string path) {
			Hashtable flags = new Hashtable();
			path = System.IO.Path.Combine(path, "Imap.mrk");
			if (System.IO.File.Exists(path)) {
				try {
					using (System.IO.FileStream mrkFile = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)) {
						// Each record is the name field followed by four 4-byte fields.
						byte[] rec = new byte[m_maxFilename.Length + 4/*log*/+4/*uidvalidity*/+4/*flags*/+4/*realUid*/];
						// A file shorter than one record yields no flags.
						if (mrkFile.Length >= rec.Length) {
							long numRecs = mrkFile.Length / rec.Length;
							// Reading is aligned to the end of the file, so with record length R,
							// a file of 2R+5 bytes skips its first 5 bytes and yields 2 records.
							mrkFile.Position = mrkFile.Length - numRecs * rec.Length;

							while (mrkFile.Read(rec, 0, rec.Length) == rec.Length) {
								string fileName = string.Empty;
								// The name ends at the first zero byte or at the field width, and
								// it is lowercased to match the lookup in LoadMessages.
								for (int i = 0; i < m_maxFilename.Length && rec[i] != 0; i++) {
									fileName += Convert.ToChar(rec[i]);
								}
								fileName = fileName.ToLower();
								// For a duplicate name, the first record in the file wins. The
								// byte at index 23 is kept as that name's flag byte.
								if (!flags.ContainsKey(fileName)) {
									flags.Add(fileName, rec[23]);
								}
							}
						}
					}
				} catch (Exception ex) {
					Logger.Exception(ex);
				}
			}
			return flags;
		}

		/// <summary>
		/// 0x2 maps to Draft, 0x8 to Flagged, 0x10 to Answered and 0x20 to Seen, so 0x30 gives
		/// Seen|Answered; other bits are ignored.
		/// </summary>
		private MailMigrator.Core.Entities.IMAPFlags GetImapFlagsFromByte(byte flag) {
			MailMigrator.Core.Entities.IMAPFlags flags = MailMigrator.Core.Entities.IMAPFlags.None;

			if ((flag & 0x2) != 0)
				flags |= MailMigrator.Core.Entities.IMAPFlags.Draft;

			if ((flag & 0x8) != 0)
				flags |= MailMigrator.Core.Entities.IMAPFlags.Flagged;

            if ((flag & 0x10) != 0)
                flags |= MailMigrator.Core.Entities.IMAPFlags.Answered;

            if ((flag & 0x20) != 0)
                flags |= MailMigrator.Core.Entities.IMAPFlags.Seen;
			return flags;
		}

		private void LoadMessages(MailAccount MailAccount, string imapPath, MailMigrator.Core.Dumps.DumpWriter dumpWriter, string path, ref int msgCount, ref int errCount, MessageIDList excludeMessageIds) {
			Logger.Debug("Read folder {0}", path);
			Hashtable imapFlags = LoadImapFlags(path);

			string[] files = System.IO.Directory.GetFiles(path, "*.msg");
			foreach (string file in files) {
				try {
					// The count is increased before each attempt, so it includes failed and
					// excluded messages and also numbers the failure log.
					msgCount++;

					string foldername = "";
					if (imapPath == null) {
						foldername = "INBOX";
					} else {
						foldername = imapPath;
					}
					MailMigrator.Core.Entities.IMAPFlags flags = MailMigrator.Core.Entities.IMAPFlags.None;
					if (imapFlags.ContainsKey(System.IO.Path.GetFileName(file).ToLower())) {
						flags = GetImapFlagsFromByte((byte)imapFlags[System.IO.Path.GetFileName(file).ToLower()]);
					}

					string messageId = MailMessageUtils.GetNormalizedMessageIDFromFile(file);
					
					if (!excludeMessageIds.ContainsId(messageId)) {
						dumpWriter.DumpFromFile(messageId, foldername, flags, file);
					}
				} catch (Exception E) {
					MailMigratorLogger.LogMessageBackupFailed(msgCount, MailAccount, E);
					errCount++;
				}
			}
			// Only *.IMAP subfolders are read. At the root, and for a folder named inbox, the
			// subfolder name is combined under "INBOX": root\Work.IMAP gives INBOX combined with
			// Work.IMAP, and its Sub.IMAP nests one level deeper.
			foreach (string dir in System.IO.Directory.GetDirectories(path, "*.IMAP")) {
				if (imapPath == null || String.Compare(System.IO.Path.GetFileName(dir), "inbox", true) == 0) {
					LoadMessages(MailAccount, System.IO.Path.Combine("INBOX", System.IO.Path.GetFileName(dir)), dumpWriter, dir, ref msgCount, ref errCount, excludeMessageIds);
				} else {
					LoadMessages(MailAccount, System.IO.Path.Combine(imapPath, System.IO.Path.GetFileName(dir)), dumpWriter, dir, ref msgCount, ref errCount, excludeMessageIds);
				}
			}
		}
		#endregion
	}
}
