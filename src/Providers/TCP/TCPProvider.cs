/*
 * Manages a line-oriented TCP connection to a mail server and the backup workflow built on it,
 * with host, port and timeout kept as string parameters. Start launches a background probe that
 * opens its own short connection, reads the server's first line and decides whether the service is
 * installed; IsInstalled and GetVersion block until that probe ends. The main connection is opened
 * lazily through CheckConnected, and every send and read goes through it with debug logging.
 * TCPBackupProvider wraps message listing and reading in a login, then a logout, and sets the
 * current account only while one of those operations runs.
 */
using System;
using System.Threading;
using MailMigrator.Core.Entities;
using MailMigrator.Core.Provider;
using MailMigrator.Core.Exceptions;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Dumps;

namespace MailMigrator.Providers.TCP {

    /// <summary>
    /// Subclasses supply the protocol: GetShortTitle prefixes every traffic log line, and
    /// GetInstalled judges the greeting line read by the background probe.
    /// </summary>
    public abstract class TCPProvider : BaseProvider {

        /// <summary>
        /// Written only by the probe thread; it stays false if the probe fails or Start was never
        /// called.
        /// </summary>
        private bool m_installed;

        private Thread m_waitThread;

        private static String HOST_PARAMETER = "host";

        private static String PORT_PARAMETER = "port";

        private static String TIMEOUT_PARAMETER = "timeout";

        protected String m_VersionString;

        /// <summary>
        /// These three parameters are the only storage for ServerName, ServerPort and TimeOut, so
        /// the properties below read and write them as strings.
        /// </summary>
        private ProviderParameters m_parameters = new ProviderParameters(
                    new ProviderParameter[] {
                        new ProviderParameter( HOST_PARAMETER, "Host to connect to" ),
                        new ProviderParameter( PORT_PARAMETER, "TCP port to connect to" ),
                        new ProviderParameter( TIMEOUT_PARAMETER, "TCP timeout" )
                    }
                );

        private TCPClient m_tcpClient;
        #region abstract and virual

        public abstract String GetShortTitle();

        protected abstract Boolean GetInstalled(String ServerAnswer);

        #endregion;

        public TCPProvider( String ServerName, UInt16 ServerPort )
        {
            m_tcpClient = new TCPClient();
            this.ServerName = ServerName;
            this.ServerPort = ServerPort;
            // Stored as "60" in seconds, so the TimeOut getter returns 60000.
            this.TimeOut = 60;
        }

        #region BaseProvider Madness

        /// <summary>
        /// Joins the probe thread first, so the call blocks until the greeting has been read or the
        /// probe has failed.
        /// </summary>
        public Boolean IsInstalled() {
            WaitTryConnect();
            return m_installed;
        }

        public String GetVersion() {
            WaitTryConnect();
            return m_VersionString ?? DisplayTitle;
        }

        public String GetFullTitle() {
            return ServerName + ":" + ServerPort;
        }

        public String DisplayTitle {
            get {
                return ServerDescription;
            }
        }

        public override void Start() {
            // Only starts the probe on its own connection; the main connection is not opened here.
            TryConnect();
        }

        public override void Shutdown() {
            Disconnect();
        }

        public override ProviderParameters GetParameters() {
            return m_parameters;
        }

        #endregion

        #region Configuration

        public String ServerName {
            get {
                return m_parameters.GetParameterValue( HOST_PARAMETER );
            }
            set {
                m_parameters.SetParameterValue( HOST_PARAMETER, value );
            }
        }

        public UInt16 ServerPort {
            get {
                // Parsed on every read, so a value set through the parameters that is not a number
                // from 0 to 65535 makes this throw.
                return UInt16.Parse( m_parameters.GetParameterValue( PORT_PARAMETER ) );
            }
            set {
                m_parameters.SetParameterValue( PORT_PARAMETER, value.ToString() );
            }
        }

