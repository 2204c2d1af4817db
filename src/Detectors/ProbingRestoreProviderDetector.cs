/*
 * Finds the restore provider by probing each provider that ProviderFactory lists, in its order. A
 * provider receives the command-line options, is started, and is returned at once if it reports
 * itself installed, or shut down if not. With no match it falls back to Provider_IMAP, configured
 * the same way, and IsApplicable always holds.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
namespace MailMigrator.Detectors
{
    internal class ProbingRestoreProviderDetector : BaseProviderDetector, IRestoreProviderDetector
    {
        public ProbingRestoreProviderDetector(CmdArgsParser argparser):base(argparser)
        {

        }

        public IRestoreProvider Detect()
        {
            // The first installed provider wins, so the order of GetAllRestoreProviders decides
            // precedence.
            IRestoreProvider[] providers = ProviderFactory.GetAllRestoreProviders();
            foreach (IRestoreProvider provider in providers)
            {
                SetProviderParameters(provider);
                provider.Start();
                if (provider.IsInstalled())
                {
                    Logger.Debug("Detected restore provider by probing: {0}", provider.GetFullTitle());
                    return provider;
                }
                else
                {
                    provider.Shutdown();
                }
            }

            // Falls back to IMAP, with the command-line parameters.
            IRestoreProvider fallback = ProviderFactory.Provider_IMAP;
            SetProviderParameters(fallback);
            fallback.Start();
            Logger.Debug("Use fallback restore provider: {0}", fallback.GetFullTitle());
            return fallback;
        }

        public bool IsApplicable()
        {
            return true;
        }
    }
}
