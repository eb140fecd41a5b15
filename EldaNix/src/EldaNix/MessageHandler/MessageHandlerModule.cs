using System;
using EldaNix.Server;

namespace EldaNix.MessageHandler
{
    /// <summary>
    /// Base of the message handlers that a ServerModule hands its messages to.
    /// A handler answers through its Parent.
    /// </summary>
    public class MessageHandlerModule : IDisposable
    {
        public string moduleName = string.Empty;
        public string moduleType = string.Empty;
        /// <summary>
        /// Compared with a message header's MessageType to pick the handler.
        /// </summary>
        public string msgType = string.Empty;
        public ServerModule Parent = null;

        public virtual void HandleMessage(String message)
        {
        }

        public virtual void Dispose()
        {
            // A disposed handler has no Parent, so it can no longer send.
            Parent = null;
        }
    }
}
