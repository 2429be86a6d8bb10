// A small stand-in for Bullhorn's OAuth and REST servers, which can't be reached here.
// Usage: BullhornServer.exe PORT DATAFILE REFRESHTOKEN
using System;
using System.IO;
using System.Threading;

namespace BullhornServer
{
    public static class TProgram
    {
        public static void Main(string[] aArgs)
        {
            var server = new TBullhornServer(int.Parse(aArgs[0]), File.ReadAllText(aArgs[1]), aArgs[2]);
            server.Start();
            Console.WriteLine("Bullhorn stand-in listening on http://127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
