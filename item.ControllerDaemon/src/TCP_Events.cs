using System;
using System.Net;
using System.Net.Sockets;

using item.Logger;

namespace item.ControllerDaemon
{
    #region TCP Events.
    /// <summary>
    /// Event data for connect, disconnect and send notifications. Message is null for connect and
    /// disconnect; for sends it holds a byte-count text, for example "Sent: 12 bytes".
    /// </summary>
    public class TCPEventArgs : EventArgs
    {
        private EndPoint m_EndPoint;
        private string m_Data = "";
        private int m_Socket = 0;

        /// <summary>
        /// Create a generic TCP event args.
        /// </summary>
        /// <param name="message_data"></param>
        /// <param name="socket_id"></param>
        /// <param name="endpoint"></param>
        public TCPEventArgs(string message_data, int socket_id, EndPoint endpoint)
        {
            // The values are stored as given; null text and a null endpoint pass through
            // unchanged.
            m_Data = message_data;
            m_Socket = socket_id;
            m_EndPoint = endpoint;
        }

        /// <summary>
        /// Message passed.
        /// </summary>
        public string Message
        {
            get
            {
                return m_Data;
            }
        }

        /// <summary>
        /// SocketID that triggered the event.
        /// </summary>
        public int SocketID
        {
            get
            {
                return m_Socket;
            }
        }

        /// <summary>
        /// Returns the full remote ip and port of the system
        /// </summary>
        public EndPoint Endpoint
        {
            get
            {
                return m_EndPoint;
            }
        }
    }

    /// <summary>
    /// Event data for received bytes. Message is a fresh copy holding exactly the bytes of one
    /// read, so a single read may carry part of a message or several messages.
    /// </summary>
    public class TCPReadMessageArgs : EventArgs
    {
        private byte[] m_Data;
        private EndPoint m_EndPoint;
        private int m_Socket = 0;

        public TCPReadMessageArgs(byte[] message_data, int socket_id, EndPoint endpoint)
        {
            m_Data = message_data;
            m_Socket = socket_id;
            m_EndPoint = endpoint;
        }
        /// <summary>
        /// Data passed.
        /// </summary>
        public byte[] Message
        {
            get
            {
                return m_Data;
            }
        }

        /// <summary>
        /// SocketID that triggered the event.
        /// </summary>
        public int SocketID
        {
            get
            {
                return m_Socket;
            }
        }

        /// <summary>
        /// Returns the full remote ip and port of the system
        /// </summary>
        public EndPoint Endpoint
        {
            get
            {
                return m_EndPoint;
            }
        }
    }
    #endregion
}
