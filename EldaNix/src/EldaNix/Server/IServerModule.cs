/*
 * Contract for a per-client module that sends messages, handles incoming ones and can be kept
 * alive.
 */
using System;

namespace EldaNix.Server
{
    public interface IServerModule : IDisposable
    {
        void Send(string sMessage);
        void MessageHandler(string sMessage);
        bool IsAlive();
        void KeepAlive(int interval);
    }
}
