using System;
using System.Net;
using EldaNix.Client;

namespace Client
{
    class Program
    {
        /// <summary>
        /// Entry point for the client for EldaNix.Net.
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // The instructions for creating the client
            Console.WriteLine("EldaNix.Net Client Test App");
            // Connects to a server on this machine at port 5000.
            ClientModule conn = new ClientModule();
            IPAddress ip = IPAddress.Parse("127.0.0.1");
            IPEndPoint ep = new IPEndPoint(ip, 5000);
            //Add this event, so that we can display the packets on screen.
            conn.OnDataReceived += client_OnDataReceived;
            
            // Create the connection and tell it to send us data
            conn.Connect(ep);

            Console.WriteLine("Type !q to quit.\r\n!commands for a list of commands.");
            // Set up the send-loop
            string line = string.Empty;

            // Loop until the user decides they have had enough
            while (line.ToUpper() != "!Q")
            {
                Console.Write("send: ");
                line = Console.ReadLine();

                // The quit command is matched case-insensitively and is never sent. The loop
                // condition then ends the loop.
                if (line.ToUpper() == "!Q")
                    continue;

                // Lines typed before the server's handshake arrives are dropped, because
                // ClientModule.Send sends nothing until then.
                conn.Send(line);
            }

            // End the connection
            conn.Disconnect();
            conn.Shutdown();
        }

        /// <summary>
        /// EventHandler that recieves the Client string data.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private static void client_OnDataReceived(object sender, string data)
        {
            Console.WriteLine("Recieving..");
            Console.WriteLine(data);
            // This handler runs on a socket thread while ReadLine may be waiting, so the prompt is
            // printed again after the received text.
            Console.Write("send: ");
        }
      
    }
}
