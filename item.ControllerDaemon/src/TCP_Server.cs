using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using item.Logger;

namespace item.ControllerDaemon
{
    /// <summary>
    /// Listening server that keeps its connected clients by id. The accept, receive and send callbacks
    /// on pool threads read and change them at the same time, so they are kept in a concurrent dictionary.
    /// </summary>
    public class TCP_Server
    {
        private Socket listener;

        private int m_Port = 0;
        /// <summary>
        /// The port on the server to listen on
        /// </summary>
        public int Port { get { return m_Port; } set { m_Port = value; } }

        private IPAddress m_IPAddress = IPAddress.Any;
        /// <summary>
        /// IP address to listen on and only accept connections from.
        /// </summary>
        public IPAddress IPAddress { get { return m_IPAddress; } set { m_IPAddress = value; } }

        private int m_MaxConn = 100;
        /// <summary>
        /// Maximum number of connects to allow, defaults to 100.
        /// </summary>
        public int MaxConnections { get { return m_MaxConn; } set { m_MaxConn = value; if (m_MaxConn < 1) m_MaxConn = 1; } }

        private bool m_AcceptEnabled = true;
        /// <summary>
        /// Disabling this effectively makes a read-only server, where no connections are accepted, but the server still acitive.
        /// </summary>
        public bool AcceptEnabled { get { return m_AcceptEnabled; } set { m_AcceptEnabled = value; } }

        /// <summary>
        /// Key is the socket id. Ids are the lowest free non-negative numbers, so ids are reused
        /// after a disconnect.
        /// </summary>
        ConcurrentDictionary<int, TCP_Client> clients = new ConcurrentDictionary<int, TCP_Client>();

        /// <summary>
        /// Gets the number of current connections
        /// </summary>
        public int CurrentConnections { get { return clients.Count; } } 


        /// <summary>
        /// Read a socket on the server.
        /// </summary>
        public event EventHandler<TCPReadMessageArgs> OnDataReceived;
        /// <summary>
        /// A socket on the server sent something.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnDataSent;
        /// <summary>
        /// A client connected.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnClientConnect;
        /// <summary>
        /// A client disconnected.
        /// </summary>
        public event EventHandler<TCPEventArgs> OnClientDisconnect;

        public event EventHandler<LogMessageEventArgs> OnLogMessage;

        /// <summary>
        /// Setup a listening server.
        /// </summary>
        /// <param name="_AcceptEnabled">Whether or not to accept new connections</param>
        /// <param name="_Port">Port to listen on</param>
        public TCP_Server(bool _AcceptEnabled, int _Port)
        {
            m_Port = _Port;
            m_AcceptEnabled = _AcceptEnabled;
        }

       
        /// <summary>
        /// Start the server
        /// </summary>
        public void StartServer()
        {
            try
            {
                if (m_Port < 1)
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = "[TCP Server] Invalid port", EventType = LogType.Error });
                    // The exception is caught below, logged again and rethrown, so an invalid port
                    // produces two log lines.
                    throw new Exception("[TCP Server] Invalid port.");
                }

