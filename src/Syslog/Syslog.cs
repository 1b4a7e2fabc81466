using System;
using System.Net.Sockets;
using System.Text;

namespace Syslog {
/// <summary>
/// Sends one syslog datagram over UDP (RFC 3164 style: "&lt;priority&gt;message", with
/// priority = facility * 8 + level) to the server named by Server and Port. A failure to send is
/// dropped, so logging never stops the caller.
/// </summary>
public class Syslog {
	public static string Server = "localhost";
	public static int Port = 514;

	public static void Send(string message) {
		Send(Facility.User, Level.Information, message);
	}

	public static void Send(Facility facility, Level level, string message) {
		try {
			byte[] datagram = Encoding.UTF8.GetBytes("<" + ((int)facility * 8 + (int)level) + ">" + message);
			using (UdpClient client = new UdpClient()) {
				client.Send(datagram, datagram.Length, Server, Port);
			}
		}
		catch (Exception) { }
	}
}

}
