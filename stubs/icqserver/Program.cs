// Local stand-in for the ICQ login/BOS servers, for testing callaNix on 127.0.0.1.
// Usage: mono IcqServer.exe [accounts-file] [port] [--no-ka-echo]
//   accounts-file  defaults to accounts.txt beside the executable; port defaults to 5190 (0 = any free port)
//   --no-ka-echo   do not answer keep-alive FLAPs (channel 5), to test the client's inactivity timeout
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace LocalIcq
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var pos = args.Where(a => !a.StartsWith("--")).ToArray();
            var file = pos.Length > 0 && pos[0] != "" ? pos[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            int port = 5190;
            if (pos.Length > 1 && !int.TryParse(pos[1], out port)) { Console.Error.WriteLine("bad port: " + pos[1]); return 1; }
            Accounts accounts;
            try { accounts = Accounts.Load(file); }
            catch (Exception e) when (e is IOException || e is FormatException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Console.Error.WriteLine("cannot read accounts: " + e.Message);
                return 1;
            }
            var server = new Server(accounts, port) { EchoKeepAlive = !args.Contains("--no-ka-echo") };
            server.Start();
            Console.WriteLine("ICQ test server on {0}, {1} accounts from {2}", server.Endpoint, accounts.ByUin.Count, file);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
