/*
 * Builds the backup provider named by --provider, fills its parameters from the other options and
 * starts it; an unknown name throws CommandLineArgumentException.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
namespace MailMigrator.Detectors
{
    internal class CommandLineBackupProviderDetector : BaseCommandLineProviderDetector, IBackupProviderDetector
    {
        public CommandLineBackupProviderDetector(CmdArgsParser argparser):base(argparser)
        {

        }

        public IBackupProvider Detect()
        {
            string name = m_argParser["--provider"];
            IBackupProvider provider = ProviderFactory.GetBackupProviderById(name);
            if (provider == null) throw new CommandLineArgumentException("Invalid backup provider was specified");
            // Parameters are set before Start, so the provider starts with the command-line
            // values.
            SetProviderParameters(provider);
            provider.Start();
            return provider;
        }
    }
}
