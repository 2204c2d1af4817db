/*
 * Finds the backup provider by trying each provider from ProviderFactory in order. Each one
 * receives the command-line parameters and is started, then it is kept if IsInstalled reports true
 * and shut down otherwise. When none is installed, the IMAP provider is used with the same
 * parameters, and IsApplicable always allows this detector.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
namespace MailMigrator.Detectors
{
    internal class ProbingBackupProviderDetector : BaseProviderDetector, IBackupProviderDetector
    {
        public ProbingBackupProviderDetector(CmdArgsParser argparser):base(argparser)
        {

        }

        public IBackupProvider Detect()
        {
            IBackupProvider[] providers = ProviderFactory.GetAllBackupProviders();
            foreach (IBackupProvider provider in providers)
            {
                SetProviderParameters(provider);
                // Start comes before IsInstalled, so the check runs on a started provider, and
                // Shutdown undoes the start for each one rejected.
                provider.Start();
                if (provider.IsInstalled())
                {
                    Logger.Debug("Detected backup provider by probing: {0}", provider.GetFullTitle());
                    return provider;
                }
                else
                {
                    provider.Shutdown();
                }
            }

            // If nothing is found, IMAP is used, with the command-line parameters.
            IBackupProvider fallback = ProviderFactory.Provider_IMAP;
            SetProviderParameters(fallback);
            fallback.Start();
            Logger.Debug("Use fallback backup provider: {0}", fallback.GetFullTitle());
            return fallback;
        }

        public bool IsApplicable()
        {
            return true;
        }
    }
}
