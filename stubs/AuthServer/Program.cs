// A stand-in for the authentication server that SetCredentials logs in to, so that the program
// can run and be tested here. It serves AgentXML, SCImage, SCPinPad and DCMessage on 127.0.0.1.
using System;
using System.Threading;

namespace AuthServer
{
    /// <summary>
    /// Starts the stand-in: dotnet run --project stubs/AuthServer [port] [context] [secret]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8181;
            string context = args.Length > 1 ? args[1] : "sentry";
            string secret = args.Length > 2 ? args[2] : "agentsecret";
            new StandIn(port, context, secret).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/" + context + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
