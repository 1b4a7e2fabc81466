// Stand-in for a phone exchange's manager interface. The exchange is a host program that is not
// on these machines, so this small TCP server plays it for AMConsole: it speaks the same
// "Key: value" lines (CRLF, a packet closed by an empty line), holds a list of peers given to it,
// answers Login, Sippeers, ExtensionState, Originate and Hangup, and raises the call events.
// It is not an exchange: no calls, no dial plan, one context.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class AmiServer : IDisposable
    {
        public class Peer
        {
            public long Number;
            public string IPaddress;
            public bool Reachable;
            /// <summary>Extension state number: 0 idle, 1 in use, 4 unavailable, 8 ringing, 16 on hold.</summary>
            public int Status;
        }

        class Call { public Peer Caller, Callee; public string CallerChannel, CalleeChannel; }

        public string Username = "admin";
        public string Secret = "secret";
        /// <summary>Every packet received, as its text.</summary>
        public readonly List<string> Received = new List<string>();

        readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<Peer> m_peers;
        readonly List<Call> m_calls = new List<Call>();
        readonly List<Stream> m_sessions = new List<Stream>();
        int m_channelCounter;

        public AmiServer(IEnumerable<Peer> peers)
        {
            m_peers = new List<Peer>(peers);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

        public Peer Find(long number) { lock (m_peers) return m_peers.Find(p => p.Number == number); }

        public void Dispose()
        {
            m_listener.Stop();
            lock (m_sessions) foreach (Stream s in m_sessions) s.Close();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            lock (m_sessions) m_sessions.Add(stream);
            bool authenticated = false;
            try
            {
                Write(stream, "Asterisk Call Manager/1.1\r\n");
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                Dictionary<string, string> packet = new Dictionary<string, string>();
                StringBuilder text = new StringBuilder();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 0)
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0) packet[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                        text.Append(line + "\r\n");
                        continue;
                    }
                    if (packet.Count == 0) continue;
                    lock (Received) Received.Add(text.ToString());
                    Handle(stream, packet, ref authenticated);
                    packet = new Dictionary<string, string>();
                    text.Clear();
                }
            }
            catch (Exception) { }
            lock (m_sessions) m_sessions.Remove(stream);
            client.Close();
        }

        static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            lock (stream) stream.Write(data, 0, data.Length);
        }

        static string Packet(params string[] lines) { return string.Join("\r\n", lines) + "\r\n\r\n"; }

        /// <summary>Events go to every session, as the exchange sends them.</summary>
        public void Raise(params string[] lines)
        {
            // Here events go to every open session, whether it has logged in or not and with no
            // event filter. Asterisk sends events only to authenticated sessions whose permissions
            // and event mask allow them.
            lock (m_sessions) foreach (Stream s in m_sessions) { try { Write(s, Packet(lines)); } catch (Exception) { } }
        }

        static string Get(Dictionary<string, string> packet, string key)
        {
            string value;
            return packet.TryGetValue(key, out value) ? value : string.Empty;
        }

        static long Number(string text)
        {
            text = text.Substring(text.LastIndexOf('/') + 1);
            int end = text.IndexOfAny(new[] { '-', '@' });
            long n;
            return long.TryParse(end > 0 ? text.Substring(0, end) : text, out n) ? n : -1;
        }

        void Handle(Stream stream, Dictionary<string, string> packet, ref bool authenticated)
        {
            // None of these answers carries the ActionID of the action, unlike Asterisk, which
            // echoes a given ActionID in its response.
            string action = Get(packet, "Action");
            if (action.Equals("Login", StringComparison.OrdinalIgnoreCase))
            {
                authenticated = Get(packet, "Username") == Username && Get(packet, "Secret") == Secret;
                if (!authenticated) Thread.Sleep(1000);   // an exchange slows down failed logins
                Write(stream, Packet(authenticated ? "Response: Success" : "Response: Error",
                    authenticated ? "Message: Authentication accepted" : "Message: Authentication failed"));
                return;
            }
            if (!authenticated)
            {
                Write(stream, Packet("Response: Error", "Message: Permission denied"));
                return;
            }
            switch (action.ToLowerInvariant())
            {
                case "sippeers":
                    Write(stream, Packet("Response: Success", "Message: Peer status list will follow"));
                    List<Peer> peers;
                    lock (m_peers) peers = new List<Peer>(m_peers);
                    foreach (Peer p in peers)
                        Write(stream, Packet("Event: PeerEntry", "Channeltype: SIP", "ObjectName: " + p.Number,
                            "IPaddress: " + p.IPaddress, "Status: " + (p.Reachable ? "OK (5 ms)" : "UNREACHABLE")));
                    Write(stream, Packet("Event: PeerlistComplete", "ListItems: " + peers.Count));
                    break;
                case "extensionstate":
                    Peer peer = Find(Number(Get(packet, "Exten")));
                    Write(stream, Packet("Response: Success", "Message: Extension Status", "Exten: " + Get(packet, "Exten"),
                        "Context: default", "Status: " + (peer == null ? -1 : peer.Status)));
                    break;
                case "originate":
                    Originate(stream, Find(Number(Get(packet, "Channel"))), Find(Number(Get(packet, "Exten"))));
                    break;
                case "hangup":
                    Hangup(stream, Get(packet, "Channel"));
                    break;
                default:
                    Write(stream, Packet("Response: Error", "Message: Invalid/unknown command"));
                    break;
            }
        }

        string NextChannel(string prefix)
        {
            return prefix + "-" + Interlocked.Increment(ref m_channelCounter).ToString("x8");
        }

        void Originate(Stream stream, Peer caller, Peer callee)
        {
            if (caller == null || callee == null || !caller.Reachable || !callee.Reachable || caller.Status != 0 || callee.Status != 0)
            {
                Write(stream, Packet("Response: Error", "Message: Originate failed"));
                return;
            }
            Call call = new Call { Caller = caller, Callee = callee };
            call.CallerChannel = NextChannel("SIP/" + caller.Number);
            call.CalleeChannel = NextChannel("SIP/" + callee.Number);
            lock (m_calls) m_calls.Add(call);
            Write(stream, Packet("Response: Success", "Message: Originate successfully queued"));

            caller.Status = callee.Status = 8;
            Raise("Event: Newchannel", "Channel: " + call.CallerChannel, "State: Down", "CallerIDNum: " + caller.Number);
            Raise("Event: Dial", "Source: " + NextChannel("Local/" + callee.Number + "@default") + ";2",
                "Destination: " + call.CalleeChannel, "CallerID: " + caller.Number);
            caller.Status = callee.Status = 1;
            Raise("Event: Link", "Channel1: " + call.CallerChannel, "Channel2: " + call.CalleeChannel,
                "CallerID1: " + caller.Number, "CallerID2: " + callee.Number);
            Raise("Event: Newstate", "Channel: " + call.CalleeChannel, "State: Up", "CallerID: " + callee.Number);
            Raise("Event: Newstate", "Channel: " + call.CallerChannel, "State: Up", "CallerID: " + caller.Number);
        }

        void Hangup(Stream stream, string channel)
        {
            Call call;
            lock (m_calls)
            {
                // Here a call matches when a channel name starts with the given text, so "SIP/202"
                // finds "SIP/202-00000002". Asterisk's Hangup wants the exact channel name, or a
                // /regex/.
                call = m_calls.Find(c => c.CallerChannel.StartsWith(channel) || c.CalleeChannel.StartsWith(channel));
                if (call != null) m_calls.Remove(call);
            }
            if (call == null)
            {
                Write(stream, Packet("Response: Error", "Message: No such channel"));
                return;
            }
            Write(stream, Packet("Response: Success", "Message: Channel Hungup"));
            call.Caller.Status = call.Callee.Status = 0;
            Raise("Event: Unlink", "Channel1: " + call.CallerChannel, "Channel2: " + call.CalleeChannel,
                "CallerID1: " + call.Caller.Number, "CallerID2: " + call.Callee.Number);
            Raise("Event: Hangup", "Channel: " + call.CallerChannel, "Cause: 16");
            Raise("Event: Hangup", "Channel: " + call.CalleeChannel, "Cause: 16");
        }
    }
}
