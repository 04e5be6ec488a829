using System.Collections.Generic;

using item.ControllerCore;
using item.Logger;

namespace item.ControllerDaemon
{
    /// <summary>
    /// SocketInfo class
    /// </summary>
    public class SocketInfo
    {
        /// <summary>
        /// The unique socket id
        /// </summary>
        public int SocketID = 0;

        /// <summary>
        /// Has this connection been verified by a login
        /// </summary>
        public bool IsVerified = false;

        /// <summary>
        /// A dictionary of change events the client is subscribed to
        /// </summary>
        public Dictionary<ComObjectType, SubscriptionRequest> SubscribedComObjects = new Dictionary<ComObjectType, SubscriptionRequest>();

        /// <summary>
        /// The received text that does not end in a complete command line yet
        /// </summary>
        public string CommandBuild = "";
    }
}
