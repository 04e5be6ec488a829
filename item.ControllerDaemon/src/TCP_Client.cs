using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using item.Logger;

namespace item.ControllerDaemon
{
    /// <summary>
    /// One connection, either accepted by TCP_Server or opened outward with Connect. SocketLock
    /// guards the socket; every public call, send callback and receive callback takes it.
    /// </summary>
    public class TCP_Client
    {
        private Socket m_SockClient = null;
        private int m_ID;
        private byte[] m_Buffer;

        public event EventHandler<TCPReadMessageArgs> OnDataReceived;
        public event EventHandler<TCPEventArgs> OnDataSent;
        public event EventHandler<TCPEventArgs> OnClientDisconnect;
        public event EventHandler<LogMessageEventArgs> OnLogMessage;

        /// <summary>
        /// Client ID.
        /// </summary>
        public int ID
        {
            get
            {
                return m_ID;
            }
        }

        /// <summary>
        /// Determine if a client is connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // The field is read once, since Disconnect may clear it on another thread.
                return m_SockClient?.Connected == true;
            }
        }

        /// <summary>
        /// Returns the remote endpoint if connected
        /// </summary>
        public EndPoint RemoteEndPoint
        {
            get
            {
                if (m_SockClient != null)
                    return m_SockClient.RemoteEndPoint;
                return null;
            }
        }

        /// <summary>
        /// Signals if this socket should be sent as raw or as websocket format
        /// </summary>
        public bool IsWebSocket { get; set; }


        private object SocketLock = new object();
        /// <summary>
        /// Creates a new TCP_Client server side.
        /// </summary>
        /// <param name="client">Client connecting.</param>
        /// <param name="id">Client ID.</param>
        public TCP_Client(Socket client, int id)
        {
            m_ID = id;
            // The receive buffer is sized to the socket's own receive buffer, so one read hands at
            // most that many bytes to OnDataReceived.
            m_Buffer = new byte[client.ReceiveBufferSize];

            // Receiving starts only with StartReceiving, once the owner has attached its handlers,
            // so no data is read before anyone listens.
            lock(SocketLock)
            {
                m_SockClient = client;
                m_SockClient.NoDelay = true;
            }
        }

        /// <summary>
        /// Posts the first receive of a server side client.
        /// </summary>
        public void StartReceiving()
        {
            lock(SocketLock)
            {
                m_SockClient.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), m_SockClient);
            }
        }

        /// <summary>
        /// Creates a new TCP_Client client side.
        /// </summary>
        /// <param name="id">Client ID.</param>
        public TCP_Client(int id)
        {
            m_SockClient = null;
            m_ID = id;
            // max tx+rx size.
            m_Buffer = new byte[65535];
        }

        /// <summary>
        /// Connect to a handler
        /// </summary>
        /// <param name="id">Socket ID</param>
        /// <param name="ip">Ip address</param>
        /// <param name="port">Port</param>
        public void Connect(int id, string ip, int port)
        {
            // The id is changed before connecting, so the connect log lines and every event after
            // this carry the new id.
            m_ID = id;
            Connect(ip, port);
        }
        /// <summary>
        /// Connect to a handler
        /// </summary>
        /// <param name="ip">Ip address</param>
        /// <param name="port">Port</param>
        public void Connect(string ip, int port)
        {
            lock(SocketLock)
            {
                // Reusing an instance drops the old socket silently first, so the owner gets no
                // OnClientDisconnect for the old connection.
                if (m_SockClient != null)
                    this.Disconnect(true);

                m_SockClient = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                m_Buffer = new byte[m_SockClient.ReceiveBufferSize];
                // A failed connect is only logged and not rethrown. The new unconnected socket
                // stays in m_SockClient, so IsConnected reports false and sends do nothing.
                try
                {
                    m_SockClient.Connect(ip, port);
                    m_SockClient.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), m_SockClient);


                    if(OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Client] Connected to server [{m_ID}]: {ip}:{port}", EventType = LogType.Info });
                }
                catch(Exception ex)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Client] Could not connect to server [{m_ID}]: {ex.Message}", Exception = ex, EventType = LogType.Error });
                }
            }
        }

        /// <summary>
        /// Disconnect from server.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(false);
        }

        /// <summary>
        /// Disconnect from server.
        /// </summary>
        /// <param name="silent">Do not trigger events if set</param>
        public void Disconnect(bool silent)
        {
            lock(SocketLock)
            {
                if (m_SockClient == null) return;

                // Create the event.
                TCPEventArgs connArgs = new TCPEventArgs(null, m_ID, m_SockClient.RemoteEndPoint);

                // Close the connection cleanly.
                try
                {
                    // A socket that is no longer Connected is not shut down, only closed below.
                    if (m_SockClient.Connected)
                    {
                        m_SockClient.Shutdown(SocketShutdown.Both);
                        // Critical code, prevents crashes
                        System.Threading.Thread.Sleep(10);
                        m_SockClient.Close();
                        if (OnLogMessage != null)
                            OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Client] Disconnected from server [{m_ID}]" });
                    }
                }
                catch (Exception) { }
                m_SockClient.Close();

                // The field is cleared even when shutting down threw. Later calls then return early,
                // which makes a second Disconnect a no-op that raises no event.
                m_SockClient = null;

                // Only run if not silent, this is signals a generic event.
                if (silent == false && OnClientDisconnect != null)
                {
                    OnClientDisconnect(this, connArgs);
                }
            }
        }

        /// <summary>
        /// Send a raw data package.
        /// </summary>
        /// <param name="value">byte array to send across as a package</param>
        public void Send(byte[] value)
        {
            // Only the start of the send happens under the lock. The byte count is reported later
            // on another thread through SendCallback.
            lock(SocketLock)
            {
                try
                {
                    // A null or closed socket makes this a silent no-op; nothing is queued and
                    // nothing is logged.
                    if (m_SockClient != null && m_SockClient.Connected)
                    {
                        m_SockClient.BeginSend(value, 0, value.Length, SocketFlags.None, new AsyncCallback(SendCallback), m_SockClient);
                    }
                }
                catch (SocketException) // They are no longer connected - not a fail
                {
                    this.Disconnect();
                }
                catch (Exception ex)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Client] Send failed on [{m_ID}]: {ex.Message}", Exception = ex, EventType = LogType.Error });
                    this.Disconnect();
                }
            }
        }

        /// <summary>
        /// Send a string message as a package.
        /// </summary>
        /// <param name="message">Message string to send.</param>
        public void Send(string message)
        {
            lock(SocketLock)
            {
                try
                {
                    if (m_SockClient != null && m_SockClient.Connected)
                    {
                        // ASCII encoding turns every non-ASCII character into '?'. Unlike the
                        // server's string sends, this overload adds no line ending.
                        byte[] value = Encoding.ASCII.GetBytes(message);
                        m_SockClient.BeginSend(value, 0, value.Length, SocketFlags.None, new AsyncCallback(SendCallback), m_SockClient);
                    }
                }
                catch (SocketException) // They are no longer connected - not a fail
                {
                    this.Disconnect();
                }
                catch (Exception ex)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Client] Send failed on [{m_ID}]: {ex.Message}", Exception = ex, EventType = LogType.Error });
                    this.Disconnect();
                }
            }
        }

        /// <summary>
        /// Ends a send, on a pool thread.
        /// </summary>
        /// <param name="iar"></param>
        private void SendCallback(IAsyncResult iar)
        {
            // This runs on a pool thread. Any failure ending the send, including a closed socket,
            // is treated as a lost connection.
            lock(SocketLock)
            {
                // Getting the socket object.
                try
                {
                    Socket remote = (Socket)iar.AsyncState;
                    int sent = remote.EndSend(iar);

                    // Raise the event.
                    if (OnDataSent != null)
                    {
                        OnDataSent(this, new TCPEventArgs("Sent: " + sent.ToString() + " bytes", m_ID, remote.RemoteEndPoint));
                    }
                }
                catch
                {
                    Disconnect();
                }
            }

        }
        
        /// <summary>
        /// Ends a receive, on a pool thread, and sets up the next one.
        /// </summary>
        /// <param name="ar"></param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            // The receive callback holds the lock while it raises OnDataReceived. A handler that
            // blocks therefore stalls sends and disconnects on this client.
            lock(SocketLock)
            {
                // Getting the socket object.
                Socket remote = (Socket)ar.AsyncState;
                // A receive of a socket that Connect has since replaced leaves the new one alone.
                if (remote != m_SockClient) return;
                try
                {
                    // Gets the amount of bytes recieved.
                    int recv = remote.EndReceive(ar);
                    // A zero-byte read means the peer closed its side, so the connection is closed
                    // and OnClientDisconnect raised.
                    if (recv == 0)
                    {
                        Disconnect();
                        return;
                    }
                    else
                    {
                        // Raise the event.
                        if (OnDataReceived != null)
                        {
                            // The payload is copied out because m_Buffer is reused by the next
                            // receive, which is posted right after the handler returns.
                            byte[] data = new byte[recv];
                            Buffer.BlockCopy(m_Buffer, 0, data, 0, recv);
                            OnDataReceived(this, new TCPReadMessageArgs(data, m_ID, remote.RemoteEndPoint));
                        }
                    }

                    // This is so that we keep accepting new data, always wait for more data.
                    remote.BeginReceive(m_Buffer, 0, m_Buffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), remote);
                }
                catch (Exception)
                {
                    // Unexpected exit, so disconnect.
                    Disconnect();
                }
            }
        }
    }
}
