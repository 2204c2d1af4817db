#region Using Directives

using System;
using MailMigrator.Core.Logging;
using MailMigrator.Core.Exceptions;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Text;

#endregion

namespace MailMigrator.Providers.TCP {
    /// <summary>
    /// This class is a managed wrapper over the well-known TcpClient class.
    /// </summary>
    /// <remarks>
    /// <para>Functionality of the original TcpClient.GetStream is extended:</para>
    /// <list type="bulleted">
    /// <item>You can buffer incoming data and read from buffer when it needs.</item>
    /// <item>You can read data without removing from buffer.</item>
    /// </list>
    /// </remarks>
    public class TCPClient {
        /// <summary>
        /// The local host name.
        /// </summary>
        public const string LOCAL_HOST = "localhost";
        /// <summary>
        /// Standard POP3 port.
        /// </summary>
        public const ushort STDPORT_POP3 = 110;
        /// <summary>
        /// Standard IMAP port.
        /// </summary>
        public const ushort STDPORT_IMAP4 = 143;
        /// <summary>
        /// Standard SMTP port.
        /// </summary>
        public const ushort STDPORT_SMTP = 25;

        private MyTcpClient m_tcpClient = null;
        /// <summary>
        /// Holds received bytes not yet consumed. Valid data always starts at index 0, and
        /// m_bufferPosition is both its length and the next write offset.
        /// </summary>
        private byte[] m_buffer = null;
        private int m_bufferPosition = 0;
        /// <summary>
        /// Size of the receive buffer, which is allocated on the first read.
        /// </summary>
        private int m_reciveBufferSize = 1024;
        /// <summary>
        /// In milliseconds. Used as the socket send timeout and as the longest wait without
        /// incoming data.
        /// </summary>
        private int m_timeout = 60000;
        
        public TCPClient() {
        }
        
        /// <summary>
        /// Gets a value indicating whether the client is connected.
        /// </summary>
        public bool Connected {
            get {
                return m_tcpClient != null && m_tcpClient.Connected;
            }
        }
            
		/// <summary>
		/// Connects TCP client.
		/// </summary>
		/// <param name="HostName">Name of the host.</param>
		/// <param name="Port">The port.</param>
		public void Connect(string HostName, ushort Port) {
			DoConnect(HostName, Port);
		}

		/// <summary>
		/// Closes TCP connection.
		/// </summary>
		public void Close() {
			Disconnect();
		}
			
		/// <summary>
		/// Gets or sets the timeout for write and read operations.
		/// </summary>
		/// <value>The timeout value, in milliseconds.</value>
		/// <remarks>
		/// Default timeout is 60000 ms.
		/// </remarks>
		public int Timeout {
			get {
				return m_timeout;
			}
			set {
				// Values under 10000 ms are raised to 10000.
				if (value < 10000) {
					value = 10000;
				}
				m_timeout = value;
			}
		}
			
		/// <summary>
		/// Gets or sets size of the recive buffer.
		/// </summary>
		/// <value>The recive buffer size.</value>
		/// <exception cref="NotSupportedException">Buffer is not empty.</exception>
		/// <remarks>
		/// Should not be less than 512.
		/// Default is 1024.
		/// </remarks>
		public int ReciveBufferSize {
			get {
				return m_reciveBufferSize;
			}
			set {
				// The buffer is dropped and reallocated at the new size on the next read, so
				// unread bytes would be lost.
				if (m_bufferPosition > 0) {
					throw new NotSupportedException("Recive buffer is not empty!");
				}
				if (value < 512) {
					value = 512;
				}
				m_reciveBufferSize = value;
				m_buffer = null;
			}
		}
			
		/// <summary>
		/// Gets a value indicating whether unread data is available on the stream.
		/// </summary>
		/// <value><c>true</c> if unread data is available on the stream; otherwise, <c>false</c>.</value>
		public bool GetDataAvailable() {
			return this.Connected && m_tcpClient.GetStream().DataAvailable;
		}

