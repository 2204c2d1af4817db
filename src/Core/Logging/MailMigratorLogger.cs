/*
 * Wraps the shared Logger with fixed messages for backup and restore failures of single messages,
 * registration failures, message counts and duplicates. Each message names the mailbox by its
 * UserNameWithDomain. The failure methods first log the full exception, then a one-line error that
 * carries the exception's message.
 */
using System;
using System.Linq;
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Logging
{
    class MailMigratorLogger
    {
        public static void LogMessageBackupFailed(int messageNumber, MailAccount mailAccount, Exception exception)
        {
            Logger.Exception(exception);
            Logger.Error("Failed to backup message number {0} from mailbox {1}. Reason: {2}", messageNumber, mailAccount.UserNameWithDomain, exception.Message);
        }

        public static void LogMessageRestoreFailed(int messageNumber, MailAccount mailAccount, Exception exception)
        {
            Logger.Exception(exception);
            Logger.Error("Failed to restore message number {0} for mailbox {1}. Reason: {2}", messageNumber, mailAccount.UserNameWithDomain, exception.Message);
        }

        public static void LogMessageRegistrationFailed(MailAccount mailAccount, Exception exception)
        {
            Logger.Exception(exception);
            // The text warns that messages may be stored but not reachable over IMAP, or may be
            // missing their flags.
            Logger.Error("Failed to register restored messages for mailbox {0}. Possible impact: messages could be unavailable via IMAP, or IMAP flags could not be restored. Reason: {1}",
                                                                     mailAccount.UserNameWithDomain, exception.Message);
        }

        public static void LogMessageCount(int messageCount, MailAccount mailAccount)
        {
            Logger.Info("There are {0} messages in the mailbox {1}", messageCount, mailAccount.UserNameWithDomain);
        }

        public static void LogDuplicateMessage(MailMessage message, MailAccount mailAccount)
        {
            // Uses the message's UID as the ID in the text and logs at debug level.
            Logger.Debug("Message with ID='{0}' for account {1} already exists", message.UID, mailAccount.UserNameWithDomain);
        }
    }
}
