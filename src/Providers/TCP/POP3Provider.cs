/*
 * Backs up a mailbox over POP3 on top of TCPBackupProvider's line I/O. DoLogin reads the server
 * greeting, then sends USER and PASS. ReadAnswer checks each answer and throws
 * MailMigratorServerException on any reply not starting with "+OK". DoGetMessagesCount takes the
 * count from STAT. DoReadMessage fetches one message with RETR, strips dot-stuffing and hands the
 * bytes to the DumpWriter unless the message's ID is in the exclude list.
 */
using System;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;
using MailMigrator.Core.Logging;
using MailMigrator.Utils;
using MailMigrator.Core.Exceptions;

namespace MailMigrator.Providers.TCP
{
	/// <summary>
	/// Итерфейс для POP3 протокола
	/// </summary>
	public class POP3Provider : TCPBackupProvider, IBackupProvider
	{
		private const string A_OK = "+OK";

		public POP3Provider() : base(TCPClient.LOCAL_HOST, TCPClient.STDPORT_POP3)
		{
		}

		#region IProvider Members

		public string GetProviderId()
		{
			return "pop3";
		}

		public override string GetShortTitle()
		{
			return "POP3";
		}

		protected override bool GetInstalled(string ServerAnswer)
		{
			// A greeting such as "+OK POP3 ready" counts as installed and leaves "POP3 ready" as
			// the version string; any other first line means no POP3 server.
			if (ServerAnswer.StartsWith(A_OK))
			{
				m_VersionString = ServerAnswer.Substring(A_OK.Length, ServerAnswer.Length - A_OK.Length).Trim();
				return true;
			}
			else
				return false;
		}

		protected override void DoLogin(MailAccount MailAccount)
		{
			base.DoLogin (MailAccount);

			// The greeting must be consumed before USER is sent, or its "+OK" would be read as the
			// answer to USER.
			ReadAnswer(true, "Server helo failed");
			EmptyReciveBuffer();

			SendLine(String.Format("USER {0}", MailAccount.UserNameWithDomain));
			ReadAnswer(true, "User name failed");
			// The real PASS line is sent, while "PASS *****" is the text given for the log.
			SendLineWithAlternativeLog(String.Format("PASS {0}", MailAccount.UserPassword), "PASS *****");
			
			ReadAnswer(true, "Login failed");
		}

		protected override void DoLogout()
		{
			SendLine("QUIT");
			EmptyReciveBuffer();
			
			base.DoLogout ();
		}

		protected override int DoGetMessagesCount()
		{
			SendLine("STAT");
			
			// A STAT answer "+OK 3 1200" splits on spaces into {"+OK", "3", "1200"}, so ss[1] is
			// the message count 3; an answer without that field makes the index or Int32.Parse
			// throw.
			string[] ss = ParseAnswer(ReadAnswer(true, "Get message count failed"));
			
			return Int32.Parse(ss[1]);
		}

		protected override void DoReadMessage(int MessageNumber, MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds)
		{
			// POP3 numbers messages from 1 while MessageNumber is zero-based here, so index 0 asks
			// for RETR 1.
			SendLine(String.Format("RETR {0}", MessageNumber+1));

			/*Ответ сервера*/
			string[] ss = ParseAnswer(ReadAnswer(true, "Read message failed"));
			
			// -1 marks an unknown size. The RETR answer "+OK 1500 octets" gives 1500, but an
			// answer without a number leaves -1, and then every line is tested for the end marker.
			int serverMessageLen = -1;
			try
			{
				serverMessageLen = Int32.Parse(ss[1]);
			}
			catch(Exception e)
			{
				Logger.Debug("Get message length failed: {0}", e.Message);
			}
			int readMessageLen = 0;

			System.IO.MemoryStream ms = new System.IO.MemoryStream();

			while(true)
			{
				byte[] bb = ReadByteLine(false);

				// While fewer bytes than the announced size have arrived, a dot line is kept as
				// content, so only lines at or past that size are tested for the end marker. The
				// count adds each raw line's full length, stuffed dot included.
				if (serverMessageLen < 0 || readMessageLen >= serverMessageLen)
				{
					if (bb.Length == 3 && bb[0] == '.')
					{
						Logger.Debug("End row found.");
	
						ms.Position = 0;
						byte[] msgContent = ms.ToArray();
						string msgId = MailMigrator.Core.Entities.Utils.MailMessageUtils.GetNormalizedMessageID(msgContent);

						// An excluded message is still read to its end marker, so the next command
						// starts after it, but it is not dumped.
						if (excludeMessageIds.ContainsId(msgId))
							break;

						Logger.Debug("Dump message");
						dumpWriter.DumpFromContents(msgId, String.Empty, IMAPFlags.None, msgContent);
						Logger.Debug("Dump message Ok");
						break;
					}
				}			

				// A line that starts with '.' comes dot-stuffed: its first dot is dropped.
				int skip = (bb.Length > 0 && bb[0] == '.') ? 1 : 0;
				ms.Write(bb, skip, bb.Length - skip);
				readMessageLen += bb.Length;
			}//while

			Logger.Debug("Input message Len = {0}, internal count = {1}", serverMessageLen, readMessageLen);
		}

		private string ReadAnswer(bool Check, string InfoMsg)
		{
			string ServerAnswer = ReadLine();

			if (Check) 
				CheckAnswer(ServerAnswer, true, InfoMsg);

			return ServerAnswer;
		}

		private bool CheckAnswer(string ServerAnswer, bool RaiseError, string InfoMsg)
		{
			bool res = ServerAnswer.StartsWith(A_OK);
			if (!res)
			{
				if (RaiseError)
				{
					if (InfoMsg != null)
						ServerAnswer = String.Format("{0}. Server answer {1}", InfoMsg, ServerAnswer);

					throw new MailMigratorServerException(ServerAnswer);
				}
			}

			return res;
		}

		private string[] ParseAnswer(string SeverAnswer)
		{
			return SeverAnswer.Split(new char[]{' '});
		}
		#endregion
	}
}