        #region Class MyTcpClient
        /// <summary>
        /// Connected comes from the underlying Socket, which reports the state as of the last send
        /// or receive. A dropped peer may therefore still read as connected.
        /// </summary>
        class MyTcpClient : TcpClient {
            public new Socket Client {
                get {
                    return base.Client;
                }
            }
            public new bool Connected {
                get {
                    return Client.Connected;
                }
            }
        }
        #endregion

        #region Connection management
        #region Disconnect support code
        /// <summary>
        /// Disconnects this client.
        /// </summary>
        protected void Disconnect() {
            // Closes the socket itself, then the client. Bytes still in m_buffer are kept.
            if (m_tcpClient != null) {
                if (m_tcpClient.Client != null) {
                    m_tcpClient.Client.Close();
                }
                m_tcpClient.Close();
                m_tcpClient = null;
            }
        }
        #endregion

        #region Connect support code
        /// <summary>
        /// Connects TCP client.
        /// </summary>
        /// <param name="HostName">Name of the host.</param>
        /// <param name="Port">The port.</param>
        protected void DoConnect(string HostName, ushort Port) {
            // Any earlier connection is closed first.
            if (Connected) {
                Close();
            }
            try {
                m_tcpClient = new MyTcpClient();
                m_tcpClient.Connect(HostName, Port);
                // Only the send timeout is set, because reads wait through the polling in
                // ReadSocket instead.
                m_tcpClient.SendTimeout = Timeout;
            }
            catch (Exception e) {
                // A half-made client is closed, so m_tcpClient is null after a failed connect.
                if (m_tcpClient != null) {
                    m_tcpClient.Close();
                }
                m_tcpClient = null;
                throw new MailMigratorConnectException(
                    string.Format(
                        "Can not connect to {0}:{1}.", HostName, Port), e);
            }
        }
        #endregion

        /// <summary>
        /// Used to check sctate of the connection.
        /// If it is not connected to remote host, exception generates.
        /// </summary>
        /// <exception cref="NotSupportedException">Call Connect first.</exception>
        /// <exception cref="MailMigratorConnectException">Connestion lost.</exception>
        protected void CheckConnected() {
            if (m_tcpClient == null)
                throw new NotSupportedException("Call Connect first!");
            if (!Connected)
                throw new MailMigratorConnectException("Connestion lost");
        }

        #endregion
        #region Write members
        /// <summary>
        /// Writes line string to the network stream and add CRLF end of
        /// a string.
        /// </summary>
        /// <param name="Data">String that we will write.</param>
        /// <exception cref="NotSupportedException">Call Connect first.</exception>
        /// <exception cref="MailMigratorConnectException">Connestion lost.</exception>
        /// <exception cref="MailMigratorServerException">Error when writing data from TCP socket.</exception>
        public void SendLine(string Data) {
            // Non-ASCII text is encoded with Encoding.Default, which depends on the platform.
            byte[] data = Encoding.Default.GetBytes(Data);
            byte[] buffer = new byte[data.Length + CLRF.Length];
            Array.Copy(data, 0, buffer, 0, data.Length);
            Array.Copy(CLRF, 0, buffer, data.Length, CLRF.Length);
            SendBytes(buffer);
        }

        /// <summary>
        /// Sends CLRF (Carriage Return and Line Feed).
        /// </summary>
        public void SendCLRF() {
            SendBytes(CLRF);
        }

        /// <summary>
        /// Writes set of bytes to the network stream.
        /// </summary>
        /// <param name="data">Byte array that we will write.</param>
        /// <exception cref="NotSupportedException">Call Connect first.</exception>
        /// <exception cref="MailMigratorConnectException">Connestion lost.</exception>
        /// <exception cref="MailMigratorServerException">Error when writing data from TCP socket.</exception>
        public void SendBytes(byte[] data) {
            // Writes in pieces no larger than SendBufferSize. Every error except
            // MailMigratorServerException is wrapped in one.
            CheckConnected();
            try {
                int sended = 0;
                while (sended < data.Length) {
                    int sendChars = data.Length - sended;
                    if (sendChars > m_tcpClient.SendBufferSize) {
                        sendChars = m_tcpClient.SendBufferSize;
                    }
                    m_tcpClient.GetStream().Write(data, sended, sendChars);
                    sended += sendChars;
                }
            }
            catch (Exception e) {
                Logger.Debug("MigrTcpClient::SendBytes: {0}", e.ToString());
                if (e is MailMigratorServerException) {
                    throw;
                }
                else {
                    throw new MailMigratorServerException(
                        "Error when writing data to TCP socket", e);
                }
            }
        }
        #endregion

