// Stand-in for a GSM modem (a device, not on these machines). It opens a pseudo-terminal pair,
// hands out the terminal's name as the serial port to open (with ptyshim.so preloaded, see
// ptyshim.c), and answers on the other end the AT commands that Modem.cs sends, in text mode as
// 3GPP TS 27.005 has them: AT, AT+CMGF, AT+CGMI, AT+CMGD=?, AT+CMGL, AT+CMGD and AT+CMGS. It
// echoes what it receives, as a modem does by default. It keeps the messages it stores and those
// it was asked to send; incoming messages are its input through Receive.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class GsmModem : IDisposable
    {
        public class Sms
        {
            public int Index;
            public string Status;
            public string Number;
            /// <summary>The sender's name from the phone book, listed in the alpha field; null leaves it empty.</summary>
            public string Name;
            public string Time;
            public string Text;
        }

        /// <summary>Answer to AT+CMGD=?; null answers ERROR, as a modem without it does.</summary>
        public string DeleteTestAnswer = "+CMGD: (1-20),(0-4)";
        public string Manufacturer = "Stand-in GSM modem";
        public readonly List<Sms> Stored = new List<Sms>();
        public readonly List<Sms> Sent = new List<Sms>();

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int m_master, m_slave;
        volatile bool m_running = true;
        int m_nextIndex = 1;
        string m_pendingNumber;   // set while the text of an AT+CMGS is being typed

        public string PortName { get; private set; }

        public GsmModem()
        {
            m_master = posix_openpt(O_RDWR | O_NOCTTY);
            if (m_master < 0 || grantpt(m_master) != 0 || unlockpt(m_master) != 0)
                throw new InvalidOperationException("no pseudo-terminal");
            PortName = Marshal.PtrToStringAnsi(ptsname(m_master));
            // Keeping the terminal open here keeps the pair up while the port is closed and opened
            // again; raw mode, so that nothing is echoed or changed by the line discipline.
            m_slave = open(PortName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(m_slave, termios);
            cfmakeraw(termios);
            tcsetattr(m_slave, 0, termios);
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>An incoming message: stored as REC UNREAD, as the network would deliver it.</summary>
        public void Receive(string number, string text)
        {
            lock (Stored)
                Stored.Add(new Sms { Index = m_nextIndex++, Status = "REC UNREAD", Number = number,
                    Time = DateTime.Now.ToString("yy/MM/dd,HH:mm:ss") + "+00", Text = text });
        }

        public void Dispose()
        {
            m_running = false;
            close(m_slave);
            close(m_master);
        }

        void Write(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            write(m_master, data, (IntPtr)data.Length);
        }

        void Run()
        {
            byte[] buffer = new byte[512];
            StringBuilder line = new StringBuilder();
            while (m_running)
            {
                int n = (int)read(m_master, buffer, (IntPtr)buffer.Length);
                if (n <= 0) { Thread.Sleep(20); continue; }
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buffer[i];
                    if (m_pendingNumber != null)
                    {
                        if (c == 0x1a) { EndOfText(line.ToString()); line.Clear(); }
                        else if (c == 0x1b) { m_pendingNumber = null; line.Clear(); Write("\r\nOK\r\n"); }
                        else { line.Append(c); Write(c.ToString()); }
                    }
                    else if (c == '\r' || c == '\n')
                    {
                        string command = line.ToString().Trim();
                        line.Clear();
                        if (command.Length == 0) continue;
                        Write(command + "\r");
                        Command(command);
                    }
                    else line.Append(c);
                }
            }
        }

        void EndOfText(string text)
        {
            lock (Sent) Sent.Add(new Sms { Number = m_pendingNumber, Text = text });
            m_pendingNumber = null;
            Write("\r\n+CMGS: " + Sent.Count + "\r\n\r\nOK\r\n");
        }

        void Command(string command)
        {
            string upper = command.ToUpperInvariant();
            if (upper == "AT" || upper.StartsWith("AT+CMGF=")) Write("\r\nOK\r\n");
            else if (upper == "AT+CGMI") Write("\r\n" + Manufacturer + "\r\n\r\nOK\r\n");
            else if (upper == "AT+CMGD=?") Write(DeleteTestAnswer == null ? "\r\nERROR\r\n" : "\r\n" + DeleteTestAnswer + "\r\n\r\nOK\r\n");
            else if (upper.StartsWith("AT+CMGL")) List(upper);
            else if (upper.StartsWith("AT+CMGD=")) Delete(upper.Substring(8).Split(','));
            else if (upper.StartsWith("AT+CMGS="))
            {
                m_pendingNumber = command.Substring(8).Split(',')[0].Trim('"');
                Write("\r\n> ");
            }
            else Write("\r\nERROR\r\n");
        }

        /// <summary>Lists the stored messages of the asked status; listed unread ones become read.</summary>
        void List(string command)
        {
            int quote = command.IndexOf('"');
            string status = quote < 0 ? "ALL" : command.Substring(quote).Trim('"');
            StringBuilder answer = new StringBuilder("\r\n");
            lock (Stored)
                foreach (Sms sms in Stored)
                {
                    if (status != "ALL" && sms.Status != status) continue;
                    answer.Append("+CMGL: " + sms.Index + ",\"" + sms.Status + "\",\"" + sms.Number + "\"," + (sms.Name == null ? "" : "\"" + sms.Name + "\"") + ",\"" + sms.Time + "\"\r\n" + sms.Text + "\r\n");
                    if (sms.Status == "REC UNREAD") sms.Status = "REC READ";
                }
            Write(answer + "\r\nOK\r\n");
        }

        /// <summary>AT+CMGD=index[,flag]: flag 0 deletes the index; 1 every read message; 2 and 3
        /// also sent and unsent ones; 4 every message.</summary>
        void Delete(string[] args)
        {
            int index, flag = 0;
            if (!int.TryParse(args[0], out index) || (args.Length > 1 && !int.TryParse(args[1], out flag)) || flag < 0 || flag > 4)
            {
                Write("\r\n+CMS ERROR: 321\r\n");
                return;
            }
            lock (Stored)
            {
                int removed = flag == 0 ? Stored.RemoveAll(s => s.Index == index)
                    : Stored.RemoveAll(s => flag == 4 || s.Status == "REC READ" || (flag == 2 && s.Status == "STO SENT") || (flag == 3 && s.Status.StartsWith("STO")));
                if (flag == 0 && removed == 0) { Write("\r\n+CMS ERROR: 321\r\n"); return; }
            }
            Write("\r\nOK\r\n");
        }
    }
}
