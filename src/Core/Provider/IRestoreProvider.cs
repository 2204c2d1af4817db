using System.Collections.Specialized;
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Provider
{
    public interface IRestoreProvider : IProvider
    {
        void DoRestoreMessage(MailAccount mailAccount, MailMessage mailMessage);

        /// <summary>
        /// Called once after all messages are restored; flags maps lower-case message IDs to flag
        /// strings.
        /// </summary>
        void RegisterRestoredMessages(MailAccount mailAccount, StringDictionary flags);

        /// <summary>
        /// Adds the IDs of the messages already in the account, as backup compares them.
        /// </summary>
        void ListMessageIds(MailAccount mailAccount, MessageIDList messageIds);
    }
}
