/*
 * Tests the email class by sending to a real local SMTP server, aiosmtpd started through python3
 * as a child process on a free port. SmtpServer gathers the process's printed output line by line
 * on the event thread, under a lock on the list. Its constructor returns only once a TCP
 * connection to the port succeeds. Messages blocks until the wanted number of message-end markers
 * has arrived, then returns everything printed so far. One test calls email.Send directly; the
 * other configures the server, starts the background sender and enqueues messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace tools.Tests
{
    /// <summary>Debian's aiosmtpd on this machine, printing every message it gets.</summary>
    class SmtpServer : IDisposable
    {
        readonly Process m_process;
        /// <summary>
        /// Filled by the output event on another thread and read by the test thread, so every
        /// access locks the list.
        /// </summary>
        readonly List<string> m_lines = new List<string>();
        public readonly int Port;

        public SmtpServer()
        {
            Port = Wait.FreePort();
            // -u keeps Python's output unbuffered, so each printed line reaches OutputDataReceived
            // without waiting for a buffer to fill.
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l localhost:" + Port)
            { UseShellExecute = false, RedirectStandardOutput = true };
            m_process = Process.Start(info);
            // A null Data marks the end of the stream and is not stored.
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) m_lines.Add(e.Data); };
            m_process.BeginOutputReadLine();
            // Polls until the server accepts a connection, so no test sends before the server
            // listens.
            Wait.Until(() =>
            {
                try { new TcpClient("localhost", Port).Close(); return true; }
                catch (SocketException) { return false; }
            });
        }

        /// <summary>The text of the messages received so far, once count of them have ended.</summary>
        public string Messages(int count)
        {
            // Counts the END MESSAGE lines the server prints after each message, waiting until at
            // least count have arrived.
            Wait.Until(() => { lock (m_lines) return m_lines.FindAll(l => l.Contains("END MESSAGE")).Count >= count; });
            lock (m_lines) return string.Join("\n", m_lines);
        }

        /// <summary>
        /// Waiting for the exit after Kill makes sure the process has ended before the port is
        /// reused.
        /// </summary>
        public void Dispose() { m_process.Kill(); m_process.WaitForExit(); }
    }

    public class EmailTests
    {
        [Fact]
        public void Send_delivers_plain_and_html()
        {
            using (SmtpServer smtp = new SmtpServer())
            {
                // Arguments: destination, subject, body, sender account, password, server and
                // port, then a bool.
                Assert.True(email.Send("ana@example.com", "Aviso", "hola mundo", "pepe@example.com", "pw", "localhost", smtp.Port, false));
                // The extra true argument sends the body as HTML, which the text/html check below
                // looks for.
                Assert.True(email.Send("ana@example.com", "Tabla", "<b>negrita</b>", "pepe@example.com", "pw", "localhost", smtp.Port, false, true));
                string got = smtp.Messages(2);
                Assert.Contains("To: ana@example.com", got);
                Assert.Contains("From: pepe@example.com", got);
                Assert.Contains("Subject: Aviso", got);
                Assert.Contains("hola mundo", got);
                Assert.Contains("text/html", got);
                Assert.Contains("<b>negrita</b>", got);
            }
            int closed;
            // The server is started and disposed at once, leaving a port with no listener; Send
            // must then return false rather than throw.
            using (SmtpServer gone = new SmtpServer()) closed = gone.Port;
            Assert.False(email.Send("ana@example.com", "x", "y", "pepe@example.com", "pw", "localhost", closed, false));
        }

        [Fact]
        public void Queued_messages_are_sent_in_the_background()
        {
            using (SmtpServer smtp = new SmtpServer())
            {
                // The configured account becomes the sender of the queued messages.
                email.SetEmailServer(new email.EmailServer { email_account = "cola@example.com", email_password = "pw", email_smtp_server = "localhost", email_smtp_port = smtp.Port });
                email.StartEmailTxProcess();
                // The pause lets the background sender start before messages are queued.
                Thread.Sleep(500);
                // A message with no body must still be delivered.
                email.EnqueueEmail(new email { destination = "cero@example.com", subject = "Sin cuerpo" });
                email.EnqueueEmail(new email { destination = "uno@example.com", subject = "Primero", body = "texto" });
                email.EnqueueEmail(new email { destination = "dos@example.com", subject = "Segundo", body = "<i>html</i>" });
                string got = smtp.Messages(3);
                Assert.Contains("Subject: Sin cuerpo", got);
                Assert.Contains("To: uno@example.com", got);
                Assert.Contains("Subject: Segundo", got);
                Assert.Contains("text/html", got);

                // Stopping runs on its own thread so that Join's ten-second limit turns a hang
                // into a failed assertion.
                Thread stopper = new Thread(email.StopEmailTxProcess);
                stopper.Start();
                Assert.True(stopper.Join(10000));
            }
        }
    }
}
