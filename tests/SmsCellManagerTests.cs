/*
 * Drives an SmsCellManager over real loopback TCP, with the nested Phone class standing in for
 * each phone: it connects, registers with an IMEI frame, sends STX/ETX-framed text and reads the
 * manager's two-byte length-prefixed frames. Each test starts its own manager on a fresh port
 * through Started and waits for its phones to show as connected. It then exercises one feature
 * (direct sends, incoming messages, the outgoing queue, keepalive, broadcast or shutdown) and
 * stops the manager. Calls that block until a phone answers run in Task.Run, so the test thread
 * can play the phone meanwhile.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace tools.Tests
{
    public class SmsCellManagerTests
    {
        /// <summary>Plays an Android phone: STX/ETX frames up, length-prefixed frames down.</summary>
        class Phone : IDisposable
        {
            readonly TcpClient m_client;
            readonly NetworkStream m_stream;

            public Phone(int port, string imei)
            {
                m_client = new TcpClient("localhost", port);
                // A 10-second read timeout makes a frame that never comes end the read with an
                // exception instead of hanging the test.
                m_client.ReceiveTimeout = 10000;
                m_stream = m_client.GetStream();
                // Registration comes first: the manager knows a connection by the IMEI in this
                // frame, and the tests wait for that IMEI to report CONNECTED.
                Send("IMEI|" + imei);
            }

            /// <summary>Sends one frame; with split, its first bytes go in a write of their own.</summary>
            public void Send(string text, int split = 0)
            {
                // The frame is UTF-8, so split counts bytes, not characters.
                byte[] data = Encoding.UTF8.GetBytes("\x02" + text + "\x03");
                // The pause keeps the two writes apart, so the manager receives the frame in two
                // reads; with split = 0 it goes out whole.
                if (split > 0) { m_stream.Write(data, 0, split); Thread.Sleep(200); }
                m_stream.Write(data, split, data.Length - split);
            }

            /// <summary>Answers a send after a moment, as a phone does once the SMS is out.</summary>
            public void Sent(string result)
            {
                // The pause lets the manager start waiting for the result before it arrives.
                Thread.Sleep(300);
                Send("SENT|" + result);
            }

            byte[] Read(int count)
            {
                byte[] data = new byte[count];
                // A stream read can return fewer bytes than asked, so this loops until count bytes
                // are in, returning null if the connection ends first.
                for (int got = 0; got < count; )
                {
                    int n = m_stream.Read(data, got, count - got);
                    if (n == 0) return null;
                    got += n;
                }
                return data;
            }

            public string ReadFrame()
            {
                byte[] length = Read(2);
                // The length is two big-endian bytes: 0x01 0x02 gives 1 × 256 + 2 = 258 bytes of
                // text.
                return Encoding.UTF8.GetString(Read(length[0] * 256 + length[1]));
            }

            public bool Closed()
            {
                // A zero-byte read means the manager closed the connection; an exception, such as
                // the receive timeout or a reset, also counts as closed.
                try { return m_stream.Read(new byte[1], 0, 1) == 0; }
                catch (Exception) { return true; }
            }

            public void Dispose() { m_client.Close(); }
        }

        /// <summary>
        /// Waits up to 10 seconds for status OK, so the listener is up before any Phone connects.
        /// </summary>
        static SmsCellManager Started(out int port)
        {
            port = Wait.FreePort();
            SmsCellManager manager = new SmsCellManager(port);
            manager.Start();
            Assert.True(Wait.Until(() => manager.status == SmsCellManager.Status.OK));
            return manager;
        }

        static bool Connected(SmsCellManager manager, string imei)
        {
            return manager.Cell_getStatus(imei) == SmsCellManager.SmsCell.State.CONNECTED;
        }

        [Fact]
        public void Phone_registers_and_sends_sms()
        {
            int port;
            SmsCellManager manager = Started(out port);
            using (Phone phone = new Phone(port, "111"))
            {
                Assert.True(Wait.Until(() => Connected(manager, "111")));
                Assert.True(manager.GetListOfCellsConected().ContainsKey("111"));
                // An IMEI that never registered reports INITIAL.
                Assert.Equal(SmsCellManager.SmsCell.State.INITIAL, manager.Cell_getStatus("999"));

                // Cell_sendSMS blocks until the phone answers or the 5000 timeout passes; the
                // frame sent down is number|text, and 'ñ' checks the UTF-8 path.
                Task<bool> ok = Task.Run(() => manager.Cell_sendSMS("111", "5551112222", "hola ñ", 5000));
                Assert.Equal("5551112222|hola ñ", phone.ReadFrame());
                phone.Sent("OK");
                // A SENT|OK answer makes the send return true; SENT|FAIL below makes it return
                // false.
                Assert.True(ok.Result);

                Task<bool> fail = Task.Run(() => manager.Cell_sendSMS("111", "5551112222", "otra", 5000));
                phone.ReadFrame();
                phone.Sent("FAIL");
                Assert.False(fail.Result);

                // With no phone registered as 999, the send returns false without waiting for an
                // answer.
                Assert.False(manager.Cell_sendSMS("999", "5551112222", "nadie"));
            }
            manager.Stop();
        }

        [Fact]
        public void Received_sms_reach_default_and_per_imei_handlers()
        {
            int port;
            SmsCellManager manager = Started(out port);
            string byDefault = null, byPhone = null;
            // A null IMEI sets the default handler; each handler gets its third argument ("def"
            // here) as cb, then the text, then the sender number.
            manager.Cell_setCallbackHandler(null, (cb, sms, from) => byDefault = cb + ":" + from + ":" + sms, "def");
            // Phone 222 gets its own handler, while 221, having none, falls to the default.
            manager.Cell_setCallbackHandler("222", (cb, sms, from) => byPhone = cb + ":" + from + ":" + sms, "own");
            using (Phone a = new Phone(port, "221"))
            using (Phone b = new Phone(port, "222"))
            {
                Assert.True(Wait.Until(() => Connected(manager, "221") && Connected(manager, "222")));
                // A frame short of its fields is passed over.
                a.Send("IMEI");
                // The first write ends inside the two bytes of 'ñ'.
                a.Send("DATA|5553334444|mañana sí", 20);
                // The text holds a '|' of its own, and the handler must receive everything after
                // the number, pipe included.
                b.Send("DATA|5556667777|precio 10|20");
                // Handlers are called from the manager's side, so the test polls until both have
                // run.
                Assert.True(Wait.Until(() => byDefault != null && byPhone != null));
                // Before 'ñ' come STX, 'DATA|', ten digits, '|' and 'ma': 1 + 5 + 10 + 1 + 2 = 19
                // bytes, so the 20-byte first write ends inside 'ñ' and the manager must join both
                // reads before decoding.
                Assert.Equal("def:5553334444:mañana sí", byDefault);
                Assert.Equal("own:5556667777:precio 10|20", byPhone);
            }
            manager.Stop();
        }

        [Fact]
        public void Queue_bounds_delivery_and_two_way_messages()
        {
            int port;
            SmsCellManager manager = Started(out port);
            // With room for two and no phone connected, the first two messages wait in the queue
            // and the third is refused.
            manager.Queue_setMaxSize(2);
            Assert.True(manager.Queue_send("5550000001", "uno", 0));
            Assert.True(manager.Queue_send("5550000002", "dos", 0));
            Assert.False(manager.Queue_send("5550000003", "tres", 0));
            Assert.Equal(0, manager.Queue_space());

            using (Phone phone = new Phone(port, "333"))
            {
                // Once phone 333 registers, queued messages go out in the order they were queued.
                Assert.Equal("5550000001|uno", phone.ReadFrame());
                Assert.Equal("5550000002|dos", phone.ReadFrame());
                // Space returns to 2 after both have left, though this phone sent no SENT answer
                // for them.
                Assert.True(Wait.Until(() => manager.Queue_space() == 2));

                // Queue_send2Vias sends, then waits for a DATA frame from the same number and
                // returns its text.
                Task<string> ask = Task.Run(() => manager.Queue_send2Vias("5559990000", "saldo?", 3000, 5000));
                Assert.Equal("5559990000|saldo?", phone.ReadFrame());
                phone.Sent("OK");
                // The reply comes half a second after SENT|OK, while the call is already waiting
                // for it.
                Thread.Sleep(500);
                phone.Send("DATA|5559990000|saldo 10");
                Assert.Equal("saldo 10", ask.Result);

                // Nothing answers this message, so once its 1000 and 1000 waits are spent the call
                // returns null.
                Task<string> unanswered = Task.Run(() => manager.Queue_send2Vias("5559990001", "hola?", 1000, 1000));
                phone.ReadFrame();
                phone.Sent("OK");
                Assert.Null(unanswered.Result);
            }
            manager.Stop();
        }

        [Fact]
        public void Keepalive_after_forty_quiet_seconds_is_a_frame()
        {
            int port;
            SmsCellManager manager = Started(out port);
            using (Phone phone = new Phone(port, "551"))
            {
                Assert.True(Wait.Until(() => Connected(manager, "551")));
                // After 40 seconds with no traffic the manager sends a frame of its own in the
                // same length-prefixed form, so this test takes at least that long.
                Thread.Sleep(40000);
                Assert.Equal("hola", phone.ReadFrame());
            }
            manager.Stop();
        }

        [Fact]
        public void Broadcast_counts_phones_and_stop_closes_them()
        {
            int port;
            SmsCellManager manager = Started(out port);
            using (Phone a = new Phone(port, "441"))
            using (Phone b = new Phone(port, "442"))
            {
                Assert.True(Wait.Until(() => Connected(manager, "441") && Connected(manager, "442")));
                // The broadcast returns the number of connected phones it sent to, and each one
                // receives the same number|text frame.
                Assert.Equal(2, manager.Cell_sendBroadcastSMS("5551231234", "aviso"));
                Assert.Equal("5551231234|aviso", a.ReadFrame());
                Assert.Equal("5551231234|aviso", b.ReadFrame());

                // Stop runs as a task bounded to 15 seconds, so a hang fails the test instead of
                // blocking it; afterwards both connections are closed and the port refuses new
                // ones.
                Assert.True(Task.Run(() => manager.Stop()).Wait(15000));
                Assert.True(a.Closed());
                Assert.True(b.Closed());
                Assert.Throws<SocketException>(() => new TcpClient("localhost", port));
            }
        }
    }
}