                // The listener is created only once. StopServer sets it to null, so a restart
                // makes a new socket.
                if(listener == null)
                    listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);


                listener.Bind(new IPEndPoint(m_IPAddress, m_Port));
                listener.Listen(m_MaxConn);
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Listening for clients on port: {m_Port}", EventType = LogType.Info });
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Exception on opening: {ex.Message}", Exception = ex, EventType = LogType.Error });

                // Rethrowing with "throw ex" resets the exception's stack trace to this line.
                throw ex;
            }
        }

        /// <summary>
        /// Stop the server
        /// </summary>
        public void StopServer()
        {
            try
            {
                if(listener != null)
                {
                    // The listener is cleared before it is closed, so the accept callback that the
                    // close fires sees a null listener and stops, before the clients are dropped.
                    Socket closing = listener;
                    listener = null;
                    closing.Close();
                    Disconnect();

                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Stopped listening for clients.", EventType = LogType.Info });
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Exception on stopping: {ex.Message}", Exception = ex, EventType = LogType.Warning });

                throw ex;
            }
        }

        /// <summary>
        /// Returns true if the server has started listening
        /// </summary>
        public bool IsStarted
        {
            get
            {
                // With no listener, the server still counts as started while clients remain
                // connected.
                if ((listener == null && CurrentConnections == 0) || (listener != null && listener.IsBound == false))
                    return false;

                return true;
            }
        }

        /// <summary>
        /// This will disconnect a client.
        /// </summary>
        /// <param name="socket_id">The socket id to disconnect.</param>
        public void Disconnect(int socket_id)
        {
            try
            {
                // Ids at or above MaxConnections are ignored even if present. This can happen when
                // the limit was lowered after those clients connected.
                if (socket_id < m_MaxConn &&
                    clients.ContainsKey(socket_id) &&
                    clients[socket_id].IsConnected == true)
                {
                    clients[socket_id].Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Disconnect all connections
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // A snapshot is iterated because each client disconnect raises an event that
                // removes it from clients.
                foreach (TCP_Client c in clients.Values.ToArray())
                {
                    if (c.IsConnected == true)
                        c.Disconnect();
                }
                // The list is cleared in case a disconnect raised no removal event, for example
                // when a client's socket had already been dropped.
                clients.Clear();
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Upgrades the given SocketID to be a websocket connection
        /// </summary>
        /// <param name="SocketID">The SocketID to upgrade</param>
        public void UpgradeToWebSocket(int SocketID)
        {
            try
            {
                // A client that is no longer connected is left unchanged and no error is reported.
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    clients[SocketID].IsWebSocket = true;
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Removes the given SocketID from being a websocket connection
        /// </summary>
        /// <param name="SocketID">The SocketID to downgrade</param>
        public void DowngradeFromWebSocket(int SocketID)
        {
            try
            {
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    clients[SocketID].IsWebSocket = false;
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Queries if the given SocketID is a websocket connection
        /// </summary>
        /// <param name="SocketID">The SocketID to query</param>
        /// <returns></returns>
        public bool IsWebSocket(int SocketID)
        {
            try
            {
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    return clients[SocketID].IsWebSocket;
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
            // Also returned for an unknown id, an out-of-range id or a closed connection.
            return false;
        }


        /// <summary>
        /// Send raw data to all connected clients
        /// </summary>
        /// <param name="package"></param>
        public void SendDataToAll(byte[] package)
        {
            // A snapshot is iterated because a failed send disconnects the client and removes it
            // from clients during the loop.
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected == true)
                    c.Send(package);
            }
        }
        /// <summary>
        /// Send a string message to all connected clients
        /// </summary>
        /// <param name="Message"></param>
        public void SendDataToAll(string Message)
        {
            // Add a new line after the message is sent.
            byte[] msg = Encoding.ASCII.GetBytes(Message + "\r\n");
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected == true)
                    c.Send(msg);
            }
        }
        /// <summary>
        /// Send a string message to all connected clients, but with an alternative WebSocket frame
        /// </summary>
        /// <param name="PlainMessage">The normal message format</param>
        /// <param name="MaskedPackage">The masked or raw format</param>
        public void SendDataToAll(string PlainMessage, byte[] MaskedPackage)
        {
            // Add a new line after the message is sent.
            byte[] msg = Encoding.ASCII.GetBytes(PlainMessage + "\r\n");

            // Loop through all clients
            foreach (TCP_Client c in clients.Values.ToArray())
            {
                if (c.IsConnected == true)
                {
                    if (c.IsWebSocket)
                    {
                        c.Send(MaskedPackage);
                    }
                    else
                    { 
                        c.Send(msg);
                    }
                }
            }
        }



        /// <summary>
        /// Send a raw data package to a specific socket Id
        /// </summary>
        /// <param name="SocketID"></param>
        /// <param name="package"></param>
        public void SendData(int SocketID, byte[] package)
        {
            try
            {
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    clients[SocketID].Send(package);
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Send a string message to a specific socket Id
        /// </summary>
        /// <param name="SocketID"></param>
        /// <param name="Message"></param>
        public void SendData(int SocketID, string Message)
        {
            // Add a new line after the message is sent.
            byte[] msg = Encoding.ASCII.GetBytes(Message + "\r\n");
            try
            {
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    clients[SocketID].Send(msg);
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Send a string message to a specific socket Id, but with an alternative WebSocket frame
        /// </summary>
        /// <param name="SocketID">Target SocketID</param>
        /// <param name="PlainMessage">The normal message frame</param>
        /// <param name="MaskedPackage">The masked or raw frame</param>
        public void SendData(int SocketID, string PlainMessage, byte[] MaskedPackage)
        {
            // Add a new line after the message is sent.
            byte[] msg = Encoding.ASCII.GetBytes(PlainMessage + "\r\n");
            try
            {
                if (SocketID < m_MaxConn &&
                    clients.ContainsKey(SocketID) &&
                    clients[SocketID].IsConnected == true)
                {
                    if (clients[SocketID].IsWebSocket)
                    {
                        clients[SocketID].Send(MaskedPackage);
                    }
                    else
                    { 
                        clients[SocketID].Send(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
        }

        /// <summary>
        /// Forcibly disconnect a socket in the event of an error on accept.
        /// </summary>
        /// <param name="socket"></param>
        private void DisconnectSocket(Socket socket)
        {
            try
            {
                if (socket.Connected == false)
                    return;

                // Close the connection cleanly.
                socket.Shutdown(SocketShutdown.Both);
                // Critical code, prevents crashes
                System.Threading.Thread.Sleep(10);
                socket.Close();
            }
            catch(Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
            finally
            {
                // A socket that is no longer connected, or whose shutdown threw, is closed too.
                socket.Close();
            }
        }

        /// <summary>
        /// New connection recieved.
        /// </summary>
        /// <param name="ar"></param>
        private void AcceptCallback(IAsyncResult ar)
        {
            // After StopServer the closed listener fires this callback once more. The early return
            // keeps finally from re-arming the accept on a null listener.
            if (listener == null || listener.Handle.ToInt32() == -1) return;

            try
            {
                Socket client = listener.EndAccept(ar);
                
                // Remove previous IP connection
                foreach (TCP_Client itm in clients.Values)
                {
                    // Note: this does not check the client port, only the ip address
                    string addr = (itm.RemoteEndPoint as IPEndPoint).Address.ToString();
                    if (addr == (client.RemoteEndPoint as IPEndPoint).Address.ToString())
                    {
                        // This raises the disconnect event, which removes the entry from clients
                        // while the loop is running. The break right after stops the loop before
                        // the collection is used again.
                        itm.Disconnect();
                        break;
                    }
                }

                // The limit is checked after the same-address drop, so a reconnecting client frees
                // its own slot first.
                if (clients.Count < m_MaxConn)
                {
                    // Check if it's enabled to accept, perhaps we are in config or has some other logic block in place.
                    if (m_AcceptEnabled == false)
                    {
                        if (OnLogMessage != null)
                            OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Denied client connect: server does not accept at this time.", EventType = LogType.Warning });

                        // Disconnect the socket.
                        DisconnectSocket(client);
                        return;
                    }

                    // We need to generate an ID for the new client, luckily this can't go past 32 bit INT (2bls).. ever. Depening on orientation you might not get all the way there due to management overhead on the server.
                    for (int i = 0; i < int.MaxValue; i++)
                    {
                        if (!clients.ContainsKey(i))
                        {
                            try
                            {
                                // The TCP_Client starts receiving only after the handlers below
                                // are bound and OnClientConnect was raised.
                                clients.TryAdd(i, new TCP_Client(client, i));
                            }
                            catch (Exception ex)
                            {
                                client.Close();
                                // After StopServer the exception is swallowed, and the clients[i]
                                // lookup that follows then throws for the missing key. That is
                                // caught and logged by the outer catch.
                                if (listener != null)
                                    throw ex;
                            }

                            // Bind events to client.
                            clients[i].OnDataReceived += new EventHandler<TCPReadMessageArgs>(TCP_Server_OnReadSocket);
                            clients[i].OnDataSent += new EventHandler<TCPEventArgs>(TCP_Server_OnSentSocket);
                            // Disconnect == remove client.
                            clients[i].OnClientDisconnect += new EventHandler<TCPEventArgs>(TCP_Server_OnDisconnectSocket);

                            // Raise event.
                            if (OnClientConnect != null)
                                OnClientConnect(clients[i], new TCPEventArgs(null, i, clients[i].RemoteEndPoint));
                            clients[i].StartReceiving();

                            // Our job here is done.
                            break;
                        }
                    }
                }
                else // No more client accepts.
                {
                    if (OnLogMessage != null)
                        OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] Denied client connect: server full.", EventType = LogType.Warning });
                    // Disconnect the socket, so the peer is not left waiting.
                    DisconnectSocket(client);
                }
            }
            catch (Exception ex)
            {
                if (OnLogMessage != null)
                    OnLogMessage(this, new LogMessageEventArgs { Message = $"[TCP Server] {ex.Message}", Exception = ex, EventType = LogType.Error });
            }
            finally
            {
                // Start the next begin accept (since it's 1 time usage), unless StopServer has
                // cleared or closed the listener meanwhile.
                try
                {
                    listener?.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                }
                catch (ObjectDisposedException) { }
            }
        }


        /// <summary>
        /// Runs on the client's thread while that client's lock is held. A handler that calls back
        /// into the same client re-enters that lock.
        /// </summary>
        private void TCP_Server_OnDisconnectSocket(object sender, TCPEventArgs e)
        {
            // Remove the client from the list.
            if (clients.ContainsKey(e.SocketID))
            {
                clients.TryRemove(e.SocketID, out _);
            }

            // called to warn caller!
            if (OnClientDisconnect != null)
                OnClientDisconnect(sender, e);
        }

        private void TCP_Server_OnReadSocket(object sender, TCPReadMessageArgs e)
        {
            // we pass it up the axons!
            if (OnDataReceived != null)
                OnDataReceived(sender, e);
        }

        private void TCP_Server_OnSentSocket(object sender, TCPEventArgs e)
        {
            // we pass it up the axons!
            if (OnDataSent != null)
                OnDataSent(sender, e);
        }
    }
}
