/*
 * Checks that Syslog.Send puts a syslog priority and the text into one UDP datagram sent to the
 * configured server and port, using a listener on a free loopback port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace tools.Tests
{
    public class SyslogTests
    {
        [Fact]
        public void Send_puts_priority_and_text_in_one_datagram()
        {
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                listener.Client.ReceiveTimeout = 5000;
                Syslog.Syslog.Server = "localhost";
                Syslog.Syslog.Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;

                Syslog.Syslog.Send(Syslog.Facility.Mail, Syslog.Level.Error, "disk full");

                // Other tests running meanwhile log to the same place: pick this test's datagram.
                IPEndPoint from = null;
                string got;
                do got = Encoding.UTF8.GetString(listener.Receive(ref from)); while (!got.EndsWith("disk full"));
                // By the syslog rule priority = facility × 8 + severity, mail (2) and error (3)
                // give 19.
                Assert.Equal("<19>disk full", got);
            }
        }
    }
}