        public Int32 TimeOut {
            get {
                // The value is stored in seconds and returned multiplied by 1000.
                return Int32.Parse( m_parameters.GetParameterValue( TIMEOUT_PARAMETER ) ) * 1000;
            }
            set {
                // Values at or below 10 are raised to 10, so -5, 0 and 10 all store "10", which
                // reads back as 10000.
                if ( value <= 10 ) {
                    value = 10;
                }
                m_parameters.SetParameterValue( TIMEOUT_PARAMETER, value.ToString() );
            }
        }

        #endregion

        /// <summary>
        /// Does nothing when there is no live connection, so it can be called before each login and
        /// after each logout.
        /// </summary>
        protected void Disconnect() {
            if ( Connected ) {
                DoDisconnect();
            }
        }

        protected virtual void DoDisconnect() {
            LogDisconnect();
            m_tcpClient.Close();
        }

        protected Boolean Connected {
            get {
                return m_tcpClient != null && m_tcpClient.Connected;
            }
        }

        protected virtual void DoConnect() {
            LogConnectStarted();

            // Passes the millisecond value from the TimeOut getter to the client before
            // connecting.
            m_tcpClient.Timeout = TimeOut;

            m_tcpClient.Connect( ServerName, ServerPort );

            LogConnectFinished();
        }

        protected void Connect() {
            if ( Connected ) {
                return;
            }

            // Failures are only logged at debug level; callers find out through Connected, as
            // CheckConnected does.
            try {
                DoConnect();
            } catch ( Exception ex ) {
                Logger.Debug( "TCPMailClient::Connect: {0}", ex.ToString() );
            }

        }

        /// <summary>
        /// With Restore false, this only asserts an open connection; with Restore true, it tries
        /// one reconnect first. Either way a missing connection ends in
        /// MailMigratorConnectException naming host:port.
        /// </summary>
        protected void CheckConnected( Boolean Restore ) {
            if ( !Connected ) {
                if ( Restore ) {
                    Connect();
                }
            }
            if ( !Connected ) {
                throw new MailMigratorConnectException( String.Format( "Cannot connect to mail server {0}", GetFullTitle() ) );
            }
        }

        #region Auto Connect Option

        /// <summary>
        /// Uses a separate client with its own Timeout setting, so the probe never touches
        /// m_tcpClient. Any error, including a failed greeting read, is logged, and m_installed
        /// keeps its value.
        /// </summary>
        private void tryConnectproc() {
            try {
                TCPClient tcpClient = null;
                try {
                    tcpClient = new TCPClient();
                    tcpClient.Timeout = 0;
                    tcpClient.Connect( ServerName, ServerPort );
                    m_installed = GetInstalled( tcpClient.ReadLine() );
                } finally {
                    if ( tcpClient != null ) {
                        tcpClient.Close();
                    }
                }
            } catch ( Exception ex ) {
                Logger.Debug( "TCPMailSrvProvider::TryConnectproc: {0}", ex.Message );
            }
        }

        /// <summary>
        /// Each call replaces m_waitThread, so WaitTryConnect joins only the most recent probe.
        /// </summary>
        private void TryConnect() {
            m_waitThread = new Thread( new ThreadStart( tryConnectproc ) );
            m_waitThread.Start();
        }

        private void WaitTryConnect() {
            // With no probe started this returns at once and callers see the default values.
            if ( m_waitThread != null ) {
                m_waitThread.Join();
            }
        }

        #endregion

        #region Logging Data to server

        /// <summary>
        /// Logs DataToLog instead of Data, so a caller can send one line while writing different
        /// text to the debug log.
        /// </summary>
        protected void SendLineWithAlternativeLog( String Data, String DataToLog ) {
            Logger.Debug( "{0}: >>> {1}", GetShortTitle(), DataToLog );
            m_tcpClient.SendLine( Data );
        }

        protected void SendLine( String Data ) {
            SendLineWithAlternativeLog( Data, Data );
        }

        /// <summary>
        /// Raw bytes are logged only as a placeholder, never as their content.
        /// </summary>
        protected void SendBytes( Byte[] data ) {
            Logger.Debug( "{0}: >>> {1}", GetShortTitle(), "<<<binary data>>" );
            m_tcpClient.SendBytes( data );
        }

