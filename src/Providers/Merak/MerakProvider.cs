/*
 * Backs up and restores mail for a file-based mail server by working on its mailbox folders on
 * disk. Start must run first: it finds the server's registry key and binds the three COM types by
 * ProgID, and every other method depends on them. COM account and domain objects are used only to
 * resolve an account's mailbox directory. Backup and listing walk that directory tree and read
 * message files and per-folder imapindex.dat flag files. Restore writes one file per message, and
 * RegisterRestoredMessages then rewrites each folder's index flags. The registry path, cached
 * version and message-name counter are static, so every instance in the process shares them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Reflection;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MailMigrator;
using MailMigrator.Core.Entities.Utils;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Exceptions;
using MailMigrator.Providers.TCP;
using MailMigrator.Utils;

namespace MailMigrator.Providers.Merak
{
	public class MerakProvider : BaseProvider, IBackupProvider, IRestoreProvider
	{
		/// <summary>
		/// Probes two HKLM keys read-only, in order, and keeps the first one that exists. If
		/// neither exists, the types stay null and IsInstalled returns false. A version below 10
		/// binds the older ProgID set. That includes the 0.0 that GetMerakVersion returns when the
		/// version cannot be read.
		/// </summary>
		public override void Start()
		{
			foreach (var path in new string[] { @"SOFTWARE\IceWarp\IceWarp Server", @"SOFTWARE\IceWarp\Merak Mail Server" })
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey (path, false))
				{
					if (key != null)
					{
						s_merakSettingsRegistryPath = path;
						break;
					}
				}
			}
			if (s_merakSettingsRegistryPath == null)
			{
				return;
			}
			if (GetMerakVersion().Major < 10)
			{
				apiClass = Type.GetTypeFromProgID("MerakCOM.APIObject");
				accountClass = Type.GetTypeFromProgID("MerakCOM.AccountObject");
				domainClass = Type.GetTypeFromProgID("MerakCOM.DomainObject");
			}
			else
			{
				apiClass = Type.GetTypeFromProgID("IceWarpServer.APIObject");
				accountClass = Type.GetTypeFromProgID("IceWarpServer.AccountObject");
				domainClass = Type.GetTypeFromProgID("IceWarpServer.DomainObject");
			}
		}

		public string GetProviderId ()
		{
			return "merak";
		}

		/// <summary>
		/// Starts the recursive walk with a null box path, so files in the account root get an
		/// empty box name. Per-message failures are only counted, so every readable message is
		/// written before the single exception is thrown after the count is logged.
		/// </summary>
		public void DoBackupMessages(MailAccount mailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			bool IsIMAP;
			string path = GetMailAccountFolder(mailAccount, out IsIMAP);
			int msgCount = 0;
			int errCount = 0;
			if (Directory.Exists(path))
				DoBackupMessagesDirectory(path, null, ref msgCount, ref errCount, mailAccount, dumpWriter, excludeMessageIds);
			MailMigratorLogger.LogMessageCount(msgCount, mailAccount);
			if (errCount > 0)
				throw new MailMigratorException(string.Format("Errors occured while reading messages for the account {0}.", mailAccount.UserNameWithDomain));
		}

		/// <summary>
		/// The folder path is joined with "/", and an empty path means inbox. A message with a UID
		/// is stored as its UID plus ".imap" or ".tmp", depending on the account kind. If that file
		/// already exists, the message is logged as a duplicate and skipped.
		/// </summary>
		public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
		{
			bool IsImap;
			string folderName = mailMessage.GetFolderName("/");
			if (string.IsNullOrEmpty(folderName))
				folderName = "inbox";
			string path = GetMailAccountBoxFolder(mailAccount, folderName, out IsImap);
			string fileName = null;
			if (mailMessage.HasUID)
			{
				fileName = Path.Combine(path, MailMessageFileUtils.GetValidFileNameUID(mailMessage));
				if (IsImap)
					fileName += ".imap";
				else
					fileName += ".tmp";
				if (File.Exists(fileName))
				{
					MailMigratorLogger.LogDuplicateMessage(mailMessage, mailAccount);
					return;
				}
			}
			else
			{
				if (fileName == null)
				{
					fileName = Path.Combine(path, GetMessageFileName(IsImap));
				}
				// Without a UID, names come from the shared counter, which moves up until an
				// unused name is found. The UID is then set to the file name without its
				// extension, so the message can be matched by its name later.
				while (File.Exists(fileName))
				{
					// The counter is incremented only on a collision. For example, if
					// "<day>00000001.tmp" exists, the counter becomes 2 and "<day>00000002.tmp" is
					// tried next.
					++m_messageCount;
					fileName = Path.Combine(path, GetMessageFileName(IsImap));
				}
				mailMessage.UID = Path.GetFileNameWithoutExtension(fileName);
			}
			using (FileStream stream = new FileStream(fileName, FileMode.Create))
			{
				stream.Write(mailMessage.BodyContent, 0, mailMessage.BodyContent.Length);
			}
		}

		/// <summary>
		/// Call this after all messages are restored. For IMAP accounts, flags from the existing
		/// index files are merged into the dictionary first, and they overwrite entries with the
		/// same key. Every imapindex.dat in the tree is then deleted; a failure there is only
		/// logged.
		/// </summary>
		public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
		{
			bool IsIMap;
			string path = GetMailAccountFolder(mailAccount, out IsIMap);
			if (IsIMap)
				LoadAllImapFlags(mailAccount, flags);
			Logger.Debug("Removing mail account '{0}' IMAP index files from '{1}'", mailAccount.UserNameWithDomain, path);
			try
			{
				FileUtils.DeleteAllFileEntiresFromTree(path, "imapindex.dat");
			}
			catch (Exception e)
			{
				Logger.Exception(e);
				Logger.Info(
					"Unable to remove some of mail account '{0}' IMAP index files in '{1}'. Reason: {2}",
					mailAccount.UserNameWithDomain,
					path,
					e.Message);
			}
			// Each folder the IMAP provider lists is selected, and then its index is rewritten
			// with the merged flags. DoSaveImapFlags reads imapindex.dat again after the select.
			// If the file is absent, the exception is logged and nothing is written for that
			// folder.
			if (IsIMap)
			{
				IMAPProvider pr = ProviderFactory.Provider_IMAP;
				if (pr != null)
				{
					pr.MaxLoginAttempts = 120;
					List<string> folders = pr.LoadFolders(mailAccount);
					foreach (string encoded_folder in folders)
					{
						string folder = MailMessageFolderUtils.Unpack(encoded_folder, "/");
						/* Archive is special system directory, don't restore it over IMAP */
						if (folder.StartsWith("Archive/", StringComparison.OrdinalIgnoreCase) || string.Compare(folder, "Archive", StringComparison.OrdinalIgnoreCase) == 0)
						{
							Logger.Debug("Ignoring archive folder '{0}'...", folder);
							continue;
						}
						Logger.Debug("Processing folder '{0}'...", folder);
						pr.SelectBox(mailAccount, folder);
						// Reassigns both path and IsIMap for the current folder.
						path = GetMailAccountBoxFolder(mailAccount, folder, out IsIMap);
						DoSaveImapFlags(path, flags);
					}
				}
			}
		}

		public void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds)
		{
			bool IsIMAP;
			string path = GetMailAccountFolder(mailAccount, out IsIMAP);
			if (Directory.Exists(path))
			{
				ListMessageIdsDirectory(path, null, messageIds);
			}
		}

		/// <summary>
		/// The result is cached in a static field, so the registry is read once per process. The
		/// first dotted number sequence is taken, so "10.4.5 beta" gives 10.4.5. A bare "10" has no
		/// dot and does not match, so it fails. Any failure is logged and 0.0 is cached, and the
		/// version is not tried again.
		/// </summary>
		private Version GetMerakVersion()
		{
			if (m_merakVersion == null)
			{
				try
				{
					string strVer = GetVersion();
					if (strVer == null)
						throw new Exception("Cannot read IceWarp version from registry.");
					Match match = Regex.Match(strVer, @"(\d+(?:\.\d+)+)");
					if (match == null || match.Captures.Count == 0)
						throw new Exception(string.Format("Wrong IceWarp version format in registry: {0}", strVer));
					m_merakVersion = new Version(match.Captures[0].Value);
				}
				catch (Exception e)
				{
					Logger.Exception(e);
					m_merakVersion = new Version(0, 0);
				}
			}
			return m_merakVersion;
		}

		private static string GetInstallDir()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_merakSettingsRegistryPath))
			{
				if (key != null)
					return (string)key.GetValue(@"InstallDir");
			}
			return null;
		}

		/// <summary>
		/// The result is cached per instance. The method tries two COM properties in order, and
		/// exceptions from them are ignored. If neither returns a value, it falls back to
		/// InstallDir plus "mail": "C:\Srv" becomes "C:\Srv\mail". An empty string from a property
		/// skips the later fallbacks and leads to the final exception.
		/// </summary>
		private string GetMailDir()
		{
			/* first try to get proper path */
			if (m_mailboxDir != null)
				return m_mailboxDir;
			string path = null;
			object objApi = System.Activator.CreateInstance(apiClass);
			try
			{
				path = apiClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, objApi, new object[] { "C_System_Storage_Dir_MailPath" }) as string;
			}
			catch (Exception e)
			{
				Logger.IgnoreException(e);
			}
			if (path == null)
			{
				try
				{
					path = apiClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, objApi, new object[] { "C_MailPath" }) as string;

				}
				catch (Exception e)
				{
					Logger.IgnoreException(e);
				}
			}
			if (path == null)
			{
				path = GetInstallDir();
				if (path == null || path == string.Empty || !Directory.Exists(path))
					throw new MailMigratorAccountException("Can not find mailbox path (IntstallDir) ");
				path = Path.Combine(path, "mail");
			}
			if (path == null || path == string.Empty)
				throw new MailMigratorAccountException("Can not find mailbox path ");
			m_mailboxDir = path;
			return m_mailboxDir;
		}

		/// <summary>
		/// Static and starting at 1, so generated names keep increasing across accounts and
		/// instances; it is never reset.
		/// </summary>
		private static int m_messageCount = 1;

		private string m_mailboxDir;

		/// <summary>
		/// True only when all three ProgIDs resolved and the registry holds a Version value. This
		/// requires that Start already ran and found a key.
		/// </summary>
		public bool IsInstalled()
		{
			try
			{
				if (apiClass == null || accountClass == null || domainClass == null)
					return false;
				return GetVersion() != null;
			}
			catch (Exception e)
			{
				Logger.Debug("MerakMailSrvProvider::Installed: {0}", e.Message);
			}
			return false;
		}

		public string GetShortTitle()
		{
			return "MerakMailServer";
		}

		public string GetVersion()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(s_merakSettingsRegistryPath))
			{
				if (key != null)
					return (string)key.GetValue(@"Version");
			}
			return null;
		}

		public string GetFullTitle()
		{
			return string.Format("{0} v.{1}", GetShortTitle(), GetVersion());
		}

		/// <summary>
		/// Creates a new domain COM object and returns it only if Open reports true; otherwise it
		/// returns null.
		/// </summary>
		protected object OpenDomain(string domainname)
		{
			object self = null;
			self = System.Activator.CreateInstance(domainClass);
			if ((bool)domainClass.InvokeMember("Open", BindingFlags.InvokeMethod, null, self, new object[] { domainname }) == false)
				self = null;
			return self;
		}

		/// <summary>
		/// Lookup order: if the domain opens, try the bare user name, then the full address. If the
		/// domain does not open, try an account object with the bare user name. If that fails, open
		/// each domain by index and try the user name in each until one succeeds. Returns null when
		/// nothing matches.
		/// </summary>
		protected object OpenAccount(MailAccount MailAccount)
		{
			object self = null;
			object objDomain = OpenDomain(MailAccount.DomainName);
			if (objDomain != null)
			{
				self = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, objDomain, new object[] { MailAccount.UserName });
				if (self == null)
					self = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, objDomain, new object[] { MailAccount.UserNameWithDomain });
			}
			else
			{
				bool found = true;
				self = System.Activator.CreateInstance(accountClass);
				if ((bool)accountClass.InvokeMember("Open", BindingFlags.InvokeMethod, null, self, new object[] { MailAccount.UserName }) == false)
				{
					found = false;
					self = null;
					object objApi = System.Activator.CreateInstance(apiClass);
					int nDomainCount = (int)apiClass.InvokeMember("GetDomainCount", BindingFlags.InvokeMethod, null, objApi, null);
					for (int i = 0; i < nDomainCount && !found; i++)
					{
						object oDomainName = apiClass.InvokeMember("GetDomain", BindingFlags.InvokeMethod, null, objApi, new object[] { i });
						if (oDomainName != null)
						{
							string DomainName = (string)oDomainName;
							objDomain = OpenDomain(DomainName);
							if (objDomain != null)
								self = domainClass.InvokeMember("OpenAccount", BindingFlags.InvokeMethod, null, objDomain, new object[] { MailAccount.UserName });
							if (self != null)
								found = true;
						}
					}
				}
				if (found == false)
					self = null;
			}
			return self;
		}

		private string GetMailAccountFolder(MailAccount MailAccount, out bool IsIMap)
		{
			IsIMap = false;
			string mailDir = GetMailDir();
			string path = string.Empty;
			object AccountObj = OpenAccount(MailAccount);
			if (AccountObj != null)
			{
				path = (string)accountClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, AccountObj, new object[] { "U_MailBoxPath" });
				int AccountType = (int)accountClass.InvokeMember("GetProperty", BindingFlags.InvokeMethod, null, AccountObj, new object[] { "U_AccountType" });
				IsIMap = ((AccountType == 2) || (AccountType == 1));
			}
			if (path == null || path == string.Empty)
				mailDir = null;
			else if (Path.IsPathRooted(path))
				mailDir = path;
			else
				mailDir = Path.Combine(mailDir, path);
			if (mailDir == null || mailDir == string.Empty)
				throw new MailMigratorAccountException(string.Format("Can not find mailbox path for account {0} on {1}", MailAccount.UserNameWithDomain, GetFullTitle()));
			return mailDir;
		}

		/// <summary>
		/// For non-IMAP accounts, every box maps to the account root. For IMAP, inbox maps to
		/// "inbox". Any other box first tries "~" plus its name: for "Sent", "&lt;root&gt;\~Sent"
		/// is used if it exists, otherwise "&lt;root&gt;\Sent". Spam and junk always get the tilde
		/// form. The chosen directory is created if missing.
		/// </summary>
		private string GetMailAccountBoxFolder(MailAccount MailAccount, string Box, out bool IsIMap)
		{
			bool isInbox = string.IsNullOrEmpty(Box) ? true : Box.Equals("inbox", StringComparison.OrdinalIgnoreCase);
			string path = GetMailAccountFolder(MailAccount, out IsIMap);
			if (IsIMap)
			{
				if (isInbox)
				{
					path = Path.Combine(path, "inbox");
				}
				else
				{
					string imapPath = GetBoxSubfolder(path, "~" + Box);
					// Spam box may be already created
					if (Directory.Exists(imapPath))
						return imapPath;
					else if (Box.Equals("spam", StringComparison.OrdinalIgnoreCase) || Box.Equals("junk", StringComparison.OrdinalIgnoreCase))
					{
						Directory.CreateDirectory(imapPath);
						return imapPath;
					}
					path = GetBoxSubfolder(path, Box);
				}
			}
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}

		private static string GetBoxSubfolder(string accountDir, string box)
		{
			string boxPath = Path.Combine(accountDir, box);
			string root = Path.GetFullPath(accountDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			if (!Path.GetFullPath(boxPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new MailMigratorAccountException(string.Format("Folder '{0}' lies outside the mailbox path {1}", box, accountDir));
			return boxPath;
		}

		/// <summary>
		/// Each line is split on commas. The first field, lowercased, is the key, and the third
		/// field, parsed as int, is the value. For example, "abc12,x,6" gives "abc12" mapped to 6.
		/// Lines with fewer than three fields are skipped, and the first occurrence of a key wins.
		/// A missing file gives an empty table, and a non-numeric value is skipped without logging.
		/// </summary>
		private Hashtable DoLoadImapFlags(string path)
		{
			Hashtable flags = new Hashtable();
			path = Path.Combine(path, "imapindex.dat");
			if (File.Exists(path))
			{
				try
				{
					using (StreamReader stream = new StreamReader(path))
					{
						for (string s; (s = stream.ReadLine()) != null; )
						{
							string[] m = s.Split(new char[] { ',' });
							if ((m.Length >= 3) && !flags.Contains(m[0].ToLower()))
							{
								try
								{
									flags.Add(m[0].ToLower(), int.Parse(m[2]));
								}
								catch (Exception e)
								{
									if (!(e is FormatException))
										Logger.Exception(e);
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					Logger.Exception(e);
				}
			}
			return flags;
		}

		/// <summary>
		/// Copies the index to ".new" and replaces the third field on lines whose first field is a
		/// key in the dictionary. Other lines are written back unchanged. The new file then
		/// replaces the original, and the finally block removes the ".old" copy and any leftover
		/// ".new".
		/// </summary>
		private void DoSaveImapFlags(string path, StringDictionary flags)
		{
			path = Path.Combine(path, "imapindex.dat");
			try
			{
				using (StreamReader reader = new StreamReader(path))
				{
					using (StreamWriter writer = new StreamWriter(path + ".new"))
					{
						for (string s; (s = reader.ReadLine()) != null; )
						{
							string[] m = s.Split(new char[] { ',' });
							if (m.Length >= 3)
							{
								string fn = m[0];
								if (flags.ContainsKey(fn))
								{
									IMAPFlags flag = IMAPFlagsUtils.FlagsFromString(flags[fn]);
									m[2] = MailMessageFlagsToInt(flag).ToString();
								}
								else
								{
									Logger.Debug("No message #{0} flags in cache", fn);
								}
							}
							s = string.Join(",", m);
							writer.WriteLine(s);
						}
					}
				}
				// A stale ".old" is removed first, because File.Move throws when the destination
				// already exists.
				if (File.Exists(path + ".old"))
					File.Delete(path + ".old");
				File.Move(path, path + ".old");
				File.Move(path + ".new", path);
			}
			catch (Exception e)
			{
				Logger.Exception(e);
			}
			finally
			{
				if (File.Exists(path + ".old"))
					File.Delete(path + ".old");
				if (File.Exists(path + ".new"))
					File.Delete(path + ".new");
			}
		}

		private void LoadAllImapFlags(MailAccount mailAccount, StringDictionary flags)
		{
			bool IsIMAP;
			string root = GetMailAccountFolder(mailAccount, out IsIMAP);
			if (Directory.Exists(root))
				LoadAllImapFlagsForDirectory(root, mailAccount, flags);
		}

		/// <summary>
		/// Recurses through every subfolder. When the same key appears in more than one index, the
		/// folder visited last wins.
		/// </summary>
		private void LoadAllImapFlagsForDirectory(string directory, MailAccount mailAccount, StringDictionary flags)
		{
			Hashtable subresult;
			// Load flags for directory files
			subresult = DoLoadImapFlags(directory);
			foreach (string key in subresult.Keys)
			{
				flags[key] = IMAPFlagsUtils.FlagsToString(MailMessageFlagsFromInt((int)subresult[key]));
			}
			// Recursive
			string[] dirs = Directory.GetDirectories(directory);
			foreach (string dir in dirs)
				LoadAllImapFlagsForDirectory(dir, mailAccount, flags);
		}

		/// <summary>
		/// imapPath is the folder's path relative to the account root. It is null at the root and
		/// the folder name one level down, and deeper names are joined on. For example, "~Sent\Old"
		/// is passed down for root\~Sent\Old. Flags are loaded from each folder's own index, and
		/// .tmp files are processed before .imap files.
		/// </summary>
		private void DoBackupMessagesDirectory(string root, string imapPath, ref int msgCount, ref int errCount, MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			Logger.Debug("Backup folder '{0}'", root);

			Hashtable imapFlags = DoLoadImapFlags(root);

			string[] files = Directory.GetFiles(root, "*.tmp");
			if (files.Length > 0)
			{
				DoBackupMessagesFiles(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, dumpWriter, excludeMessageIds);
			}
			files = Directory.GetFiles(root, "*.imap");
			if (files.Length > 0)
			{
				DoBackupMessagesFiles(files, imapPath, imapFlags, ref msgCount, ref errCount, MailAccount, dumpWriter, excludeMessageIds);
			}
			string[] dirs = Directory.GetDirectories(root);
			foreach (string dir in dirs)
			{
				if (imapPath == null)
					DoBackupMessagesDirectory(dir, Path.GetFileName(dir), ref msgCount, ref errCount, MailAccount, dumpWriter, excludeMessageIds);
				else
					DoBackupMessagesDirectory(dir, Path.Combine(imapPath, Path.GetFileName(dir)), ref msgCount, ref errCount, MailAccount, dumpWriter, excludeMessageIds);
			}
		}

		/// <summary>
		/// Maps index bits 0x02 through 0x80 to seven flags. Bit 0x01 and higher bits are dropped,
		/// so 0x07 gives Seen and Answered.
		/// </summary>
		private IMAPFlags MailMessageFlagsFromInt(int value)
		{
			IMAPFlags flags = IMAPFlags.None;
			if ((value & 0x00000002) != 0)
				flags |= IMAPFlags.Seen;
			if ((value & 0x00000004) != 0)
				flags |= IMAPFlags.Answered;
			if ((value & 0x00000008) != 0)
				flags |= IMAPFlags.Flagged;
			if ((value & 0x00000010) != 0)
				flags |= IMAPFlags.Draft;
			if ((value & 0x00000020) != 0)
				flags |= IMAPFlags.Deleted;
			if ((value & 0x00000040) != 0)
				flags |= IMAPFlags.MDNSent;
			if ((value & 0x00000080) != 0)
				flags |= IMAPFlags.Forwarded;
			return flags;
		}

		/// <summary>
		/// Inverse of MailMessageFlagsFromInt. Seen plus Answered gives 0x06, and IMAPFlags members
		/// outside the seven mapped ones add nothing.
		/// </summary>
		private int MailMessageFlagsToInt(IMAPFlags flags)
		{
			int value = 0;
			if ((flags & IMAPFlags.Seen) != 0)
				value |= 0x00000002;
			if ((flags & IMAPFlags.Answered) != 0)
				value |= 0x00000004;
			if ((flags & IMAPFlags.Flagged) != 0)
				value |= 0x00000008;
			if ((flags & IMAPFlags.Draft) != 0)
				value |= 0x00000010;
			if ((flags & IMAPFlags.Deleted) != 0)
				value |= 0x00000020;
			if ((flags & IMAPFlags.MDNSent) != 0)
				value |= 0x00000040;
			if ((flags & IMAPFlags.Forwarded) != 0)
				value |= 0x00000080;
			return value;
		}

		private void DoBackupMessagesFiles(string[] files, string imapPath, Hashtable imapFlags, ref int msgCount, ref int errCount, MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			foreach (string s in files)
			{
				if (File.Exists(s))
				{
					// Counted before the exclusion checks, so skipped messages are included in the
					// logged total. The count also serves as the message's ordinal in failure
					// logs.
					msgCount++;
					try
					{
						string msgId = MailMessageUtils.NormalizeFilename(s);
						// A message is skipped if either its normalized file name or the message
						// ID read from its content is already in the exclusion list.
						if (excludeMessageIds.ContainsId(msgId))
						{
							continue;
						}
						string normalizedMsgId = MailMessageUtils.GetNormalizedMessageIDFromFile(s);
						if (excludeMessageIds.ContainsId(normalizedMsgId))
						{
							continue;
						}

						using (FileStream file = new FileStream(s, FileMode.Open))
						{
							string boxname = "";
							// Only a leading "~" on the first path segment is removed, so
							// "~Sent\Old" becomes "Sent\Old".
							if (!string.IsNullOrEmpty(imapPath))
							{
								if (imapPath[0] == '~')
									boxname = imapPath.Substring(1);
								else
									boxname = imapPath;
							}
							// The index key is the lowercased name up to the first '-', so
							// "0001A2B3-00000000.imap" looks up "0001a2b3". A dash at position 0
							// leaves the name whole.
							string fn = Path.GetFileNameWithoutExtension(s).ToLower();
							int pos = fn.IndexOf('-');
							if (pos > 0)
								fn = fn.Substring(0, pos);
							IMAPFlags flags = IMAPFlags.None;
							if (imapFlags.ContainsKey(fn))
								flags = MailMessageFlagsFromInt((int)imapFlags[fn]);
							file.Position = 0;
							ArrayList bytes = new ArrayList(256);
							byte b = 0;
							while (file.Position < file.Length && (b = (byte)file.ReadByte()) != 10) { bytes.Add(b); }
							if (b == 10)
							{
								// Count - 1 drops the last byte before the LF, which is meant to
								// be a CR. For a line of "0000ab12\r" this gives "0000ab12", and
								// the loop below strips leading zeros to "ab12". An empty line
								// gives an empty string.
								string firstLineId = new string(Encoding.ASCII.GetChars((byte[])bytes.ToArray(typeof(byte)), 0, Math.Max(bytes.Count - 1, 0)));
								for (; firstLineId.StartsWith("0"); firstLineId = firstLineId.Substring(1, firstLineId.Length - 1)) ;
								if (firstLineId == string.Empty || !msgId.EndsWith(firstLineId.ToLower()))
									file.Position = 0;
							}
							dumpWriter.DumpFromFile(msgId, boxname, flags, s);
						}
					}
					catch (Exception e)
					{
						MailMigratorLogger.LogMessageBackupFailed(msgCount, MailAccount, e);
						errCount++;
					}
				}
			}
		}

		/// <summary>
		/// Reads the whole file and decodes it as ASCII, which turns bytes above 0x7F into '?'.
		/// </summary>
		private string GetMessageBody(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] bytes = new byte[stream.Length];
				stream.Read(bytes, 0, bytes.Length);
				stream.Close();
				return new string(Encoding.ASCII.GetChars(bytes));
			}
		}

		/// <summary>
		/// Left-pads with zeros to len; longer strings are returned unchanged. For example, ("1F",
		/// 5) gives "0001F".
		/// </summary>
		private string PadWithZeros(string s, int len)
		{
			for (; s.Length < len; s = '0' + s) { }
			return s;
		}

		/// <summary>
		/// Starts with today's local date as yyyyMMdd. IMAP names add the counter in hex, padded to
		/// 5 digits, plus "-00000000.imap": 31 gives "&lt;yyyyMMdd&gt;0001F-00000000.imap". Other
		/// names add 8 decimal digits plus ".tmp": "&lt;yyyyMMdd&gt;00000031.tmp". A counter past 5
		/// hex digits makes the name longer.
		/// </summary>
		private string GetMessageFileName(bool isImap)
		{
			string fileName = DateTime.Today.ToString("yyyyMMdd");
			if (isImap)
				fileName = fileName + PadWithZeros(m_messageCount.ToString("X"), 5) + "-00000000.imap";
			else
				fileName = fileName + PadWithZeros(m_messageCount.ToString(), 8) + ".tmp";
			return fileName;
		}

		/// <summary>
		/// Adds the normalized name of every .tmp and .imap file in the whole tree to the list.
		/// </summary>
		private void ListMessageIdsDirectory(string root, string imapPath, MessageIDList messageIds)
		{
			string[] files = Directory.GetFiles(root, "*.tmp");
			foreach (string s in files)
			{
				string msgId = MailMessageUtils.NormalizeFilename(s);
				messageIds.AddId(msgId);
			}
			files = Directory.GetFiles(root, "*.imap");
			foreach (string s in files)
			{
				string msgId = MailMessageUtils.NormalizeFilename(s);
				messageIds.AddId(msgId);
			}
			string[] dirs = Directory.GetDirectories(root);
			foreach (string dir in dirs)
			{
				if (imapPath == null)
					ListMessageIdsDirectory(dir, Path.GetFileName(dir), messageIds);
				else
					ListMessageIdsDirectory(dir, Path.Combine(imapPath, Path.GetFileName(dir)), messageIds);
			}
		}

		/// <summary>
		/// Set by Start to the first registry key found, and shared by all instances; it stays null
		/// if no key exists.
		/// </summary>
		private static string s_merakSettingsRegistryPath;

		/// <summary>
		/// Resolved from ProgIDs in Start; each is null when its ProgID is not registered.
		/// </summary>
		private Type apiClass, accountClass, domainClass;

		/// <summary>
		/// Static cache for GetMerakVersion, holding 0.0 after a failed read.
		/// </summary>
		private static Version m_merakVersion;
	}
}
