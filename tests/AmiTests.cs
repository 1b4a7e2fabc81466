using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AMI;
using Stubs;
using Xunit;

namespace tools.Tests
{
    public class AmiTests
    {
        static AMConsole Console(AmiServer server, string secret, bool insertSippers)
        {
            return new AMConsole(
                new AMConsole.Config { InsertSippers = insertSippers, Username = "admin", Secret = secret },
                new ClientTcp.Configuration { Server = "localhost", ServerPort = server.Port });
        }

        static void DisposeInTime(AMConsole console)
        {
            Assert.True(Task.Run(() => console.Dispose()).Wait(15000), "Dispose did not end the threads");
        }

        static AmiServer.Peer Peer(long number, bool reachable, int status = 0)
        {
            return new AmiServer.Peer { Number = number, IPaddress = "127.0.0." + (number % 100), Reachable = reachable, Status = status };
        }

        [Fact]
        public void Follows_extension_states_through_a_call()
        {
            // 201 and 202 are reachable and idle, 203 is unreachable, and 204 is reachable with
            // status 8, which the stub reports as ringing.
            using (AmiServer server = new AmiServer(new[] { Peer(201, true), Peer(202, true), Peer(203, false), Peer(204, true, 8) }))
            {
                AMConsole console = Console(server, "secret", true);
                console.Start();
                Assert.True(Wait.Until(() => console.GetFSMState() == AMConsole.State.Standby));
                // The stub sends 204's status 8 only in its ExtensionState answer, so seeing
                // Ringing shows those answers have been handled.
                Assert.True(Wait.Until(() => ExtensionTable.Get(204) != null && ExtensionTable.Get(204).state == Extension.State.Ringing));

                Assert.Equal("127.0.0.1", ExtensionTable.Get(201).ipaddress);
                Assert.Equal(Extension.State.Idle, ExtensionTable.Get(202).state);
                Assert.False(ExtensionTable.Get(203).IsOK);
                // 203 is unreachable; the test expects the console never to ask its state, leaving
                // it Unknown.
                Assert.Equal(Extension.State.Unknown, ExtensionTable.Get(203).state);
                lock (server.Received)
                {
                    Assert.Contains(server.Received, p => p.Contains("Action: ExtensionState") && p.Contains("Exten: 201"));
                    Assert.DoesNotContain(server.Received, p => p.Contains("Action: ExtensionState") && p.Contains("Exten: 203"));
                }

                AMAction originate = new AMAction("Originate");
                // The stub takes the caller number after the last '/' and the callee from Exten.
                // Both must be reachable and idle, or the stub answers an error instead of raising
                // the Newchannel, Dial, Link and Newstate events.
                originate["Channel"] = "SIP/201";
                originate["Exten"] = "202";
                Assert.True(console.SendAction(originate));
                Assert.True(Wait.Until(() => ExtensionTable.Get(201).state == Extension.State.Up && ExtensionTable.Get(202).state == Extension.State.Up));
                Assert.Equal(202, ExtensionTable.Get(201).peerExtension);
                Assert.Equal(201, ExtensionTable.Get(202).peerExtension);

                AMAction hangup = new AMAction("Hangup");
                // The stub matches by prefix, so "SIP/202" finds the call through its callee
                // channel. It then resets both statuses to 0 and raises Unlink and two Hangup
                // events.
                hangup["Channel"] = "SIP/202";
                Assert.True(console.SendAction(hangup));
                Assert.True(Wait.Until(() => ExtensionTable.Get(201).state == Extension.State.Idle && ExtensionTable.Get(202).state == Extension.State.Idle));
                Assert.Equal(0, ExtensionTable.Get(201).peerExtension);

                // An Unlink alone unlinks both sides; its pairs are numbered from 1.
                Assert.True(console.SendAction(originate));
                Assert.True(Wait.Until(() => ExtensionTable.Get(201).peerExtension == 202));
                // This Unlink names channels the stub never made, so the stub still lists the
                // second call. Only the console's peerExtension values are expected to clear.
                server.Raise("Event: Unlink", "Channel1: Local/202@default-0000ff01;2", "Channel2: SIP/202-0000ff02",
                    "CallerID1: 201", "CallerID2: 202");
                Assert.True(Wait.Until(() => ExtensionTable.Get(201).peerExtension == 0 && ExtensionTable.Get(202).peerExtension == 0));

                DisposeInTime(console);
            }
        }

        [Fact]
        public void Dispose_after_the_exchange_went_away()
        {
            AMConsole console;
            using (AmiServer server = new AmiServer(new AmiServer.Peer[0]))
            {
                console = Console(server, "secret", false);
                console.Start();
                Assert.True(Wait.Until(() => console.GetFSMState() == AMConsole.State.Standby));
            }
            // The receive thread has seen the socket close and sleeps before it reports it.
            Thread.Sleep(1000);
            DisposeInTime(console);
        }

