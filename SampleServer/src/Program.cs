/*
 * Builds a server from 5000, sets Secure before calling Start, then waits for a keypress.
 */
using System;
using EldaNix.Net.Server;

namespace Sample_Server
{
    class Program
    {
        static void Main(string[] args)
        {
            var server = new Server(5000);
            server.Secure = true;
            server.Start();

            Console.ReadKey(true);
        }
    }
}
