/*
 * Picks the backup provider that matches the control panel's configured mail provider DLL, fills
 * its parameters from the command line and starts it. DetectProviderFromRegistry maps the DLL file
 * name by prefix to one of the ProviderFactory instances and throws for a name it does not
 * recognize. For the hmail prefix it prefers Provider_hMail3 when that reports itself installed.
 * Otherwise it prepares Provider_hMail4 with administrator credentials read from the panel's
 * database through a command-line client.
 */
using MailMigrator.Core.Logging;
using MailMigrator.Core.Provider;
using MailMigrator.Providers;
using MailMigrator.Utils;
using System;
using System.Diagnostics;
namespace MailMigrator.Detectors
{
    internal class PleskBackupProviderDetector : BasePleskProviderDetector, IBackupProviderDetector
    {
        public PleskBackupProviderDetector(CmdArgsParser argparser)
            : base(argparser)
        {
        }

        public IBackupProvider Detect()
        {
            IBackupProvider result = DetectProviderFromRegistry();
            result.Start();
            Logger.Debug("Detected backup provider from Plesk: {0}", result.GetFullTitle());
            return result;
        }

        private IBackupProvider DetectProviderFromRegistry()
        {
            IBackupProvider result;

            var mailProviderDLL = GetMailProviderString();

            // Prefixes are tested in order and the first match wins; for example, "mdaemon.dll"
            // selects Provider_MDaemon.
            if (mailProviderDLL.StartsWith("mailenable"))
            {
                result = ProviderFactory.Provider_MailEnable;
            }
            else if (mailProviderDLL.StartsWith("smartermail"))
            {
                result = ProviderFactory.Provider_SmarterMail;
            }
            else if (mailProviderDLL.StartsWith("merak"))
            {
                result = ProviderFactory.Provider_Merak;
            }
            else if (mailProviderDLL.StartsWith("mdaemon"))
            {
                result = ProviderFactory.Provider_MDaemon;
            }
            else if (mailProviderDLL.StartsWith("hmail"))
            {
                // Credentials are fetched only when falling back to Provider_hMail4, before its
                // parameters are set and it is started.
                if (ProviderFactory.Provider_hMail3.IsInstalled())
                {
                    result = ProviderFactory.Provider_hMail3;
                }
                else
                {
                    SetCredentialsForHMail4();
                    result = ProviderFactory.Provider_hMail4;
                }
            }
            else if (mailProviderDLL.StartsWith("cgpprov"))
            {
                result = ProviderFactory.Provider_CommuniGatePro;
            }
            else
            {
                throw new Exception("Mail backup is not implemented for Plesk mail provider " + mailProviderDLL);
            }

            SetProviderParameters(result);
            result.Start();

            return result;
        }

        /// <summary>
        /// Sets the login on Provider_hMail4 from the output of the panel's database client, and it
        /// runs before that provider is started. If the panel root cannot be found or the output
        /// cannot be parsed, it only logs a warning and leaves the login unset.
        /// </summary>
        static void SetCredentialsForHMail4()
        {
            Logger.Debug("Detect hMail administrator's password");
            string pleskRoot = RegistryUtils.GetRegistryValue("SOFTWARE\\PLESK\\PSA Config\\Config", "PRODUCT_ROOT_D");
            if (pleskRoot != null)
            {
                Logger.Debug("Plesk root directory: {0}", pleskRoot);
            }
            else
            {
                Logger.Warning("Failed to detect Plesk root directory. Mail migrator will try to connect to hMail server without password, but very likey would fail");
                return;
            }
            Process readPasswordProcess = new Process();
            readPasswordProcess.StartInfo.UseShellExecute = false;
            readPasswordProcess.StartInfo.RedirectStandardOutput = true;
            // The panel root is joined as a plain prefix, so its registry value must end with a
            // backslash for the path to resolve.
            readPasswordProcess.StartInfo.FileName = string.Format("{0}admin\\bin\\dbclient.exe", pleskRoot);
            readPasswordProcess.StartInfo.Arguments = "--direct-sql --sql=\"SELECT val FROM misc WHERE param = 'hmail_password'\"";
            Logger.Debug("Execute command to get the password from Plesk database: \"{0}\" {1}", readPasswordProcess.StartInfo.FileName, readPasswordProcess.StartInfo.Arguments);
            readPasswordProcess.Start();
            // Standard output is read to the end before waiting for exit, so a full output pipe
            // cannot block the child process.
            string commandOutput = readPasswordProcess.StandardOutput.ReadToEnd();
            readPasswordProcess.WaitForExit();
            int pos = commandOutput.IndexOf("\r\n");
            if (pos == -1)
            {
                Logger.Warning("Invalid output of the command. Expected at least 2 lines (the first one is database table header, the second one is password). Mail migrator will try to connect to hMail server without password, but very likey would fail");
                return;
            }
            // The first line is the column header; everything after the first CRLF, trimmed, is
            // taken as the password, so "val\r\nabc\r\n" gives "abc".
            string hMailPassword = commandOutput.Substring(pos).Trim();
            Logger.Debug("Successfully detected administrator's password for hMail 4");
            ProviderFactory.Provider_hMail4.LoginName = "Administrator";
            ProviderFactory.Provider_hMail4.LoginPassword = hMailPassword;
        }               
    }
}