        [Fact]
        public void SendAction_only_in_standby_and_reaches_the_server()
        {
            using (AmiServer server = new AmiServer(new AmiServer.Peer[0]))
            {
                AMConsole console = Console(server, "secret", false);
                AMAction ping = new AMAction("Ping");
                ping["ActionID"] = "77";
                // Before Start the console has no session, and SendAction is expected to return
                // false.
                Assert.False(console.SendAction(ping));

                console.Start();
                Assert.True(Wait.Until(() => console.GetFSMState() == AMConsole.State.Standby));
                Assert.True(console.SendAction(ping));
                // The stub records each packet as its lines joined by CRLF, without the closing
                // empty line, so the action must match this text exactly.
                Assert.True(Wait.Until(() => { lock (server.Received) return server.Received.Exists(p => p == "Action: Ping\r\nActionID: 77\r\n"); }));
                DisposeInTime(console);
            }
        }

        [Fact]
        public void Wrong_secret_stays_in_login()
        {
            using (AmiServer server = new AmiServer(new[] { Peer(301, true) }))
            {
                AMConsole console = Console(server, "wrong", true);
                console.Start();
                // The stub logs every packet, rejected Login included, and delays a failed login
                // by a second. Waiting for two packets gives the console time to react before its
                // state is checked.
                Assert.True(Wait.Until(() => { lock (server.Received) return server.Received.Count >= 2; }));
                Assert.Equal(AMConsole.State.Login, console.GetFSMState());
                // A failed login must leave the peer table unfilled.
                Assert.Null(ExtensionTable.Get(301));
                DisposeInTime(console);
            }
        }

        [Fact]
        public void Receive_ends_at_the_receive_timeout()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener never accepts or writes, so Receive can only end through the 1000 ms
            // receive timeout; the 5000 ms wait keeps a hang from stalling the test.
            ClientTcp client = new ClientTcp(new ClientTcp.Configuration { ServerPort = ((IPEndPoint)silent.LocalEndpoint).Port, rxTimeout = 1000 });
            client.Reconnect();
            Assert.True(client.IsOK());
            Assert.True(Task.Run(() => client.Receive()).Wait(5000));
            Assert.False(client.IsOK());
            client.CloseSocket();
            silent.Stop();
        }

        [Fact]
        public void Parsing_rules()
        {
            // The test expects a key that is not known, "Time" here, to come back as null even
            // though the line was in the text.
            AMEvent ev = AMEvent.parse("Event: Hangup\r\nChannel: SIP/201-0000a1\r\nTime: 10:20\r\n");
            Assert.Equal(AMEvent.Name.Hangup, ev.name);
            Assert.Equal(201, ev.Extension);
            Assert.Null(ev["Time"]);
            // Text whose first line is a Response is not an event, and an event name that is not
            // known also gives null.
            Assert.Null(AMEvent.parse("Response: Success\r\nEvent: Hangup\r\n"));
            Assert.Null(AMEvent.parse("Event: NoSuchEvent\r\n"));

            Assert.Equal(201, AMEvent.GetExtension("SIP/201-0000a1"));
            // The number is taken after '/' up to '-' or '@'; "SIP/trunk" has no number and gives
            // -1.
            Assert.Equal(300, AMEvent.GetExtension("Local/300@ctx"));
            Assert.Equal(-1, AMEvent.GetExtension("SIP/trunk"));

            // The line without a ':' is dropped, leaving two entries.
            Hashtable pdu = AMConsole.AMParsePDU("Exten: 100\r\nStatus: 1\r\nBad line\r\n");
            Assert.Equal("100", pdu["Exten"]);
            Assert.Equal("1", pdu["Status"]);
            Assert.Equal(2, pdu.Count);
        }

        [Fact]
        public void Extension_dispatch_rules_and_table()
        {
            Extension ext = new Extension { ipaddress = "127.0.0.9" };
            // The test expects InUse from Idle to change nothing, Busy after Ringing to keep
            // Ringing, and two Unavailable events in a row to put '*' before the address.
            ext.DispatchEvent(Extension.Status.InUse);
            Assert.Equal(Extension.State.Idle, ext.state);
            ext.DispatchEvent(Extension.Status.Ringing);
            ext.DispatchEvent(Extension.Status.Busy);
            Assert.Equal(Extension.State.Ringing, ext.state);
            ext.DispatchEvent(Extension.Status.Unavailable);
            ext.DispatchEvent(Extension.Status.Unavailable);
            Assert.Equal("*127.0.0.9", ext.ipaddress);

            // String events: Registered returns the extension to Idle, Reachable leaves Up as it
            // is, and Hangup returns it to Idle.
            ext.DispatchEvent("Registered");
            Assert.Equal(Extension.State.Idle, ext.state);
            ext.DispatchEvent("Up");
            ext.DispatchEvent("Reachable");
            Assert.Equal(Extension.State.Up, ext.state);
            ext.DispatchEvent("Hangup");
            Assert.Equal(Extension.State.Idle, ext.state);

            Extension first = ExtensionTable.Add(901);
            // Adding a number that is already present returns the existing entry rather than a new
            // one.
            Assert.Same(first, ExtensionTable.Add(901));
            ExtensionTable.Remove(901);
            Assert.Null(ExtensionTable.Get(901));
        }
    }
}
