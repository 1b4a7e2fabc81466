/*
 * Polls a serial GSM modem for received SMS and sends queued outgoing SMS, all on one background
 * thread. The constructor stores the port, its settings and the receive callback, and prepares the
 * thread; Start runs run. run opens the modem through CreateModem and then, while m_continue
 * holds, lists the stored messages with AT+CMGL and parses the unread ones with
 * GetAllSMSFromModemResponseAndEnqueueIts. It hands each one to the callback, sends at most one
 * queued SMS, and then clears the modem's memory. SendSMS may be called from other threads; it
 * shares m_txQueue with run under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syslog;

namespace tools
{
    // funciones que permiten adaptar GsmController para realizar I/O de SMS


    public class SMServices
    {

        /// <summary>
        /// m_modem is left non-null only if OpenSerial returned a value and both setup calls
        /// succeeded. In every other case it ends null, and run reads that as "wait 10 seconds and
        /// try again".
        /// </summary>
        private void CreateModem()
        {

            try
            {
                m_modem = new Modem();
               
                if (m_modem.OpenSerial(m_comm, m_commSettings) == null)
                {
                    // si retorna nulo no pudo detectar mensajeria ok
                    // cierra
                    try
                    {
                        m_modem.CloseSerial();
                    }
                    catch (Exception)
                    {
                    }
                    m_modem = null;

                    return;
                }
                m_modem.DetectAndSetDeletionCapabilities();
                // Text mode is needed because the parser below reads the listing as text headers
                // with quoted number fields.
                m_modem.SetTextModeForSMS();
            }
            catch (Exception )
            {
                // A half-set-up modem is not used; run creates it again.
                DeleteModem();
            }

            return;
        }

        /// <summary>
        /// m_modem always ends null, even if CloseSerial throws. With m_modem already null, the
        /// call throws and the exception is swallowed.
        /// </summary>
        private void DeleteModem()
        {
            try
            {
                m_modem.CloseSerial();
            }
            catch (Exception)
            {
            }
            m_modem = null;

        }

        /// <summary>
        /// Works through the listing one "REC UNREAD" header at a time, cutting the consumed text
        /// off modemResponse. The first quoted field after the status becomes the sender and the
        /// next line becomes the body. A missing marker or any parse exception ends the loop, and
        /// messages already added stay in rxlist.
        /// </summary>
        private void GetAllSMSFromModemResponseAndEnqueueIts(string modemResponse, List<SMS> rxlist)
        {
            try
            {
                // un trio \r\n no se de donde aarece en la respuesta del modem comom\n\r\n, debido a que si uso solo \n luego manda \r\n. extrañno
                modemResponse = modemResponse.Replace('\n', '\r');
            }
            catch (Exception)
            {
            }
            while (true)
            {
                try
                {
                    Int32 INDX;

                    String fromNumber = String.Empty;
                    INDX = modemResponse.IndexOf("REC UNREAD", StringComparison.OrdinalIgnoreCase);
                    if (INDX < 0) { break; }
                    // 11 skips the 10 characters of "REC UNREAD" plus the quote that closes the
                    // status field in a +CMGL header.
                    modemResponse = modemResponse.Substring(INDX + 11);

                    INDX = modemResponse.IndexOf(",\"+");
                    // The equality check makes sure the ",\"+" found is the first quoted field and
                    // not one further along. Without a leading '+', the number starts 2 characters
                    // after ",\"".
                    if (INDX < 0 || INDX != modemResponse.IndexOf(",\""))
                    {
                        INDX = modemResponse.IndexOf(",\"");
                        if (INDX < 0) { break; }
                        INDX += 2;
                    }
                    else
                    {
                        INDX += 3;
                    }
                    Int32 INDX_End = modemResponse.IndexOf("\"", INDX);
                    if (INDX_End < 0)
                    {
                        break;
                    }

                    fromNumber = modemResponse.Substring(INDX, INDX_End - INDX);
                    // Example: "5491112345678" (after the '+' is skipped) keeps its last 10
                    // characters, "1112345678".
                    if (fromNumber.Length > 10) { fromNumber = fromNumber.Substring(fromNumber.Length - 10, 10); }
                    
                    // The text starts on the line after the header, whatever its name and time fields hold.
                    modemResponse = modemResponse.Substring(modemResponse.IndexOf('\r', INDX_End) + 2);

                    INDX = modemResponse.IndexOf('\r');
                    // If no further '\r' exists, the -1 index makes Substring throw, and the catch
                    // ends parsing without this message.
                    String msg = modemResponse.Substring(0, INDX);

                    SMS sms = new SMS(fromNumber, msg);
                    rxlist.Add(sms);

                    // Only one '\r' is skipped; the search for the next header passes over the
                    // rest.
                    modemResponse = modemResponse.Substring(INDX + 1);
                }
                catch (Exception)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Body of the background thread; it closes the modem once m_continue turns false.
        /// </summary>
        void run()
        {
            CreateModem();

            List<SMS> rxlist = new List<SMS>();

        

            while (m_continue)
            {
                if (m_modem == null)
                {
                    try
                    {
                        System.Threading.Thread.Sleep(10000);
                    }
                    catch (Exception)
                    {
                    }
                    CreateModem();
                    continue;
                }

                try
                {

                    // Lists every stored message; only the unread ones are picked out by the
                    // parser.
                    String modemResponse = m_modem.SendATCommand("AT+CMGL=\"ALL\"", 0) ;

                    GetAllSMSFromModemResponseAndEnqueueIts(modemResponse, rxlist);

                    if (rxlist.Count > 0)
                    {
                        // Each callback runs in its own try, so one that throws does not stop the
                        // rest. Nothing is logged or delivered when no handler was given.
                        foreach (SMS sms in rxlist)
                        {
                            try
                            {
                                if (m_OnSmsReceivedCallbackHandler != null)
                                {
                                    Syslog.Syslog.Send("rx sms from " + sms.cellnumber +" msg:" + sms.content);
                                    m_OnSmsReceivedCallbackHandler(sms, m_OnSmsReceivedCB);
                                }
                                
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // The modem no longer answers: run creates it again after a pause.
                    DeleteModem();
                    continue;
                }




                // Only the head of the queue is tried each cycle. It is removed only after SendSMS
                // reports success, so a failed message is retried on the next cycle.
                SMS sendSMS = null;
                lock (m_txQueue)
                {

                    if (m_txQueue.Count > 0)
                    {
                        sendSMS = m_txQueue[0];
                    }
                }

                if (sendSMS != null)
                {
                    try
                    {
                        if (m_modem.SendSMS(sendSMS.cellnumber, sendSMS.content, 10000))
                        {
                            Syslog.Syslog.Send("tx sms to " + sendSMS.cellnumber +" msg:" + sendSMS.content);
                            lock (m_txQueue)
                            {
                                m_txQueue.RemoveAt(0);
                            }
                        }
                        else
                        {
                            // On failure the message stays at the head of m_txQueue, and the
                            // modem's DesatoraModem is called before the retry.
                            m_modem.DesatoraModem();
                        }
                    }
                    catch (Exception)
                    {
                    }

                }

                if (rxlist.Count > 0)
                {
                    // Deletes every message in the modem's memory, and only when something was
                    // received; rxlist is then cleared for reuse.
                    m_modem.DeleteAllSMS();
                    rxlist.Clear();
                }
            }

            DeleteModem();
        }

        /// <summary>
        /// Outgoing messages in FIFO order, shared between SendSMS callers and run; always used
        /// under its own lock.
        /// </summary>
        List<SMS> m_txQueue;

        Modem m_modem;

        System.Threading.Thread m_thread;

        OnSMSReceived m_OnSmsReceivedCallbackHandler;
        object m_OnSmsReceivedCB;
        string m_comm;
        string m_commSettings;

        bool m_continue = true;
        /// <summary>
        /// The thread is created here but not started until Start.
        /// </summary>
        public SMServices(string comm, string commSettings, OnSMSReceived cbh, object cb)
        {

            m_txQueue = new List<SMS>();
            m_thread = new System.Threading.Thread(run);

			m_OnSmsReceivedCallbackHandler = cbh;
			m_OnSmsReceivedCB = cb;
            m_comm = comm;
            m_commSettings = commSettings;

		}

        public void Start()
        {
            try
            {
                m_thread.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Join waits for the current cycle to finish, which may include the 10 s reopen pause or
        /// the 10 s send timeout.
        /// </summary>
        public void Delete()
        {
            m_continue = false;
            try
            {
                m_thread.Join();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only enqueues the message and returns before it is sent. There is no size limit.
        /// </summary>
        public void SendSMS(string target, string sms)
        {
            SMS sendSMS = new SMS(target, sms);
            lock (m_txQueue)
            {
                m_txQueue.Add(sendSMS);
            }
        }

        //------------------------------------//

        // resto es propio de esta capa
        public class SMS
        {
            public string cellnumber;
            public string content;

            public SMS(string cellnumber, string content)
            {
                this.cellnumber = cellnumber;
                this.content = content;
            }
        }
        /// <summary>
        /// cb receives the object given to the constructor, unchanged.
        /// </summary>
        public delegate void OnSMSReceived(SMS sms, Object cb);

    }
}
