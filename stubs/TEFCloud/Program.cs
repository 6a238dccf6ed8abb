// Stands in for Credibanco's TEFCloud payment service: starts the SOAP endpoint (TefCloudServer)
// with one terminal's credentials and serves until the process is killed.
using System;
using System.Threading;

namespace TEFCloudStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int puerto))
            {
                Console.Error.WriteLine("usage: TEFCloudStub <port> <codigoUnico> <usuario> <password>");
                return 2;
            }
            TefCloudServer servidor = new TefCloudServer(args[1], args[2], args[3]);
            servidor.Start(puerto);
            Console.WriteLine("listening on " + servidor.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
