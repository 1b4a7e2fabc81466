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
        /// Queues the message and wakes the sender thread. If the thread has not been started or is
        /// not suspended, Resume throws, and the catch hides it; the message stays queued until the
        /// thread next runs.
        /// </summary>
        public static void EnqueueEmail(email email)
        {
            try
            {
                lock (m_emailBox)
                {
                    m_emailBox.Add(email);
                }
                m_emailProcess.Resume();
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
        /// unsent messages are dropped. Resume wakes a suspended thread so it can see the signal,
        /// and Join waits for it to end.
        /// </summary>
        public static void StopEmailTxProcess()
        {
                try{lock (m_emailBox) { m_emailBox = null; }}catch (Exception e){}
                try { m_emailProcess.Resume(); } catch (Exception e) { }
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
                            email = (email)m_emailBox[0];
                            m_emailBox.RemoveAt(0);
                        }
                    }
                }catch (Exception e)
                {
                    break;
                }
                if (email == null)
                {
                    // The thread suspends itself when the queue is empty and runs again only when
                    // EnqueueEmail or the stop call resumes it.
                    try { Thread.CurrentThread.Suspend(); } catch (Exception e){break;}
                    continue;
                }
                
                // Without a configured server, dequeued messages are dropped. A body beginning
                // with "<" is sent as HTML.
                if (m_emailServer != null) 
                {
                    email.Send(email.destination, email.subject, email.body, m_emailServer.email_account, m_emailServer.email_password, m_emailServer.email_smtp_server, m_emailServer.email_smtp_port, m_emailServer.email_enable_ssl, email.body.StartsWith("<"));
                }                
            }
        }
        public static bool Send(string to, string subject, string emailContent, string emailAccount, string password, string smpt_server, int smpt_port, bool enable_ssl, bool IsBodyHtml = false)
        {
            
            try {
                MailMessage message = new System.Net.Mail.MailMessage();

                message.To.Add(new MailAddress(to));
                message.From = new MailAddress(emailAccount);
                message.Subject = subject;
                message.IsBodyHtml = IsBodyHtml;
                message.Body = emailContent;
                NetworkCredential networkCredential = new System.Net.NetworkCredential(emailAccount.Split('@')[0], password);
                SmtpClient smtpClient = new SmtpClient(smpt_server, smpt_port);
                smtpClient.EnableSsl = enable_ssl;
                // Only the account's credentials are set; any failure is reported only as false.
                smtpClient.Credentials = networkCredential;
                smtpClient.Send(message);
            }
            catch (Exception e){ return false; }
            return true;
        }
    }
}
