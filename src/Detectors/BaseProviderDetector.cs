/*
 * Shared base of the detectors; it holds the parsed command line and copies its options onto a
 * provider's parameters.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Utils;
namespace MailMigrator.Detectors
{
    internal class BaseProviderDetector
    {
        protected CmdArgsParser m_argParser;

        public BaseProviderDetector(CmdArgsParser argparser)
        {
            m_argParser = argparser;
        }

        protected void SetProviderParameters(IProvider provider)
        {
            ProviderParameters parameters = provider.GetParameters();
            foreach (string key in m_argParser.Names)
            {
                // Only options of the form --name count, and only names the provider declares are
                // set. For example, --host mail sets the parameter host to "mail", while an option
                // the provider does not declare is ignored.
                if (key.StartsWith("--"))
                {
                    string name = key.Substring(2);
                    if (parameters.HasParameter(name))
                    {
                        string value = m_argParser[key];
                        Logger.Debug("Provider parameter '{0}' has value '{1}'", name, value);
                        parameters.SetParameterValue(name, value);
                    }
                }
            }
        }
    }
}
