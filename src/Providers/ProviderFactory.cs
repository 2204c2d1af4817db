/*
 * Creates one shared instance of each mail server provider and hands them out as arrays of the
 * backup-capable and the restore-capable ones. IMAP, MailEnable and Merak sit in both arrays as
 * the same object. A lookup by id walks the matching array in order and returns the first provider
 * whose GetProviderId equals the id.
 */
using System.Collections.Generic;
using MailMigrator.Core.Provider;
using MailMigrator.Providers.hMail3;
using MailMigrator.Providers.hMail4;
using MailMigrator.Providers.IMail;
using MailMigrator.Providers.MailEnable;
using MailMigrator.Providers.MDaemon;
using MailMigrator.Providers.Merak;
using MailMigrator.Providers.TCP;

namespace MailMigrator.Providers
{
    /// <summary>
    /// Holds the one instance of each provider. The server-specific providers come first in the
    /// lists, so probing prefers them over the generic protocol providers.
    /// </summary>
    public static class ProviderFactory
    {
        /// <summary>
        /// These objects are built once, when the class is first used. Every method below returns
        /// these same objects, so any state that a provider keeps is shared by all callers, and
        /// also by the SmarterMail and CommuniGate Pro aliases.
        /// </summary>
        public static readonly IMAPProvider Provider_IMAP = new IMAPProvider();
        public static readonly POP3Provider Provider_POP3 = new POP3Provider();
        public static readonly SMTPProvider Provider_SMTP = new SMTPProvider();
        public static readonly MailEnableProvider Provider_MailEnable = new MailEnableProvider();
        public static readonly MerakProvider Provider_Merak = new MerakProvider();
        public static readonly MDaemonProvider Provider_MDaemon = new MDaemonProvider();
        public static readonly hMail3Provider Provider_hMail3 = new hMail3Provider();
        public static readonly hMail4Provider Provider_hMail4 = new hMail4Provider();
        public static readonly IMailProvider Provider_IMail = new IMailProvider();

        // SmarterMail and CommuniGate Pro have no provider of their own: they are served over IMAP.
        public static readonly IMAPProvider Provider_SmarterMail = Provider_IMAP;
        public static readonly IMAPProvider Provider_CommuniGatePro = Provider_IMAP;

        public static IBackupProvider[] GetAllBackupProviders()
        {
            // Each call builds a fresh array, so a caller may reorder it without affecting the
            // next call. The order here is also the order that FindById searches.
            return new IBackupProvider[] {
                Provider_IMail, Provider_MailEnable, Provider_Merak, Provider_MDaemon, Provider_hMail3,
                Provider_hMail4, Provider_IMAP, Provider_POP3
            };
        }

        public static IRestoreProvider[] GetAllRestoreProviders()
        {
            // SMTP appears only here and POP3 only in the backup list. So "pop3" gives null from
            // GetRestoreProviderById, and "smtp" gives null from GetBackupProviderById.
            return new IRestoreProvider[] { Provider_MailEnable, Provider_Merak, Provider_IMAP, Provider_SMTP };
        }

        /// <summary>
        /// Returns null when no backup provider has this id.
        /// </summary>
        public static IBackupProvider GetBackupProviderById(string id)
        {
            return FindById(GetAllBackupProviders(), id);
        }

        public static IRestoreProvider GetRestoreProviderById(string id)
        {
            return FindById(GetAllRestoreProviders(), id);
        }

        private static T FindById<T>(IEnumerable<T> providers, string id) where T : class, IProvider
        {
            foreach (T provider in providers)
            {
                // String == is ordinal and case-sensitive, so an id that differs only in letter
                // case finds nothing. If two providers had the same id, the one earlier in the
                // array would win.
                if (provider.GetProviderId() == id)
                {
                    return provider;
                }
            }
            return null;
        }
    }
}
