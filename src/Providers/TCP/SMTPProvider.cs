/*
 * Restores messages by sending each one over SMTP to the account's own address. DoRestoreMessage
 * first runs CheckAccount, which sends RSET on an open session, says HELO and sends VRFY for the
 * account. It then sends MAIL FROM with an address taken from the message's From header, followed
 * by RCPT TO, DATA and the body, ending with a lone dot. Every step reads one reply line through a
 * CheckAnswer overload that throws MailMigratorServerException unless the line starts with the
 * expected code. Where the full address is refused by VRFY or RCPT, the bare user name is tried
 * once.
 */
using System;
using System.Collections.Specialized;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Exceptions;
using MailMigrator.Utils;

namespace MailMigrator.Providers.TCP
{
	/// <summary>
	/// Итерфейс для SMTP протокола
	/// </summary>
	public class SMTPProvider : TCPProvider, IRestoreProvider
	{
		/// <summary>
		/// Reply codes are matched as prefixes of the reply line: 220 greeting, 354 ready for data,
		/// 250 done, and 252, 502, 551 as further answers VRFY may give.
		/// </summary>
		private const string A_220 = "220";
		private const string A_354 = "354";
		private const string A_250 = "250";
		private const string A_252 = "252";
		private const string A_502 = "502";
		private const string A_551 = "551";
		// The answers to VRFY that let the restore go on.
		private static readonly string[] A_VRFY_OK = { A_250, A_252, A_502, A_551 };

		public SMTPProvider() : base(TCPClient.LOCAL_HOST, TCPClient.STDPORT_SMTP)
		{
		}

		#region IProvider Members

		public string GetProviderId()
		{
			return "smtp";
		}

		public override string GetShortTitle()
		{
			return "SMTP";
		}

		#endregion

		#region IRestoreProvider Members

		public void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage)
		{
			// Every message starts with the account check, so each restore runs RSET, HELO and
			// VRFY again; a refused account ends in MailMigratorAccountException.
			if (!CheckAccount(mailAccount))
				throw new MailMigratorAccountException("CheckAccount failed");

			RFC822Reader msg = new RFC822Reader(mailMessage.BodyContent);

			Logger.Debug("Try get From");
			string from = msg.From;
			// posTo is searched after '<'; with no '<', fromPos is -1 and the search starts at
			// index 0.
			int fromPos = from.IndexOf('<');
			int posTo = from.IndexOf('>', fromPos + 1);
			// A plain address, with neither bracket, is kept as it is; words without brackets are
			// no address.
			if ((fromPos >= 0 && posTo < 0) || 
				(posTo > 0 && fromPos < 0) ||
				(fromPos < 0 && from.IndexOfAny(new char[] { ' ', '\t' }) >= 0))
			{
				from = String.Empty;
			}

			if (fromPos >= 0 && posTo > 0)
			{
				from = from.Substring(fromPos + 1, (posTo - fromPos) - 1);
			}

			if (from == String.Empty)
				from = mailAccount.UserNameWithDomain;

			// The address is always sent in angle brackets, whether it came from the header or
			// from the account.
			from = '<' + from + '>';

			string cmd = String.Format("MAIL FROM:{0}", from);
			Logger.Debug("Send From '{0}'", cmd);
			SendLine(cmd);
			CheckAnswer();
			Logger.Debug("From Ok");

			cmd = String.Format("RCPT TO:<{0}>", mailAccount.UserNameWithDomain);
			Logger.Debug("Rcpt with domain '{0}'", cmd);

			SendLine(cmd);

			// If RCPT with the full address is refused and the user name differs from it, RCPT is
			// sent again with the bare user name. A second refusal, or no different name to try,
			// throws MailMigratorAccountException carrying the server error.
			try
			{
				CheckAnswer();
			}
			catch(Exception e)
			{
				Logger.Debug("RCPT with domain failed: {0}", e.ToString());

				if(mailAccount.UserName != mailAccount.UserNameWithDomain)
				{
					cmd = String.Format("RCPT TO:<{0}>", mailAccount.UserName);
					Logger.Debug("Rcpt with UserName '{0}'", cmd);

					SendLine(cmd);

					try
					{
						CheckAnswer();
					}
					catch(Exception e2)
					{
						Logger.Debug("RCPT with UserName failed: {0}", e2.ToString());
						throw new MailMigratorAccountException("RCPT failed", e2);
					}		
				}
				else
				{
					throw new MailMigratorAccountException("RCPT failed", e);
				}

			}

			Logger.Debug("Rcpt Ok");
			Logger.Debug("Data ");
			SendLine("DATA");
			// DATA must be answered with 354 before any body byte is sent.
			CheckAnswer(A_354);
			Logger.Debug("Data Ok");
			
			Logger.Debug("Send body");
			// BeginRead returns the reader's position, which EndRead gets back in the finally
			// block even if sending fails.
			int txt_position = msg.BeginRead();

			try
			{
				byte[] bb;

				while ((bb = msg.ReadByteLine(true, false, false)) != null)
				{
					SendBytes(bb);
				}

			}
			finally
			{
				msg.EndRead(txt_position);
			}

			// The lone dot line ends the message body, and its 250 reply confirms that the server
			// took the message.
			SendLine(".");
			CheckAnswer();
			Logger.Debug("Send body Ok");			
		}

