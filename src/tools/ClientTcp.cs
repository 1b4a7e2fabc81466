/*
 * Wraps a TCP client socket in blocking calls: each connect, send or receive starts the socket's
 * Begin operation and then waits on a ManualResetEvent that the matching callback sets. Callbacks
 * record failures in three flags guarded by lock(this), and IsOK combines them, so callers check
 * IsOK after a call instead of catching exceptions. Reconnect is the only public path that creates
 * and connects a socket, so it must run before Send, Receive or SetSocketOption. Both receive
 * methods share one 512-byte buffer and so must not run at the same time.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tools
{
    public class ClientTcp
    {
        /// <summary>
        /// Read when a socket is created. Timeouts are in milliseconds; 0 leaves the socket's own
        /// timeout unset and lets Receive and ReceiveData wait without limit.
        /// </summary>
        public class Configuration
    	{
            public int ServerPort = 50000;
            public string Server = "localhost";
            public bool enableKeepalive = false;
            public int rxTimeout = 0;
            public int txTimeout = 0;
    	}

        Configuration m_cfg;
        /// <summary>
        /// Written by callbacks on other threads and read by IsOK, always under lock(this).
        /// connection_problem starts false, so IsOK reports true before the first Reconnect.
        /// </summary>
        private bool tx_problems = false;
        private bool rx_problems = false;
        private bool connection_problem = false;
        private Socket client;

        // ManualResetEvent instances signal completion.
        private ManualResetEvent connectDone;
        private ManualResetEvent sendDone;
        private ManualResetEvent receiveDone;

        /// <summary>
        /// Raised while a caller is blocked on the matching event, so CloseAll knows which waits it
        /// still has to release.
        /// </summary>
        private bool sending = false;
        private bool receiving = false;
        private bool connecting = false;

        // The response from the remote device.
        private string data_stream = String.Empty;
        /// <summary>
        /// Last chunk from ReceiveData, sized to exactly the bytes read; like data_stream it keeps
        /// its old value when a receive gets nothing.
        /// </summary>
        private byte[] data_bytes = null;
        /// <summary>
        /// One buffer serves both receive paths, so a second receive started before the first
        /// completes would write into the same array.
        /// </summary>
        private StateObject state = new StateObject();

        // length
        volatile int lengthOfLastPacketSent = 0;

        /// <summary>
        /// Events start unsignalled and no socket exists until Reconnect is called.
        /// </summary>
        public ClientTcp(Configuration m_cfg)
        {
            this.m_cfg = m_cfg;

            // ManualResetEvent instances signal completion.
            this.connectDone = new ManualResetEvent(false);
            this.sendDone = new ManualResetEvent(false);
            this.receiveDone = new ManualResetEvent(false);
        }

        ~ClientTcp()
        {
            this.CloseAll();
        }

        /// <summary>
        /// Closing the socket makes pending Begin operations complete. The loop then keeps setting
        /// the events of every wait still flagged as running until each blocked caller clears its
        /// flag, so no thread stays stuck on a WaitOne after the socket is gone.
        /// </summary>
        private void CloseAll()
        {
            this.CloseSocket();

            while (this.sending || this.receiving || this.connecting)
            {
                try{Thread.SpinWait(10);}catch (Exception){}
                if (this.sending){try{this.sendDone.Set();}catch (Exception){}}
                if (this.receiving){try{this.receiveDone.Set();}catch (Exception){}}
                if (this.connecting){try{this.connectDone.Set();}catch (Exception){}}
                try{Thread.SpinWait(10);}catch (Exception){}
            }
        }

        /// <summary>
        /// Drops the old socket and clears the events before connecting again. connection_problem
        /// stays true unless ConnectCallback completes the connection, so a failed reconnect is
        /// reported by IsOK.
        /// </summary>
        public void Reconnect()
        {
            // Runs first so the old socket is closed and its waiters released; the events are
            // reset only afterwards, so the new Connect waits for its own callback.
            CloseAll();

            lock (this)
            {
                this.tx_problems = false;
                this.rx_problems = false;
                this.connection_problem = true;
            }

            this.client = null;
            this.connectDone.Reset();
            this.sendDone.Reset();
            this.receiveDone.Reset();
            // Clearing both results means a receive that gets no data on the new connection
            // returns an empty string or null, not data from the old one.
            this.data_stream = String.Empty;
            this.data_bytes = null;
            this.Connect();
        }

        /// <summary>
        /// True only while none of the flags is set. tx and rx problems are cleared only by
        /// Reconnect and the connection problem only by a successful ConnectCallback, so one
        /// failure stays reported until reconnecting.
        /// </summary>
        public bool IsOK()
        {
            lock (this)
            {
                if (this.tx_problems || this.rx_problems || this.connection_problem) return false;
            }

            return true;
        }

        public void CloseSocket()
        {
            try
            {
                // Throws when client is null (before the first Connect), not connected or already
                // closed. The exception is swallowed on purpose so that closing twice does no harm.
                this.client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            try { this.client.Close(); } catch (Exception) { }
        }

        /// <summary>
        /// Blocks until ConnectCallback sets connectDone, with no timeout on that wait; CloseAll
        /// can also release it.
        /// </summary>
        private void Connect()
        {
            try {
                // Create a TCP/IP socket.
                this.client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (this.m_cfg.txTimeout != 0) this.client.SendTimeout = this.m_cfg.txTimeout;
                if (this.m_cfg.rxTimeout != 0) this.client.ReceiveTimeout = this.m_cfg.rxTimeout;
                this.connectDone.Reset();

                // Connect to the remote endpoint.
                this.client.BeginConnect(this.m_cfg.Server, this.m_cfg.ServerPort,
                    new AsyncCallback(this.ConnectCallback), this);
                // Raised only after BeginConnect returns, so if BeginConnect throws the flag stays
                // false and the catch below records the failure.
                this.connecting = true;
                this.connectDone.WaitOne();
                this.connecting = false;
            }
            catch (Exception) {
                lock (this)
                {
                    this.connection_problem = true;
                }
            }
        }

        /// <summary>
        /// EndConnect throws when the attempt failed; the exception is logged and
        /// connection_problem keeps the true set by Reconnect. connectDone is set in every case so
        /// Connect returns.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Complete the connection.
                this.client.EndConnect(ar);

                lock (this)
                {
                    this.connection_problem = false;
                }
            }
            catch (Exception e)
            {
                Syslog.Syslog.Send(e.Message);
            }
            
            try { this.connectDone.Set(); }catch (Exception){}
            
        }

        /// <summary>
        /// One BeginReceive takes at most StateObject.BufferSize (512) bytes, so a longer message
        /// needs several calls. The result is whatever data_stream holds after the wait; on a
        /// timeout, closed connection or error it still holds the previous chunk (or empty after
        /// Reconnect), so IsOK tells whether the text is new.
        /// </summary>
        public string Receive()
        {
            // Receive the response from the remote device.
            this.receiveDone.Reset();
            this.client.BeginReceive(this.state.buffer, 0, StateObject.BufferSize, 0,
                new AsyncCallback(this.ReceiveCallback), this.client);
            this.receiving = true;
            // A configured receive timeout ends the wait and counts as a receive problem.
            if (!this.receiveDone.WaitOne(this.m_cfg.rxTimeout != 0 ? this.m_cfg.rxTimeout : Timeout.Infinite))
                lock (this) { this.rx_problems = true; }
            this.receiving = false;

            return data_stream;
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // A receive begun on a socket that Reconnect has since replaced is not this connection's.
            Socket socket = (Socket)ar.AsyncState;
            if (socket != this.client) return;
            try
            {
                // Read data from the remote device.
                int bytesRead = socket.EndReceive(ar);

                // A read of 0 bytes means the peer closed its side, so it counts as a receive
                // problem.
                if (bytesRead > 0)
                {
                    // The builder is replaced right after, so data_stream holds only this chunk
                    // rather than an accumulation.
                    this.state.sb.Append(Encoding.ASCII.GetString(this.state.buffer, 0, bytesRead));
                    this.data_stream = this.state.sb.ToString();
                    this.state.sb = new StringBuilder();
                }
                else
                {
                    lock (this)
                    {
                        this.rx_problems = true;
                    }
                    Syslog.Syslog.Send("ClienTcp.ReceiveCallback Sin datos!: " + bytesRead);
                }
            }
            catch (Exception)
            {
                lock (this)
                {
                    this.rx_problems = true;
                }
            }

            try { this.receiveDone.Set(); } catch (Exception) { }
        }

        /// <summary>
        /// Byte counterpart of Receive with the same single read, shared buffer and keep-old-value
        /// behaviour; returns null if nothing has arrived since construction or Reconnect.
        /// </summary>
        public byte[] ReceiveData()
        {
            // Receive the response from the remote device.
            this.receiveDone.Reset();
            this.client.BeginReceive(this.state.buffer, 0, StateObject.BufferSize, 0,
                new AsyncCallback(this.ReceiveDataCallback), this.client);
            this.receiving = true;
            if (!this.receiveDone.WaitOne(this.m_cfg.rxTimeout != 0 ? this.m_cfg.rxTimeout : Timeout.Infinite))
                lock (this) { this.rx_problems = true; }
            this.receiving = false;

            return data_bytes;
        }

        private void ReceiveDataCallback(IAsyncResult ar)
        {
            Socket socket = (Socket)ar.AsyncState;
            if (socket != this.client) return;
            try
            {
                // Read data from the remote device.
                int bytesRead = socket.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // Copied out of the shared buffer so the returned array is not overwritten by
                    // the next receive.
                    this.data_bytes = new byte[bytesRead];
                    Array.Copy(this.state.buffer, this.data_bytes, bytesRead);
                }
                else
                {
                    lock (this)
                    {
                        this.rx_problems = true;
                    }
                    Syslog.Syslog.Send("ClienTcp.ReceiveDataCallback Sin datos!");
                }
            }
            catch (Exception)
            {
                lock(this) {
                    this.rx_problems = true;
                }
            }

            try { this.receiveDone.Set(); } catch (Exception) { }

        }

        /// <summary>
        /// Encoding.ASCII turns each character above 127 into '?'. The byte count is stored before
        /// BeginSend so SendCallback can compare it; the wait has no timeout.
        /// </summary>
        public void Send(string data)
        {
            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            this.sendDone.Reset();

            // Begin sending the data to the remote device.
            this.lengthOfLastPacketSent = byteData.Length;
            this.client.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(this.SendCallback), this);
            this.sending = true;
            this.sendDone.WaitOne();
            this.sending = false;
            this.lengthOfLastPacketSent = 0;
        }

        /// <summary>
        /// Applies to the current socket only; Reconnect creates a new one, so options must be set
        /// again after each reconnect.
        /// </summary>
        public void SetSocketOption(SocketOptionLevel level, SocketOptionName name, bool value) {
            this.client.SetSocketOption(level, name, value);
        }

        /// <summary>
        /// Same as the string overload but sends the bytes unchanged.
        /// </summary>
        public void Send(byte[] byteData)
        {
            this.sendDone.Reset();

            // Begin sending the data to the remote device.
            this.lengthOfLastPacketSent = byteData.Length;
            this.client.BeginSend(byteData, 0, byteData.Length, 0,
                new AsyncCallback(this.SendCallback), this);
            this.sending = true;
            this.sendDone.WaitOne();
            this.sending = false;
            this.lengthOfLastPacketSent = 0;
        }

        /// <summary>
        /// A partial send is not continued: fewer bytes than stored sets tx_problems and the rest
        /// is never sent.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Complete sending the data to the remote device.
                int bytesSent = this.client.EndSend(ar);
                if (bytesSent != this.lengthOfLastPacketSent)
                {
                    lock (this)
                    {
                        this.tx_problems = true;
                    }
                    Syslog.Syslog.Send("ClienTcp.SendCallback " + bytesSent + "!=" + this.lengthOfLastPacketSent);
                }
            }
            catch (Exception e)
            {
                lock (this)
                {
                    this.tx_problems = true;
                }
                Syslog.Syslog.Send("ClienTcp.SendCallback " + e.ToString());
            }

            try { this.sendDone.Set(); }catch (Exception){}
        }
    }

    // State object for receiving data from remote device.
    class StateObject
    {
        // Size of receive buffer.
        public const int BufferSize = 512;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }
}