        #region Read members
        /// <summary>
        /// Blocks until data is full. A silent server ends it with the timeout from ReadSocket.
        /// </summary>
        public void ReadBytes(byte[] data) {
            int bufferPos = 0;
            int count = data.Length;
            while (count > 0) {
                int readChars = ReadBytes(data, bufferPos, count, false);
                bufferPos += readChars;
                count -= readChars;
            }
        }
        
        /// <summary>
        /// Reads set of bytes from network stream.
        /// </summary>
        /// <param name="data">byte array.</param>
        /// <param name="offset">Start offset of array element.</param>
        /// <param name="count">Max count of bytes that will be written toarray.</param>
        /// <returns>Actual count readed bytes.</returns>
        public int ReadBytes(byte[] data, int offset, int count, bool Peek) {
            // Null data consumes or peeks without copying, and data equal to m_buffer skips the
            // copy. A count of -1 returns what is buffered, or what one socket read brings when
            // the buffer is empty. Peek leaves the bytes in the buffer.
            int readed = 0;
            int cnt = count;
            // Any other negative count means all buffered bytes when data is null, or the rest of
            // data from offset.
            if (cnt < 0)
            {
            	if (data == null) {
            		cnt = m_bufferPosition;
            	}
            	else {
            		cnt = data.Length - offset;
            	}
            }
            // Buffered bytes are served before the socket is touched.
            if (m_bufferPosition > 0) {
            	int n = cnt;
            	if (m_bufferPosition < n) {
            		n = m_bufferPosition;
            	}
            	if(data != null && data != m_buffer) {
                	Array.Copy(m_buffer, 0, data, offset, n);
            	}
                cnt -= n;
                offset += n;
                readed += n;
                if (!Peek) {
                    m_bufferPosition -= n;
                    if (m_bufferPosition > 0) {
                        // Moves the unread rest to the front so it keeps starting at index 0.
                        Array.Copy(m_buffer, n, m_buffer, 0, m_bufferPosition);
                    }
                }
                if (count == -1 || cnt <= 0) return readed;
            }

            // rest is the number of bytes still missing, or -1 for a single read of whatever
            // arrives. For example, with 5 bytes buffered and count 8, 5 are copied above,
            // ReadSocket(3) fetches up to 3 more, and the call below copies them.
            int rest = count == -1 ? count : cnt;
            ReadSocket(rest);
            if (Peek) {
                // A peek left the buffer as it was, so it is read again from its start.
                return ReadBytes(data, offset - readed, count, Peek);
            }

            int r = ReadBytes(data, offset, rest, Peek);
            if (r < 0) {
            	r = 0;
            }
            readed += r;

            return readed;
        }
        
