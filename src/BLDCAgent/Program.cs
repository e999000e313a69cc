/*
 * Sets up logging and serves on the port given as the first argument until a line arrives on
 * standard input, then stops the server.
 */
using System;
using BkLogger;

namespace BLDCAgent
{
    class Program
    {
        static void Main(string[] args)
        {
            new LogManager();

            BkFileServer server = new BkFileServer();
            server.Start(int.Parse(args[0]));

            Console.ReadLine();
            server.Stop();
        }
    }
}
