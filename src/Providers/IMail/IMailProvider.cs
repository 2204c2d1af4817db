/*
 * Backs up the messages of one IMail account by finding its mail directory and copying each
 * message it finds there into a dump. The IMail install is located through the registry under
 * HKLM. The server version from the Global key picks the size of index records. The user's
 * directory comes from an ODBC user table when the domain's masked Flags value equals 32, and from
 * the domain's TopDir otherwise. ReadUserMsgFolder then walks that directory recursively. For each
 * .mbx file it reads the matching .uid index to find where each message starts and how long it is,
 * and it adds up message and error counts through ref parameters.
 */
using System;
using Microsoft.Win32;
using System.IO;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Exceptions;
using System.Data;
using System.Data.Odbc;

namespace MailMigrator.Providers.IMail {
	public class IMailProvider : MailMigrator.Core.Provider.BaseProvider, IBackupProvider {
		/// <summary>
		/// Root key under HKLM; IsInstalled only tests that it exists, and domain settings live
		/// under its Domains subkey.
		/// </summary>
		const string IMAIL_PATH = @"SOFTWARE\Ipswitch\IMail";

		const string IMAIL_VERSION_PATH = IMAIL_PATH + @"\Global";
		/// <summary>
		/// Static state shared by every instance, filled by DetectVersion; m_majorVersion stays 0
		/// if no number was parsed, which selects the smaller index record size.
		/// </summary>
		static string m_versionString;
		static bool m_versionDetected = false;
		static int m_majorVersion = 0;

		/// <summary>
		/// Any exception while opening the key, such as a permissions error, is logged and reported
		/// as not installed.
		/// </summary>
		public bool IsInstalled() {
			try {
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(IMAIL_PATH)) {
					return key != null;
				}
			} catch (Exception ex) {
				Logger.Exception(ex);
			}
			return false;
		}

		public string GetProviderId() {
			return "imail";
		}

		public string GetShortTitle() {
			return "IMail";
		}

		public string GetVersion() {
			DetectVersion();
			return m_versionString;
		}

		public string GetFullTitle() {
			return String.Format("{0} v.{1}", GetShortTitle(), GetVersion());
		}

		static int GetMajorVersion() {
			DetectVersion();
			return m_majorVersion;
		}

