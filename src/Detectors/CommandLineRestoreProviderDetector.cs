/*
 * Builds the restore provider named by --provider, copies the matching command-line options into
 * its parameters and starts it; a name the factory does not know throws
 * CommandLineArgumentException.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
namespace MailMigrator.Detectors
{
    internal class CommandLineRestoreProviderDetector : BaseCommandLineProviderDetector, IRestoreProviderDetector
    {
        public CommandLineRestoreProviderDetector(CmdArgsParser argparser):base(argparser)
        {

        }

        public IRestoreProvider Detect()
        {
            string name = m_argParser["--provider"];
            IRestoreProvider provider = ProviderFactory.GetRestoreProviderById(name);
            if (provider == null) throw new CommandLineArgumentException("Invalid restore provider was specified");
            // Setting the parameters first means Start already sees the values given on the
            // command line.
            SetProviderParameters(provider);
            provider.Start();
            return provider;
        }
    }
}
