using MailMigrator.Core.Dumps;
using MailMigrator.Core.Entities;

namespace MailMigrator.Core.Provider
{
    public interface IBackupProvider : IProvider
    {
        /// <summary>
        /// Writes every message of the account to the dump, except those in excludeMessageIds.
        /// </summary>
        void DoBackupMessages(MailAccount mailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds);
    }
}
