/*
 * Connects a client with Secure set to port 5000 on localhost, prints the server version string,
 * sends an OpenChat "help" message, then loops forever forwarding console input as OpenChat
 * messages.
 */
using System;
using EldaNix.Net;
using EldaNix.Net.Client;
using EldaNix.Net.Messaging;

namespace Sample_Client
{
    class Program
    {
        static void Main(string[] args)
        {
            Client client = new Client();
            client.Secure = true;
            client.Connect("localhost", 5000);        
          
            string s = client.DefaultHandler.ServerVersion(null);
            Console.WriteLine(s);

            client.Send(new Message() { Header = new Header() { MessageType = "OpenChat" }, Body = "help" });

            while (true)
            {
                string line = Console.ReadLine();

                // Only lines starting with "/" are sent; others are ignored.
                if (line.StartsWith("/"))
                {
                    // TrimStart removes every leading slash, so "//who" is sent as "who".
                    client.Send(new Message() { Header = new Header() { MessageType = "OpenChat" }, Body = line.TrimStart('/') });                    
                }
            }
        }
    }
}