        #region ReadBytes support
        /// <summary>
        /// Reads set of bytes from network stream and stores it into buffer.
        /// </summary>
        /// <param name="count">Max count of bytes that wiil be write to
        /// buffer.</param>
        protected void ReadSocket(int count) {
            // Polls DataAvailable every 100 ms and throws a timeout once more than Timeout ms pass
            // with no bytes. Each read that brings bytes restarts the count. With count -1 it
            // returns after the first read.
            CheckConnected();
            try {
                if (m_buffer == null) { 
                    m_buffer = new byte[m_reciveBufferSize];
                }

                int maxReadChars = count;
                // Never reads past the free space left in m_buffer.
                if (maxReadChars == -1 || maxReadChars > m_buffer.Length - m_bufferPosition) {
                    maxReadChars = m_buffer.Length - m_bufferPosition;
                }
                int totalTimeout = 0;
                while (true) {
                    while (!m_tcpClient.GetStream().DataAvailable) {
                        if (totalTimeout > Timeout)
                            throw new MailMigratorTimeOutException
                                ("Server response timeout exceeded.");
                        Thread.Sleep(100);
                        totalTimeout += 100;
                    }
                    
                	int actualReaded = m_tcpClient.GetStream().Read(
                		m_buffer,
                		m_bufferPosition,
                		maxReadChars);
                    maxReadChars -= actualReaded;
                    m_bufferPosition += actualReaded;
                    if (count == -1 || maxReadChars <= 0) return;
                    
                    if (actualReaded > 0) {
                        totalTimeout = 0;
                    }
                }
            }
            catch (Exception e) {
                Logger.Debug("MigrTcpClient::ReadSocket: {0}", e.ToString());
                // Timeout and server exceptions pass through, and any other is wrapped as a server
                // exception.
                if ((e is MailMigratorTimeOutException) ||
                    (e is MailMigratorServerException)) {
                    throw;
                }
                else {
                    throw new MailMigratorServerException
                        ("Error when reading data from TCP socket", e);
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads bytes form the buffer until last bytes is #13#10.
        /// </summary>
        /// <param name="SkipCLRF">Indicates that last bytes (#13#10)
        /// will be excluded from returned are.
        /// </param>
        /// <returns>Byte array from the buffer.</returns>
        public byte[] ReadByteLine(bool SkipCLRF) {
            // Peeks at all buffered bytes, appends them to ms and searches ms for CRLF, so a CRLF
            // split between two reads is still found. Without one, the chunk is consumed and the
            // next is awaited.
            MemoryStream ms = new MemoryStream();
            byte[] res = new byte[0];
            while (true) {
                int readed = ReadBytes(null, 0, -1, true);

                ms.Write(m_buffer, 0, readed);
                int pos_end = -1;
                // GetBuffer avoids a copy, and only the first ms.Length bytes are valid.
                byte[] buf = ms.GetBuffer();
                for (int i = 0; i < ms.Length - 1; i++) {
                    if (buf[i] == CLRF[0] && buf[i + 1] == CLRF[1]) {
                        pos_end = i; break;
                    }
                }

                if (pos_end >= 0) {
                    // Consumes only through the CRLF, leaving the next line buffered. Bytes from
                    // earlier chunks were already consumed. For example, with 10 earlier bytes and
                    // the CRLF at 14, this consumes 14 + 2 - 10 = 6 bytes of the 20 peeked.
                    ReadBytes(null, 0, pos_end + 2 - ((int)ms.Length - readed), false);
                    if (!SkipCLRF) pos_end += 2;
                    res = new byte[pos_end];
                    ms.Position = 0;
                    ms.Read(res, 0, res.Length);
                    break;
                }
                ReadBytes(null, 0, readed, false);
            }

            return res;
        }

        /// <summary>
        /// This function quickly reads string until #13#10.
        /// </summary>
        /// <returns>String until #13#10.</returns>
        public string ReadLine() {
            // Bytes outside ASCII become '?'.
            byte[] data = ReadByteLine(true);
            return new String(Encoding.ASCII.GetChars(data));
        }

        /// <summary>
        /// Delete all data in the buffer.
        /// </summary>
        public void EmptyReciveBuffer() {
        	// Drops buffered bytes, then whatever has already arrived on the socket. Data arriving
        	// later is not removed.
        	m_bufferPosition = 0;
        	// Check that we have start connection 
            if (!Connected) {
                return;
            }
            while (m_tcpClient.GetStream().DataAvailable) {
            	Logger.Debug("Empty socket buffer start");
                // Each pass reads one chunk into m_buffer and consumes it without copying.
                ReadBytes(m_buffer, 0, -1, false);
                Logger.Debug("Empty socket buffer end");
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// CR LF, the line terminator this class writes and searches for.
        /// </summary>
        private static byte[] CLRF = new byte[] { 0x0D, 0x0A };
        #endregion
    }
}
