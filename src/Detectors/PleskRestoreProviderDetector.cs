/*
 * Chooses a restore provider from the mail provider string that GetMailProviderString returns,
 * configures it with SetProviderParameters and starts it. Matching is by case-sensitive prefix, so
 * "smartermail" followed by anything selects Provider_SmarterMail, while any value not starting
 * with one of the three prefixes throws with the string in the message.
 */
using System;
using Microsoft.Win32;
using MailMigrator.Providers;
using MailMigrator.Utils;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Logging;

namespace MailMigrator.Detectors
{
    class PleskRestoreProviderDetector : BasePleskProviderDetector, IRestoreProviderDetector
    {
        public PleskRestoreProviderDetector(CmdArgsParser argparser)
            : base(argparser)
        {
        }

        public IRestoreProvider Detect()
        {
            IRestoreProvider RestoreProvider = DetectProviderFromRegistry();
            RestoreProvider.Start();
            Core.Logging.Logger.Debug("Detected restore provider from Plesk: {0}", RestoreProvider.GetFullTitle());
            return RestoreProvider;
        }

        IRestoreProvider DetectProviderFromRegistry()
        {
            IRestoreProvider RestoreProvider = null;
            string mailProviderString = GetMailProviderString();
            if (mailProviderString.StartsWith("mailenable")) {
                RestoreProvider = ProviderFactory.Provider_MailEnable;
            } else if (mailProviderString.StartsWith("smartermail")) {
                RestoreProvider = ProviderFactory.Provider_SmarterMail;
            } else if (mailProviderString.StartsWith("merak")) {
                RestoreProvider = ProviderFactory.Provider_Merak;
            } else {
                throw new Exception("Mail restore is not implemented for Plesk mail provider " + mailProviderString);
            }
            // Parameters are set before Start, so the provider starts with them already in place.
            SetProviderParameters(RestoreProvider);
            RestoreProvider.Start();
            return RestoreProvider;
        }
    }
}
