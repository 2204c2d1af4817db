/*
 * Adapts the shared COM-backed mail provider to servers of major version 4 and above, and exposes
 * an administrator login and password as provider parameters. After the base creates the COM
 * object, it calls DoAfterSuccessInit, which authenticates with those credentials, and then the
 * database check, which here calls Connect before the base check. Both steps do nothing when the
 * password is empty. The data path starts from the base registry lookup. It is replaced by a
 * datafolder entry found after a [Directories] line in an ini file beside it, when that entry
 * names an existing directory.
 */
using System;
using System.IO;
using System.Reflection;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Provider;
using MailMigrator.Providers.hMailBase;

namespace MailMigrator.Providers.hMail4
{
	public class hMail4Provider : hMailProvider, IBackupProvider
	{
		private static string HMAIL_LOGIN_PARAMETER = "hmail-login";
		private static string HMAIL_PASSWORD_PARAMETER = "hmail-password";
		private const string STD_LOGIN = "Administrator";

		/// <summary>
		/// Both parameters live in this single instance, which GetParameters returns, so values set
		/// through LoginName and LoginPassword are the ones callers see there.
		/// </summary>
		private ProviderParameters m_parameters = new ProviderParameters(new ProviderParameter[] {
			new ProviderParameter( HMAIL_LOGIN_PARAMETER, "Administrator login of hMail server"), 
			new ProviderParameter( HMAIL_PASSWORD_PARAMETER, "Administrator password of hMail server")});

		public override ProviderParameters GetParameters()
		{
			return m_parameters;
		}

		public string LoginName
		{
			get
			{
				return m_parameters.GetParameterValue( HMAIL_LOGIN_PARAMETER );
			}
			set
			{
				m_parameters.SetParameterValue( HMAIL_LOGIN_PARAMETER, value );
			}
		}

		public string LoginPassword
		{
			get
			{
				return m_parameters.GetParameterValue( HMAIL_PASSWORD_PARAMETER );
			}
			set
			{
				m_parameters.SetParameterValue( HMAIL_PASSWORD_PARAMETER, value );
			}
		}

        protected override string GetClassName()
        {
            return "hMailServer.Application";
        }
		
        public string GetProviderId()
        {
            return "hmail4";
        }

        public override string GetShortTitle()
        {
            return "hMail 4 and later";
        }

		protected override bool CheckVersion(string version)
		{
			// Hmail4 provider supports hmailserver 4.x and higher
			const int hMailMajorVer = 4;
			bool result;
			int ver;
			try
			{
				ver = Convert.ToInt32(version.Split('.')[0]);
				Logger.Debug("hMail server major version: {0}", ver);
				// For the same version string, exactly one of the two CheckVersion overrides
				// returns true. "4.2" gives 4 and passes here, and an unparsable string falls into
				// the catch and is rejected.
				result = ver >= hMailMajorVer;
			}
			catch (Exception ex)
			{
				Logger.Debug("Failed to detect version of hMail server. Version string: {0}", version);
				Logger.Exception(ex);
				result = false;
			}
			return result;
		}

		protected override void DoCheckDb()
		{
			// Without a password, the object is not connected and the base check is skipped, so
			// CheckDb raises nothing in that case.
			if ( string.IsNullOrEmpty( LoginPassword ) ) return;
			
			mailApp.GetType().InvokeMember("Connect",
					BindingFlags.InvokeMethod,
					null, mailApp, null);
			
			base.DoCheckDb();
		}
		
		protected override void DoAfterSuccessInit()
		{
			// Authentication needs a password; with none, the object is used unauthenticated.
			if ( string.IsNullOrEmpty( LoginPassword ) ) return;
			
			try
			{
				// An empty login falls back to the Administrator account and is written back to
				// the parameters, so later reads of LoginName return it too.
				if ( string.IsNullOrEmpty( LoginName ) )
					LoginName = STD_LOGIN;
				
				Logger.Debug( "Authenticate settings for hMail 4: {0}: ***hidden***", LoginName );

				// Arguments go in the order login, then password. A null return is turned into an
				// exception, but the catch below logs it and lets initialization continue to the
				// database check.
				object auth = mailApp.GetType().InvokeMember( "Authenticate", 
				                                              BindingFlags.InvokeMethod,
				                                              null, 
				                                              mailApp,
				                                              new object[] { LoginName, LoginPassword } );
				
				if ( auth == null )
					throw new MailMigratorConnectException( "Authentication failed!" );
			}
			catch ( Exception ex )
			{
				// COM errors are logged by message only, at debug level. Any other exception,
				// including the failed-authentication one thrown above, goes to IgnoreException.
				if ( ex is System.Runtime.InteropServices.COMException )
					Logger.Debug( "hMail4srvprovider::authenticate: {0}",  ex.Message );
				else
					Logger.IgnoreException( ex );
			}
		}

		protected override string DoGetDataPath()
		{
			// The base result is the registry-derived Data folder. It is returned as is when the
			// ini lookup finds nothing or throws.
			string rDataPath = base.DoGetDataPath();
			
			try
			{
				// Next try to get path from ini file
				if ( rDataPath != null && Directory.Exists( rDataPath ) )
				{
					// The ini is looked for in a bin folder next to the data folder; for example,
					// C:\Server\Data gives C:\Server\bin\hMailServer.ini.
					string iniPath = Path.Combine( Path.GetDirectoryName( rDataPath ), @"bin\hMailServer.ini" );
					
					if ( File.Exists( iniPath ) )
					{
						bool foundDirectories = false;
						using ( StreamReader fs = new StreamReader( iniPath ) )
						{
							string line;
							while ( ( line = fs.ReadLine() ) != null )
							{
								// Lines are trimmed and lower-cased, so section and key matching
								// is case-insensitive and the returned path is lower-case as well.
								line = line.Trim().ToLower();
								
								// Once the [Directories] line is seen the flag is never reset, so
								// lines of any later section are checked too.
								if ( foundDirectories )
								{
									if ( !line.StartsWith("datafolder") )
										continue;
									
									int pos = line.IndexOf( '=' );
									// A line with no '=' or with '=' first is skipped. The value
									// after the first '=' is trimmed and returned only if that
									// directory exists; otherwise the scan moves on to the next
									// matching line.
									if ( pos <= 0 )
										continue;
									
									line = line.Substring( pos + 1 ).Trim();
									
									if ( !Directory.Exists( line ) )
										continue;

									Logger.Debug( "Read path from ini file '{0}'", line );
									
									return line;
								}
								else
								{
									if ( line.ToLower() == "[directories]" )
										foundDirectories = true; 
								}
								
							}
						}
					}
				}
			}
			catch ( Exception ex )
			{
				Logger.Exception( ex );
			}
			
			return rDataPath;
		}
		
		protected override void RestartService()
		{
			// Unlike the 3.x provider, the state comes from ServerState with no arguments, and
			// Stop and Start take no arguments either. Any other state leaves the server
			// untouched.
			int state = (int)mailApp.GetType().InvokeMember( "ServerState", 
															 BindingFlags.GetProperty,
															 null, 
															 mailApp, 
															 null );
			
			// HM_SERVER_STARTED = 3
			if ( state == 3 )
			{
				mailApp.GetType().InvokeMember( "Stop",
				                                BindingFlags.InvokeMethod,
				                                null, 
				                                mailApp, 
				                                null );
				
				mailApp.GetType().InvokeMember( "Start",
				                                BindingFlags.InvokeMethod, 
				                                null, 
				                                mailApp, 
				                                null );
			}
		}
	}
}
