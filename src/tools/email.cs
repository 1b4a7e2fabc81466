using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Threading;

namespace tools
{
    /// <summary>
    /// Instance holds one message; the static part is a single background queue shared by the whole
    /// process.
    /// </summary>
    public class email
    {
        // Lista de emails listos para enviar
        static List<email> m_emailBox = new List<email>();
        // Proceso que envía emails de la lista
        static Thread m_emailProcess = null;
        // Despierta al proceso; guarda un aviso que llega antes de que espere
        static AutoResetEvent m_emailWake = new AutoResetEvent(false);
        static EmailServer m_emailServer = null;

        public class EmailServer
        {
            public string email_account { get; set; }
            public string email_password { get; set; }
            public string email_smtp_server { get; set; }
            public int    email_smtp_port { get; set; }
            public bool   email_enable_ssl { get; set; }
        }
        public string  destination { get; set; }
        public string  body { get; set; }
        public string  subject { get; set; }

        public static void SetEmailServer(EmailServer es)
        {
            m_emailServer = es;
        }
        /// <summary>
        /// Queues the message and wakes the sender thread. A wake sent while the thread is busy is
        /// kept, so the thread reads the queue again before it next waits.
        /// </summary>
        public static void EnqueueEmail(email email)
        {
            try
            {
                lock (m_emailBox)
                {
                    m_emailBox.Add(email);
                }
                m_emailWake.Set();
            }
            catch (Exception e)
            {
            }
        }
        public static void StartEmailTxProcess()
        {
            try
            {
                m_emailProcess = new Thread(new ThreadStart(ProcessEmailList));
                m_emailProcess.Start();
                Syslog.Syslog.Send("email.StartEmailProcess() OK");
            }catch(Exception e)
            {
                Syslog.Syslog.Send("email.StartEmailProcess() Error");
            }
        }
        /// <summary>
        /// Setting the queue to null is the stop signal; the loop sees it, breaks out, and any
        /// unsent messages are dropped. The wake lets a waiting thread see the signal, and Join
        /// waits for it to end.
        /// </summary>
        public static void StopEmailTxProcess()
        {
                try{lock (m_emailBox) { m_emailBox = null; }}catch (Exception e){}
                try { m_emailWake.Set(); } catch (Exception e) { }
                try { m_emailProcess.Join(); } catch (Exception e) { }
                Syslog.Syslog.Send("email.StopEmailProcess() OK");
        }
        private static void ProcessEmailList()
        {
            while (true)
            {
                email email = null;
                // After a stop the queue is null; locking on null would throw, so the check comes
                // first.
                if (m_emailBox == null){break;}
                try
                {
                    lock (m_emailBox)
                    {
                        if (m_emailBox.Count > 0)
                        {
                            email = m_emailBox[0];
                            m_emailBox.RemoveAt(0);
                        }
                    }
                }catch (Exception e)
                {
                    break;
                }
                if (email == null)
                {
                    // The thread waits when the queue is empty and runs again only when
                    // EnqueueEmail or the stop call wakes it.
                    try { m_emailWake.WaitOne(); } catch (Exception e){break;}
                    continue;
                }
                
                // Without a configured server, dequeued messages are dropped. A body beginning
                // with "<" is sent as HTML; a message with no body is sent empty.
                if (m_emailServer != null) 
                {
                    string body = email.body ?? String.Empty;
                    email.Send(email.destination, email.subject, body, m_emailServer.email_account, m_emailServer.email_password, m_emailServer.email_smtp_server, m_emailServer.email_smtp_port, m_emailServer.email_enable_ssl, body.StartsWith("<"));
                }                
            }
        }
        public static bool Send(string to, string subject, string emailContent, string emailAccount, string password, string smpt_server, int smpt_port, bool enable_ssl, bool IsBodyHtml = false)
        {
            
            try {
                using (MailMessage message = new System.Net.Mail.MailMessage())
                using (SmtpClient smtpClient = new SmtpClient(smpt_server, smpt_port))
                {
                    message.To.Add(new MailAddress(to));
                    message.From = new MailAddress(emailAccount);
                    message.Subject = subject;
                    message.IsBodyHtml = IsBodyHtml;
                    message.Body = emailContent;
                    NetworkCredential networkCredential = new System.Net.NetworkCredential(emailAccount.Split('@')[0], password);
                    smtpClient.EnableSsl = enable_ssl;
                    // Only the account's credentials are set; a failure is logged and reported as false.
                    smtpClient.Credentials = networkCredential;
                    smtpClient.Send(message);
                }
            }
            catch (Exception e){ Syslog.Syslog.Send("email.Send() " + e.Message); return false; }
            return true;
        }
    }
}
