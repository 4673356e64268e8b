// Stand-in for the WCF application server that KNmIcsik talks to; the real one can't be had here.
// A console program that hosts AppServerWcf on net.tcp://localhost:{port}/ until its process ends.
using System;
using System.ServiceModel;
using System.Threading;
using KNmIcsikBD.ServiceReference;

namespace AppServer
{
    public static class Program
    {
        /// <summary>
        /// Opens the host on the port. Tests close it and call this again to drop a client's session.
        /// </summary>
        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(AppServerWcf));
            host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8523;
            Start(port);
            Console.WriteLine("Servidor de aplicaciones en net.tcp://localhost:" + port + "/ (Ctrl+C termina)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