        protected String ReadLine() {
            String res = m_tcpClient.ReadLine();
            Logger.Debug( "{0}: <<< {1}", GetShortTitle(), res );
            return res;
        }
       
        /// <summary>
        /// The work is done by TCPClient; this only forwards the call to the main connection.
        /// </summary>
        protected void EmptyReciveBuffer() {
            m_tcpClient.EmptyReciveBuffer();
        }
       /// <summary>
       /// SkipCLRF is handed straight to the client; only a placeholder is logged, not the bytes
       /// read.
       /// </summary>
       protected Byte[] ReadByteLine( Boolean SkipCLRF ) {
            Logger.Debug( "IMAP: <<< {0}", "<<<binary data>>" );
            return m_tcpClient.ReadByteLine( SkipCLRF );
        }

        protected Boolean GetDataAvailable() {
            return m_tcpClient.GetDataAvailable();
        }

        #endregion

        #region Connection Log Handling

        protected void LogConnectStarted() {
            Logger.Info( "Attempting to connect to mail server {0}", ServerDescription );
        }

        protected void LogConnectFinished() {
            Logger.Info( "Connection to server {0} has been established", ServerDescription );
        }

        protected void LogDisconnect() {
            Logger.Info( "Disconnecting from server {0}.", ServerDescription );
        }

        private String ServerDescription {
            get {
                return ServerName + ":" + ServerPort;
            }
        }

        #endregion

    }


    public abstract partial class TCPBackupProvider : TCPProvider {

        /// <summary>
        /// Non-null only while DoBackupMessages or ListMessageIds runs after a successful login;
        /// LoginAccount exposes it for logging.
        /// </summary>
        private MailAccount m_loginAccount;

        /// <summary>
        /// The default of 1 means a single try with no delay.
        /// </summary>
        private Int32 m_maxLoginAttempts = 1;

        public TCPBackupProvider( String ServerName, UInt16 ServerPort )
                : base( ServerName, ServerPort ) {
        }

        public Int32 MaxLoginAttempts {
            set {
                m_maxLoginAttempts = value;
            }
        }

        #region protected 

        public void DoBackupMessages( MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds ) {
            // Login runs before the try block, so if it throws, the account is never set and no
            // logout is attempted.
            Login( MailAccount );
            try {
                m_loginAccount = MailAccount;
                try {
                    DoReadMessages( MailAccount, dumpWriter, excludeMessageIds );
                } finally {
                    // Logout runs even when reading throws, and the outer finally then clears the
                    // account, so the provider is not left logged in.
                    DoLogout();
                }
            } finally {
                m_loginAccount = null;
            }
        }

        public void ListMessageIds( MailAccount account, MessageIDList messageIDs ) {
            Login( account );
            try {
                m_loginAccount = account;
                try {
                    DoListMessagesIds( account, messageIDs );
                } finally {
                    DoLogout();
                }
            } finally {
                m_loginAccount = null;
            }
        }

        protected MailAccount LoginAccount {
            get {
                return m_loginAccount;
            }
        }

        #endregion

        protected void Login( MailAccount MailAccount ) {
            // Each attempt drops any connection first, so DoLogin always starts from a fresh
            // connect. With 3 attempts, failures at i=0 and i=1 each sleep one second, and a
            // failure at i=2 throws. With 0 or fewer attempts the loop never runs and no login
            // happens.
            for ( int i = 0; i < m_maxLoginAttempts; ++i ) {
                try {
                    Disconnect();
                    DoLogin( MailAccount );
                } catch ( Exception ex ) {
                    Logger.Exception( ex );
                    Logger.Debug( "Cannot conect to mail server {0}. Authentication for mailbox {1} failed. Reason: {2}", GetFullTitle(), MailAccount.UserNameWithDomain, ex.Message );
                    if ( i < m_maxLoginAttempts - 1 ) {
                        System.Threading.Thread.Sleep( 1000 );
                        continue;
                    } else {
                        // Connection failures are rethrown unchanged; any other last failure is
                        // wrapped as MailMigratorAccountException with the original attached.
                        if ( ex is MailMigratorConnectException ) {
                            throw;
                        }
                        throw new MailMigratorAccountException( String.Format( "Cannot conect to mail server {0}. Authentication for mailbox {1} failed. Reason: {2}", GetFullTitle(), MailAccount.UserNameWithDomain, ex.Message ), ex );
                    }
                }
                // Reached only when DoLogin returns without throwing.
                break;
            }
        }