		public void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds)
		{
			//
			// For SMTP this funcion returns empty list
			//
		}

		public void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags)
		{
			//
			// For SMTP this funcion does nothing
			//
		}
		#endregion

		#region Private function

		 protected override bool GetInstalled(string ServerAnswer)
		{
			if (ServerAnswer.StartsWith(A_220))
			{
				m_VersionString = ServerAnswer.Substring(A_220.Length, ServerAnswer.Length - A_220.Length).Trim();
				return true;
			}
			else
				return false;
		}

		protected override void DoConnect()
		{
			base.DoConnect ();
			// The first line after connecting must be a 220 greeting, or connecting throws.
			CheckAnswer(A_220);
			EmptyReciveBuffer();
		}

		protected override void DoDisconnect()
		{
			Logger.Debug("Quit ");
			SendLine("QUIT");
			EmptyReciveBuffer();

			base.DoDisconnect ();
		}

		private void CheckAnswer()
		{
			CheckAnswer(A_250);
		}

		private void CheckAnswer(string waitanswer)
		{
			// Only one reply line is read, and the code is matched as a prefix, so "250 OK" passes
			// a 250 check.
			string answer = ReadLine();
			
			if (!answer.StartsWith(waitanswer))
			{
				throw new MailMigratorServerException("Error! Server answer " + answer);
			}
		}

		private void CheckAnswer(string[] waitanswer)
		{
			string answer = ReadLine();
			
			// The answer passes if it starts with any of the listed codes; if none matches, the
			// server's line is thrown.
			for(int i=0; i<waitanswer.Length;i++)
				if (answer.StartsWith(waitanswer[i]))
				{
					return;
				}

			throw new MailMigratorServerException("Error! Server answer " + answer);
		}

		private bool DoCheckAccount(MailAccount MailAccount)
		{
			string cmd;

			// An open session is cleared with RSET before the next message. If RSET fails, the
			// connection is dropped, and CheckConnected(true) follows in either case.
			if(Connected)
			{
				try
				{
					Logger.Debug("Reset");
					EmptyReciveBuffer();
					SendLine("RSET");
					CheckAnswer();
				}
				catch(Exception e)
				{
					Logger.Debug("Can not reset: {0}", e.ToString());
					Disconnect();
				}
			}

			CheckConnected(true);

			// HELO carries the local machine name as the client identity.
			cmd = String.Format("HELO {0}", Environment.MachineName);
			Logger.Debug("Say hello '{0}'", cmd);

			SendLine(cmd);
			CheckAnswer();
			EmptyReciveBuffer();
			Logger.Debug("Hello Ok");

			// A server that cannot verify (252) or does not take VRFY (502) leaves the check to RCPT.
			cmd = String.Format("VRFY {0}", MailAccount.UserNameWithDomain);
			Logger.Debug("Vrfy with domain '{0}'", cmd);

			SendLine(cmd);

			// As with RCPT, a refused VRFY of the full address is retried once with the bare user
			// name when that differs. A refusal with no retry left returns false instead of
			// throwing.
			try
			{
				CheckAnswer(A_VRFY_OK);
			}
			catch(Exception e)
			{
				Logger.Debug("Vrfy with domain failed: {0}", e.Message);

				if(MailAccount.UserName != MailAccount.UserNameWithDomain)
				{
					cmd = String.Format("VRFY {0}", MailAccount.UserName);
					Logger.Debug("Vrfy with UserName '{0}", cmd);

					SendLine(cmd);

					try
					{
						CheckAnswer(A_VRFY_OK);
					}
					catch(Exception e2)
					{
						Logger.Debug("Vrfy with UserName failed: {0}", e2.Message);
						return false;
					}								
				}
				else
				{
					return false;
				}
			}

			Logger.Debug("Vrfy ok");
			return true;
		}

		private bool CheckAccount(MailAccount MailAccount)
		{
			if (MailAccount == null)
				throw new ArgumentNullException("MailAccount");

			bool res;

			// Any exception from the check, network errors included, becomes false, so the caller
			// sees only pass or fail; the cause goes to the debug log.
			try
			{
				Logger.Debug("MailProvider::CheckAccount {0} on Provider {1}", MailAccount.UserNameWithDomain, GetFullTitle());
				res = DoCheckAccount(MailAccount);
			}
			catch(Exception e)
			{
				Logger.Debug("MailProvider::CheckAccount: {0}", e.ToString());
				res = false;
			}

			return res;
		}
		#endregion
	}
}
