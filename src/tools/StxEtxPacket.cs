/*
 * Frames text messages between STX (0x02) and ETX (0x03) over a ClientTcp that must be set through
 * SetConnection first. GetPDU keeps unread text in m_stream and a partly built frame in m_pdu
 * across calls, so a frame split over several receives is joined.
 */
using System;
using System.Text;

namespace tools
{
    class StxEtxPacket
    {
        ClientTcp m_connection = null;
        public ClientTcp SetConnection { set { m_connection = value; } }
        const byte ETX = 0x03;
        const byte STX = 0x02;
        string m_stream = String.Empty;
        StringBuilder m_pdu = null;

        public void SendPDU(string data)
        {
            data = ((char)STX) + data + ((char)ETX);
            m_connection.Send(data);
        }

        /// <summary>
        /// Blocks until a whole frame arrives: STX starts a frame (logging and dropping any
        /// unfinished one), text outside a frame is logged and dropped, and ETX returns the frame,
        /// keeping the text after it for the next call.
        /// </summary>
        public string GetPDU()
        {
            while (true)
            {
                int index = 0;
                foreach (char c in m_stream)
                {
                    index++;
                    int iqw = System.Convert.ToInt32(c);
                    if (iqw == STX)
                    {
                        if (m_pdu != null) { Syslog.Syslog.Send("StxEtxPacket.GetPDU() datos perdidos!: " + m_pdu.Length); }
                        m_pdu = new StringBuilder();
                        continue;
                    }
                    if (m_pdu == null)
                    {
                        Syslog.Syslog.Send("StxEtxPacket.GetPDU() dato perdido!: " + c.ToString());
                        continue;
                    }
                    if (iqw == ETX)
                    {
                        m_stream = m_stream.Substring(index);
                        string ret = m_pdu.ToString();
                        m_pdu = null;
                        return ret;
                    }
                    m_pdu.Append(c);
                }

                // Replaces the stream rather than appending, since all of it was consumed.
                m_stream = m_connection.Receive();
            }
        }
    }
}