        #region protected v2

        protected virtual void DoLogin( MailAccount MailAccount ) {
            // The base login only ensures a connection, reconnecting once if needed; subclasses
            // add the actual authentication.
            CheckConnected( true );
        }

        protected virtual void DoLogout() {
            Disconnect();
        }

        protected virtual void DoListMessagesIds( MailAccount account, MessageIDList messageIDs ) {
            Int32 count = 0;
            count = DoGetMessagesCount();

            // Messages are addressed by zero-based index up to the count; null ids are left out of
            // the list.
            for ( Int32 i = 0; i < count; ++i ) {
                String id = RetrieveMessageId( i, account );
                if ( id != null ) {
                    messageIDs.AddId( id );
                }
            }
        }

        protected virtual void DoReadMessages( MailAccount MailAccount, DumpWriter dumpWriter, MessageIDList excludeMessageIds ) {
            Int32 messagesTotalCount = 0;
            try {
                messagesTotalCount = DoGetMessagesCount();
            } catch ( Exception ex ) {
                Logger.Debug( "TCPMailSrvBackupProvider::DoGetMessagesCount: {0}", ex.ToString() );
                throw new MailMigratorAccountException( String.Format( "Error when getting message count for {0}", MailAccount.UserNameWithDomain ), ex );
            }

            MailMigratorLogger.LogMessageCount( messagesTotalCount, LoginAccount );

            int messagesCurrentIndex = 0;
            int numberOfFailedMessages = 0;

            // The index is advanced in both the success and the skip path, so each message is
            // tried exactly once.
            while ( messagesCurrentIndex < messagesTotalCount ) {
                try {
                    Logger.Debug( "Start read message number {0}", messagesCurrentIndex );
                    DoReadMessage( messagesCurrentIndex, MailAccount, dumpWriter, excludeMessageIds );
                    Logger.Debug( "End read message number {0}", messagesCurrentIndex.ToString() );
                    ++messagesCurrentIndex;

                } catch ( Exception ex ) {
                    MailMigratorLogger.LogMessageBackupFailed( messagesCurrentIndex, LoginAccount, ex );
                    // IsFatalConnectionException is true for everything except connect and timeout
                    // exceptions, so those two abort the whole read at once. An account exception
                    // stops the loop without counting a failure, and any other error counts one
                    // failure and moves on.
                    if ( !IsFatalConnectionException( ex ) ) {
                        throw;
                    }
                    if ( ex is MailMigratorAccountException ) {
                        break;
                    }
                    ++numberOfFailedMessages;
                    ++messagesCurrentIndex;
                    continue;
                }
            }

            // For example, 2 failures among 10 messages give "2 out of 10 messages have error",
            // raised only after every message has been tried.
            if ( numberOfFailedMessages > 0 ) {
                throw new MailMigratorException( String.Format(
                        "{0} out of {1} messages have error while reading messages from the mailbox {2} on mail server {3}.",
                        numberOfFailedMessages, messagesTotalCount, LoginAccount.UserName, this.GetFullTitle()
                    ) );
            }
        }

        protected Boolean IsFatalConnectionException( Exception e ) {
            // Returns false only for MailMigratorConnectException and
            // MailMigratorTimeOutException, including their subclasses.
            return !( e is MailMigratorConnectException || e is MailMigratorTimeOutException );
        }

        #endregion

    }
}
