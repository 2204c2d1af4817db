/*
 * Adapts the shared COM-backed mail provider to servers whose major version is below 4, creating
 * its object from the "hCOM.BaseApp" ProgID. It accepts a version when the part before the first
 * dot parses below 4, and also when parsing fails. It restarts the service only when the reported
 * state is 4, and it calls Connect on the COM object before running the base database check.
 */
using System;
using System.Reflection;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Logging;
using MailMigrator.Providers.hMailBase;

namespace MailMigrator.Providers.hMail3
{	
	public class hMail3Provider : hMailProvider, IBackupProvider
	{
        public string GetProviderId()
        {
            return "hmail3";
        }

        public override string GetShortTitle()
        {
            return "hMail 3";
        }

        protected override string GetClassName()
        {
            return "hCOM.BaseApp";
        }
		
		protected override bool CheckVersion(string version)
		{
			const int hMailMajorVer = 4;
			bool result;
			int ver;
			try
			{
				ver = Convert.ToInt32(version.Split('.')[0]);
				Logger.Debug("hMail server major version: {0}", ver);
				// For example, "3.4.1" gives 3 and is accepted, while "4.0" gives 4 and is
				// rejected. A null or non-numeric string lands in the catch and is accepted.
				result = ver < hMailMajorVer;
			}
			catch (Exception ex)
			{
				Logger.Debug("Failed to detect version of hMail server. Version string: {0}", version);
				Logger.Exception(ex);
				result = true;
			}
			return result;
		}
		
		protected override void RestartService()
		{
			int state = (int)mailApp.GetType().InvokeMember("ServiceState",
				BindingFlags.GetProperty,
				null, mailApp, new object[] { 1 });

			if (state == 4)
			{
				mailApp.GetType().InvokeMember("Stop",
					BindingFlags.InvokeMethod,
					null, mailApp, new object[] { 1 });

				mailApp.GetType().InvokeMember("Start",
					BindingFlags.InvokeMethod,
					null, mailApp, new object[] { 1 });
			}
		}
		
		protected override void DoCheckDb()
		{
			// Connect runs before the base check reads Database and CurrentVersion, so a
			// connection failure surfaces through CheckDb as a connection exception.
			mailApp.GetType().InvokeMember("Connect",
					BindingFlags.InvokeMethod,
					null, mailApp, null);
			
			base.DoCheckDb();
		}
	}
}
