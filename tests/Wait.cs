using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace tools.Tests
{
    static class Wait
    {
        /// <summary>Polls the condition every 100 ms for up to the given seconds.</summary>
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            for (int i = 0; i < seconds * 10; i++) { if (condition()) return true; Thread.Sleep(100); }
            return condition();
        }

        /// <summary>A TCP port of this machine that nothing listens on now.</summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
