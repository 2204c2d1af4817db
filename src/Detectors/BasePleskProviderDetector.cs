/*
 * Base for detectors that choose the provider from the control panel's settings in the registry.
 * IsApplicable is true when the panel's mail provider DLL value can be read. GetMailProviderString
 * then reduces that path to its lowercased file name so that subclasses can match it by prefix.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
using System;
using System.IO;
namespace MailMigrator.Detectors
{
    internal abstract class BasePleskProviderDetector : BaseProviderDetector
    {
        public BasePleskProviderDetector(CmdArgsParser argparser)
            : base(argparser)
        {
        }

        public bool IsApplicable()
        {
            string provider = GetMailProviderDLL();
            if (provider == null)
            {
                Logger.Debug("Plesk is not installed on the server, or mail provider DLL is not set.");
                return false;
            }
            else
            {
                Logger.Debug("Plesk is installed on the server. Detect mail provider from registry.");
                return true;
            }
        }

        protected string GetMailProviderString()
        {
            var mailProviderDLL = GetMailProviderDLL();
            // Only the file name is kept, so the install folder does not affect matching; for
            // example, "C:\Prov\MyMail.DLL" gives "mymail.dll".
            mailProviderDLL = Path.GetFileName(mailProviderDLL).ToLower();
            Logger.Debug("Plesk mail provider DLL: {0}", mailProviderDLL);
            return mailProviderDLL;
        }

        private string GetMailProviderDLL()
        {
            return RegistryUtils.GetRegistryValue("SOFTWARE\\PLESK\\PSA Config\\Config", "MAIL_PROVIDERW_DLL");
        }
    }
}
