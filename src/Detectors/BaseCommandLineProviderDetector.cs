/*
 * Base for detectors that take the provider from the command line; they apply only when a
 * --provider argument was given.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
    internal abstract class BaseCommandLineProviderDetector : BaseProviderDetector
    {
        public BaseCommandLineProviderDetector(CmdArgsParser argparser)
            : base(argparser)
        {
            
        }

        public bool IsApplicable()
        {
            return m_argParser.Contains("--provider");
        }
    }
}