		/// <summary>
		/// Reads the Version string and parses the text before the first dot, so "10.2.1" gives 10.
		/// A missing value or a non-numeric first part throws inside the try and is only logged as
		/// a warning, leaving the major version unchanged; a missing Global key leaves the version
		/// string null.
		/// </summary>
		static void DetectVersion() {
			if (!m_versionDetected) {
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(IMAIL_VERSION_PATH)) {
					if (key != null) {
						m_versionString = (string)key.GetValue("Version");
						Logger.Debug("Detected IMail server version string: {0}", m_versionString);
						try {
							string[] parts = m_versionString.Split('.');
							if (parts.Length > 0) {
								m_majorVersion = int.Parse(parts[0]);
								Logger.Debug("Major version of IMail server: {0}", m_majorVersion);
							} else {
								Logger.Warning("Failed to detect major version of the server: not enough parts of version");
							}
						} catch (Exception ex) {
							Logger.IgnoreException(ex);
							Logger.Warning("Failed to detect major version of the server: {0}", ex.Message);
						}
					}
				}
			}
		}

		private string GetDomainRegPath() {
			return IMAIL_PATH + @"\Domains";
		}
		private string GetDomainRegPath(string domain) {
			return GetDomainRegPath() + @"\" + domain;
		}
		private string GetMailAccountRegPath(MailAccount MailAccount) {
			return GetDomainRegPath(MailAccount.DomainName) + String.Format(@"\Users\{0}", MailAccount.UserName);
		}
		private string GetDefaultUserDir(MailAccount MailAccount) {
			using (RegistryKey reg_domain = Registry.LocalMachine.OpenSubKey(GetDomainRegPath(MailAccount.DomainName))) {
				if (reg_domain != null) {
					string TopDir = reg_domain.GetValue("TopDir", string.Empty) as string;
					if (!string.IsNullOrEmpty(TopDir)) {
						return Path.Combine(TopDir, @"users\" + MailAccount.UserName);
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Parses the '*'-separated AuthDatabaseDLL value: "x*MyDsn*tbl" gives DSN MyDsn and table
		/// tbl, while "x*MyDsn" uses the domain name as the table. Fewer than two parts, or a
		/// missing value, gives false.
		/// </summary>
		private bool ReadOdbcInfo(string domain, out string Dsn, out string TableName) {
			Dsn = TableName = null;
			Logger.Debug("IMailsrvprovider load users read odbc settings");
			try {
				using (RegistryKey reg_domain = Registry.LocalMachine.OpenSubKey(GetDomainRegPath(domain))) {
					string AuthDatabaseDLL = (string)reg_domain.GetValue("AuthDatabaseDLL");
					if (AuthDatabaseDLL == null) {
						throw new Exception("Can not get AuthDatabaseDLL value!");
					}
					string[] SubStrings = AuthDatabaseDLL.Split('*');
					if (SubStrings.Length <= 1) {
						throw new Exception("Invalid AuthDatabaseDLL format");
					}

					Dsn = SubStrings[1];
					if (SubStrings.Length > 2) {
						TableName = SubStrings[2];
					} else {
						TableName = domain;
					}
					// Dots and hyphens become underscores, so the domain a.b-c becomes table
					// a_b_c.
					TableName = TableName.Replace(".", "_").Replace("-", "_");
					return true;
				}
			} catch (Exception E) {
				Logger.Debug("IMailsrvprovider::ReadOdbcInfo: {0}", E);
			}
			return false;
		}
		private class UserInfo {
			public string UserName;
			public string Password;
			public string DomainDir;
		}
		/// <summary>
		/// Returns null when the ODBC settings cannot be read or no row matches, and only the first
		/// matching row is used. The connection is opened before the try, so a failing Open
		/// propagates to the caller.
		/// </summary>
		private UserInfo ReadUserFromOdbc(MailAccount MailAccount) {
			string Dsn, TableName;
			if (ReadOdbcInfo(MailAccount.DomainName, out Dsn, out TableName)) {
				OdbcConnection cn = new OdbcConnection("DSN=" + Dsn);
				cn.Open();
				try {
					// The table name is placed into the SQL text, while the user id is sent as a
					// parameter, which ODBC marks with '?'.
					OdbcCommand command = new OdbcCommand("SELECT userid, password, mailaddr, USERDIR  FROM " + TableName + " where userid = ?", cn);
					command.Parameters.Add("userId", OdbcType.VarChar, 255).Value = MailAccount.UserName;
					OdbcDataReader reader = command.ExecuteReader();
					if (reader.Read()) {
						UserInfo res = new UserInfo();
						res.UserName = reader.GetString(0);
						res.Password = reader.GetString(1);
						res.DomainDir = reader.IsDBNull(3) ? null : reader.GetString(3);
						// An empty or null USERDIR column falls back to the registry TopDir path.
						if (res.DomainDir == null || res.DomainDir == string.Empty) {
							res.DomainDir = GetDefaultUserDir(MailAccount);
						}
						return res;
					}
				} finally {
					cn.Close();
				}
			}
			return null;
		}

		/// <summary>
		/// The cast requires a DWORD value, and only the low 12 bits are kept: 0x1020 masks to
		/// 0x020, which is 32.
		/// </summary>
		private int ReadFlagValue(RegistryKey DomainKey) {
			object res = DomainKey.GetValue("Flags");
			int FlagValue = 0;
			if (res != null) {
				FlagValue = (int)res;
			}
			return FlagValue & 0x0FFF;
		}

		#region IBackupProvider Members

		/// <summary>
		/// A missing domain key returns without doing anything. A missing user directory is only
		/// logged at debug level, so neither case raises an error.
		/// </summary>
		public void DoBackupMessages(MailAccount mailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds) {
			using (RegistryKey DomainKey = Registry.LocalMachine.OpenSubKey(GetDomainRegPath(mailAccount.DomainName))) {
				if (DomainKey != null) {
					int DomainFlags = ReadFlagValue(DomainKey);
					string UserDir = string.Empty;
					// When the masked flags equal 32, the directory comes from the ODBC USERDIR
					// column; for any other value it comes from TopDir.
					if (DomainFlags == 32) {
						UserInfo user = ReadUserFromOdbc(mailAccount);
						if (user != null) UserDir = user.DomainDir;
					} else {
						UserDir = GetDefaultUserDir(mailAccount);
					}
					if ((UserDir != null) && Directory.Exists(UserDir)) {
						int MsgCount = 0, ErrCount = 0;
						ReadUserMsgFolder(UserDir, null, ref MsgCount, ref ErrCount, mailAccount, dumpWriter, excludeMessageIds);
						MailMigratorLogger.LogMessageCount(MsgCount, mailAccount);
						// The count is logged first, and the error is raised only after the whole
						// tree has been read.
						if (ErrCount > 0) {
							throw new MailMigratorException(string.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
						}
					} else {
						Logger.Debug("User path '{0}' not found!", UserDir);
					}
				}
			}
		}

		/// <summary>
		/// Only bits 0x1 (Seen) and 0x2 (Answered) are mapped, so an input of 3 gives Seen|Answered
		/// and all other bits are dropped.
		/// </summary>
		private MailMigrator.Core.Entities.IMAPFlags IntToMailMessageFlags(int imapFlags) {
			MailMigrator.Core.Entities.IMAPFlags flags = MailMigrator.Core.Entities.IMAPFlags.None;
			if ((imapFlags & 0x1) != 0)
				flags |= MailMigrator.Core.Entities.IMAPFlags.Seen;
			if ((imapFlags & 0x2) != 0)
				flags |= MailMigrator.Core.Entities.IMAPFlags.Answered;
			return flags;
		}

		/// <summary>
		/// imapPath is null for the account root, so messages there are dumped with a null folder.
		/// Counts accumulate across the recursion.
		/// </summary>
		private void ReadUserMsgFolder(string Folder, string imapPath, ref int MsgCount, ref int ErrCount, MailAccount MailAccount, MailMigrator.Core.Dumps.DumpWriter dumpWriter, MessageIDList excludeMessageIds) {
			Logger.Debug("Read user folder {0}", Folder);

			string[] Files = Directory.GetFiles(Folder, "*.mbx");
			foreach (string MbxFileName in Files) {
				try {
					// Each .mbx needs a sibling .uid file; if it is missing, the open throws, the
					// outer catch counts one error, and that mailbox is skipped.
					string IndexFileName = Path.ChangeExtension(MbxFileName, ".uid");

					int MsgPos = 0;
					uint MsgUid;
					int MsgOffset;
					int MsgFlags;
					int MsgSize;

					using (FileStream IndexFile = new FileStream(IndexFileName, FileMode.Open, FileAccess.Read)) {
						byte[] IndexFileHeader = new byte[4];
						int PacketSize;
						if (GetMajorVersion() >= 10) {
							PacketSize = 0x40;
						} else {
							PacketSize = 0x30;
						}
						IndexFile.Read(IndexFileHeader, 0, IndexFileHeader.Length);
						// The first four bytes hold the record count, and the records sit at the
						// end of the file. With 3 records of 0x40 bytes in a 196-byte file,
						// reading starts at 196 - 192 = 4. A count too large for the file makes
						// the position negative, which FileStream rejects by throwing.
						int RecordCount = BitConverter.ToInt32(IndexFileHeader, 0);
						if (RecordCount >= 0) {
							IndexFile.Position = IndexFile.Length - RecordCount * PacketSize;
						}
						Logger.Debug("Index file for {0}: Length={1}, Count={2}, Position={3}", MbxFileName, IndexFile.Length, RecordCount, IndexFile.Position);

						if (RecordCount > 0) {
							if (((IndexFile.Length - IndexFile.Position) % PacketSize) != 0)
								throw new Exception("Invalid index file length");

							using (FileStream MailboxFile = new FileStream(MbxFileName, FileMode.Open, FileAccess.Read)) {
								byte[] MessageHeader = new byte[PacketSize];

								// Read-ahead pattern: each pass reads the next record into the
								// same buffer, both to size the current message and to supply the
								// next pass.
								int ReadLen = IndexFile.Read(MessageHeader, 0, MessageHeader.Length);
								while (ReadLen == MessageHeader.Length) {
									try {
										// Bytes 4..7 of a record hold the message offset in the
										// .mbx file.
										MsgOffset = BitConverter.ToInt32(MessageHeader, 4);
										MsgPos = BitConverter.ToInt32(MessageHeader, 0);
										MsgUid = BitConverter.ToUInt32(MessageHeader, 8);

										MsgSize = MsgOffset;
										MsgFlags = BitConverter.ToInt32(MessageHeader, 20);

										ReadLen = IndexFile.Read(MessageHeader, 0, MessageHeader.Length);
										if (ReadLen == MessageHeader.Length) {
											// A message's size is the next record's offset minus
											// its own offset; the last message runs to the end of
											// the .mbx. Offsets 0 and 500 in a 900-byte file give
											// sizes 500 and 400.
											MsgSize = BitConverter.ToInt32(MessageHeader, 4) - MsgOffset;
										} else {
											MsgSize = (int)MailboxFile.Length - MsgOffset;
										}

										// Records with a zero or negative size are logged and not
										// counted.
										if (MsgSize > 0) {

											MsgCount++;

											MailboxFile.Position = MsgOffset;
											byte[] Buffer = new byte[MsgSize];
											int ReadSize = MailboxFile.Read(Buffer, 0, Buffer.Length);

											MailMigrator.Core.Entities.IMAPFlags flags = IntToMailMessageFlags(MsgFlags);
											// ReadSize can be less than MsgSize near the end of
											// the file, and copying only ReadSize bytes trims the
											// buffer to what was actually read.
											byte[] messageContents = new MemoryStream(Buffer, 0, ReadSize).ToArray();

											string messageId = MailMessageUtils.GetNormalizedMessageID(messageContents);

											if (!excludeMessageIds.ContainsId(messageId)) {
												dumpWriter.DumpFromContents(messageId, imapPath, flags, messageContents);
											}

										} else {
											Logger.Debug("Invalid message len. Index={0}, Uid={1}, offset={2}, size={3}", MsgPos, MsgUid, MsgOffset, MsgSize);
										}
									} catch (Exception E) {
										ErrCount++;
										MailMigratorLogger.LogMessageBackupFailed(MsgCount, MailAccount, E);
									}
								}
							}
						}
					}
				} catch (Exception X) {
					ErrCount++;
					Logger.Exception(X);
				}
			}
			// Subfolder names build the IMAP path: root\Work gives "Work", and root\Work\Sub gives
			// Work combined with Sub through Path.Combine.
			string[] Folders = Directory.GetDirectories(Folder);
			foreach (string iMapFolder in Folders) {
				if (imapPath == null) {
					ReadUserMsgFolder(iMapFolder, Path.GetFileName(iMapFolder), ref MsgCount, ref ErrCount, MailAccount, dumpWriter, excludeMessageIds);
				} else {
					ReadUserMsgFolder(iMapFolder, Path.Combine(imapPath, Path.GetFileName(iMapFolder)), ref MsgCount, ref ErrCount, MailAccount, dumpWriter, excludeMessageIds);
				}
			}
		}

		#endregion
	}
}
