using System;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Dumps;

namespace MailMigrator.Providers.TCP {

    public abstract partial class TCPBackupProvider {

        /// <summary>
        /// Number of messages in the current mailbox or folder.
        /// </summary>
        protected abstract Int32 DoGetMessagesCount();

        /// <summary>
        /// Reads message number MessageNumber (from 0) and writes it to the dump unless its ID is
        /// excluded.
        /// </summary>
        protected abstract void DoReadMessage( Int32 MessageNumber, MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds );

        /// <summary>
        /// The normalized ID of message number MessageNumber (from 0); null, so that the message is
        /// not listed, where the protocol gives none.
        /// </summary>
        protected virtual String RetrieveMessageId( Int32 MessageNumber, MailAccount MailAccount ) {
            return null;
        }
    }
}
