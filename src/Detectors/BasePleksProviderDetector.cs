using System;
using System.IO;
using MailMigrator.Core.Logging;
using MailMigrator.Utils;

namespace MailMigrator.Detectors
{
	/// <summary>
	/// Base class for Plesk mail detection provider
	/// </summary>
	abstract class BasePleksProviderDetector
	{
		/// <summary>
		/// Returns true if Plesk is installed and its mail provider DLL is set
		/// </summary>
		public bool IsApplicable()
		{
			// A null registry value counts as not installed.
			string providerDLL = GetMailProviderDLL();
			if (providerDLL == null)
			{
				Logger.Debug("Plesk is not installed on the server, or mail provider DLL is not set.");
				return false;
			}

			Logger.Debug("Plesk is installed on the server. Detect mail provider from registry.");
			return true;
		}

		/// <summary>
		/// Derives the lower-case file name of the registry value, e.g. a full path ending in
		/// "MailProvider.DLL" gives "mailprovider.dll". Callers should check IsApplicable first, as
		/// a null value would make ToLower throw.
		/// </summary>
		protected string GetMailProviderString()
		{
			var mailProviderDLL = GetMailProviderDLL();
			
			// Take the only file name of DLL - eleminate full path.
			mailProviderDLL = Path.GetFileName(mailProviderDLL).ToLower();

			Logger.Debug("Plesk mail provider DLL: {0}", mailProviderDLL);

			return mailProviderDLL;
		}

		/// <summary>
		/// The registry is read again on every call, not cached.
		/// </summary>
		private string GetMailProviderDLL()
		{
			return RegistryUtils.GetRegistryValue("SOFTWARE\\PLESK\\PSA Config\\Config", "MAIL_PROVIDERW_DLL");
		}
	}
}
