using System;
using EldaNix.Server;

namespace Server
{
    class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("EldaNix.Net Server starting...");
            AsyncListener.StartListening(5000);

            // Reached only after StartListening returns; waits for a key before exiting.
            Console.Write("Press any key to continue . . . ");
            Console.ReadKey(true);
        }
    }
}
