/*
 * A TCP server that lets Android phones work as SMS gateways. A listening thread accepts each
 * connection and gives it an SmsCell with two threads. RxProc parses STX/ETX-framed text from the
 * phone: IMEI registration, received SMS and send confirmations. Run takes messages from the
 * manager's shared queue and writes length-prefixed frames, plus a keepalive. Phones are kept by
 * IMEI in m_cellsConnecteds, which is locked for changes. Callers can send straight to one phone,
 * broadcast, or queue a message for whichever phone takes it first. Queue_send2Vias blocks until a
 * reply from the same target arrives through the same phone, or until its deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Management;


namespace tools
{
    /* Modo de uso: 
     * 
     * Uso para recepcion y tx
     *      1-) Proveer la funcion CallbackHander de este objeto
     *      2-) Se declara el objeto, se registra CallbackHander con Cell_setCallbackHandler y Start()
     *      3-) Cuando el celular se conecta y envía su IMEI queda enlistado en GetListOfCellsConected
     *      4-) Enviar un mensaje usando Cell_sendSMS (<IMEI>,<phoneNumber>,<mensaje>)
     * 
     * Uso solo recepcion:
     *      1-) Proveer la funcion CallbackHander de este objeto
     *      2-) Se declara el objeto, se registra CallbackHander con Cell_setCallbackHandler y Start()
     * 
     * Uso solo envio:
     *      1-) Declarar el objeto y hacer Start
     *      2-) Cuando el celular se conecta y envía su IMEI queda enlistado en GetListOfCellsConected
     *      3-) Enviar un mensaje usando Cell_sendSMS (<IMEI>,<phoneNumber>,<mensaje>) o Queue_send
     *      
     */
    
    public class SmsCellManager
    {
        /***********************************************************
        * 
        * Protocolo de comunicaciones
        * Los mensajes que envia el server tienen 2 bytes que indican la longitud del mismo
        * Los mensajes que recibe el server van entre STX (0x02) y ETX (0x03)
        * 
        *  Android CELL ---> TCP SERVER  Initial send STX IMEI|<IMEI number> ETX
        *  Android CELL ---> TCP SERVER  Rx SMS STX DATA|<cell number>|<sms content> ETX
        *  Android CELL <--- TCP SERVER  Tx SMS L[0]L[1]<cell number>|<sms content>
        *  Android CELL ---> TCP SERVER  Tx transmissión concretada STX SENT|OK ETX or STX SENT|FAIL ETX
        *  
        * 
        * ***********************************************************/

        const int DEFAULT_QUEUE_SIZE = 10;
        /// <summary>
        /// Default reception wait for two-way messages, in milliseconds (50 s).
        /// </summary>
        const int SmsTxRx_TIMEOUT = 50000;
        /// <summary>
        /// Bytes per stream read; a frame may span several reads because the string builder keeps
        /// its content between them.
        /// </summary>
        const int SMSMSMGRrxBufferSize = 144;
        /// <summary>
        /// A DATA frame whose content starts with this prefix is sent straight back to its source
        /// through the same phone instead of being delivered.
        /// </summary>
        const string SmsTxTx_IdentifyMe_REQUEST = "SmsTxTx_IdentifyMe";
        /// <summary>
        /// Sleep step in milliseconds for the Run loop and for Send's wait, so Send timeouts are
        /// counted in 100 ms steps.
        /// </summary>
        const int SmsCell_runThread_minCycleTime = 100;
        /// <summary>
        /// Polling period in milliseconds of Queue_send2Vias.
        /// </summary>
        const int SmsTxTx_RETRY_CYCLE = 25;

        /// <summary>
        /// INIT until the listener runs, DOWN after the listener fails to start or an accept fails,
        /// OK while waiting for connections.
        /// </summary>
        public enum Status {
            INIT = 0,
            DOWN,
            OK }
        /// <summary>
        /// Returns the live dictionary itself. Other threads change it under a lock on the
        /// dictionary, so a caller enumerating it should take the same lock. Entries may include
        /// socketless cells created by Cell_setCallbackHandler.
        /// </summary>
        public Dictionary<string, SmsCell> GetListOfCellsConected()
        {
            return m_cellsConnecteds;
        }
        
        Dictionary<string, SmsCell> m_cellsConnecteds;
        bool m_continue;
        TcpListener m_tcpListener = null;
        Thread m_listenThread = null;
        

        

        Status m_status;
        String m_status_descrip = String.Empty;

        CallbackHander m_callbackHandler;
        Object m_callbackHandlerArg;

        public Status status { get { return m_status; } }

        /// <summary>
        /// Shared outgoing queue; every SmsCell's Run thread takes from its head. Its size is
        /// bounded by m_queueMaxSize only in Queue_send and Queue_send2Vias.
        /// </summary>
        List<Message> m_queue = new List<Message>();
        int m_queueMaxSize = DEFAULT_QUEUE_SIZE;

        /// <summary>
        /// Two-way messages already handed to a phone and waiting for a reply. RxProc searches it
        /// by sender number and IMEI.
        /// </summary>
        List<Message> m_mensajes2ViasEsperandoRespuesta = new List<Message>();

        /// <summary>
        /// One outgoing SMS and, for a two-way message, the state a caller waits on for the reply.
        /// </summary>
        internal class Message
        { 
            public string msg { get; set; }
            public string target { get; set; }
            public int transmissionTimeout { get; set; }
            public bool transmitedOk { get; set; }

            private List<Message> m_containerList { get; set; }
            /// <summary>
            /// Set by Run to the IMEI of the phone that sent the message, so a reply is matched
            /// only when it comes back through that phone.
            /// </summary>
            public string imeiEnvia_msg2Vias { get; set; }
            public bool es_msg2Vias { get; set; }
            /// <summary>
            /// Deadline in DateTime ticks for the whole send-and-reply exchange.
            /// </summary>
            public long timeout_msg2Vias { get; set; }
            public string response_msg2Vias { get; set; }

            /// <summary>
            /// The setter keeps list membership in step with the property. null to list adds the
            /// message; list to null removes it; one list to another removes and then adds.
            /// Assigning the list already held does nothing. The message is locked first, then each
            /// list as it is touched.
            /// </summary>
            public List<Message> containerList
            {
                get { return m_containerList; }
                set { 
                    lock(this) { 
                        if (m_containerList == null) {
                            if (value != null) {
                                lock(value) { value.Add(this); }
                                m_containerList = value;
                            }
                        } else {
                            if (value == null) { 
                                lock (m_containerList) { m_containerList.Remove(this); }
                                m_containerList = null;
                            } else if (m_containerList != value)  { // cambio squivocado no deberia pasar ???
                                lock (m_containerList) { m_containerList.Remove(this); }
                                lock (value) { value.Add(this); }
                                m_containerList = value;
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// The deadline counts from construction: for example, 10000 ms transmission and the
            /// default 50000 ms reception give 60 s from now. Time spent waiting in the queue
            /// therefore counts against it.
            /// </summary>
            public Message(string msg, string target, int transmissionTimeout, bool es2Vias=false, int receptionTimeout=SmsTxRx_TIMEOUT)
            {
                this.msg = msg;
                this.target = target;
                this.transmissionTimeout = transmissionTimeout;
                this.transmitedOk = false;

                imeiEnvia_msg2Vias = null;
                es_msg2Vias = es2Vias;
                DateTime now = DateTime.Now;
                now = now.AddMilliseconds(transmissionTimeout+receptionTimeout);
                timeout_msg2Vias = now.Ticks;
                response_msg2Vias = null;

                m_containerList = null;
            
            }
           
        };

        /// <summary>
        /// One connected phone: its socket, the reader and sender threads, and the handler that
        /// gets its received SMS.
        /// </summary>
        public class SmsCell 
        {
            public enum State {INITIAL=0, DISCONNECTED, CONNECTED }
            State m_state;

            CallbackHander m_callbackHandler;
            Object m_callbackHandlerArg;

            TcpClient m_socket;
            Thread m_rxThread;
            Thread m_runThread;


            internal SmsCellManager m_smsManager;
            /// <summary>
            /// Deadline in ticks. touchKeepalive_timestamp sets it 40 s ahead, and every received
            /// batch or successful send pushes it forward. When Run finds it passed while idle, it
            /// sends a keepalive frame.
            /// </summary>
            long m_keepalive_timestamp;
            void touchKeepalive_timestamp()
            {
                m_keepalive_timestamp = DateTime.Now.AddSeconds(40).Ticks;
            }
            
            String m_imei = String.Empty;

            /// <summary>
            /// standby is idle; enviando is set while Send waits for the phone's SENT frame; RxProc
            /// turns enviando into enviado_ok or enviado_fail.
            /// </summary>
            enum SendState { standby = 0, enviando, enviado_ok, enviado_fail }
            SendState m_sendState;

            

            /// <summary>
            /// Copies the manager's default handler as it stands now, so later default changes do
            /// not reach this cell. socket is null for the placeholder cells made by
            /// Cell_setCallbackHandler.
            /// </summary>
            internal SmsCell(TcpClient socket, SmsCellManager smsManager)
            {
                m_socket = socket;
                m_smsManager = smsManager;
                if (smsManager.m_callbackHandler != null)
                {
                    m_callbackHandler = smsManager.m_callbackHandler;
                    m_callbackHandlerArg = smsManager.m_callbackHandlerArg;
                }

            }
            /// <summary>
            /// Closing the socket first ends the blocking Read in RxProc and the Connected loop in
            /// Run, so the Joins after it can return.
            /// </summary>
            internal void Destroy()
            {
                this.SendLog( "Destruyendo" );
                if (m_socket != null)
                {
                    try { m_socket.Close(); }
                    catch (Exception) { }
                }

                if (m_rxThread != null)
                {
                    try { m_rxThread.Join(); }
                    catch (Exception) { }
                    m_rxThread = null;
                }

                if (m_runThread != null)
                {
                    try { m_runThread.Join(); }
                    catch (Exception) { }
                    m_rxThread = null;
                }

            }


            internal State GetState() { return m_state; }

            // el celular me envio su imei, a ver si ya me conocia
            private void OnIMEI_received(String imei_received)
            {
                SmsCell sms_instancePreviousCreated = null;

                if (m_smsManager.m_cellsConnecteds.ContainsKey(imei_received))
                {

                    sms_instancePreviousCreated = m_smsManager.m_cellsConnecteds[imei_received];

                    if (this == sms_instancePreviousCreated)
                    {
                        this.SendLog("OnIMEI_received: " + imei_received + ". IMEI ya estaba lista y mismo objeto");
                        m_state = State.CONNECTED;
                        return;
                    }

                    this.SendLog ("OnIMEI_received: " + imei_received + ". IMEI ya estaba lista. Retomando handlers");
                    m_callbackHandler = sms_instancePreviousCreated.m_callbackHandler;
                    m_callbackHandlerArg = sms_instancePreviousCreated.m_callbackHandlerArg;

                    lock (m_smsManager.m_cellsConnecteds) { m_smsManager.m_cellsConnecteds.Remove(imei_received); }
                    // Destroy joins the old cell's threads, and its Run removes the same IMEI from
                    // the dictionary. That finishes before this cell adds itself below, so the new
                    // entry is not removed.
                    sms_instancePreviousCreated.Destroy();

                }
                else
                {
                    this.SendLog("OnIMEI_received: " + imei_received);
                }


                // After identification, a read that gets nothing for an hour (3600000 ms) throws,
                // which ends RxProc.
                m_socket.ReceiveTimeout = 3600000;
                m_imei = imei_received;
                m_state = State.CONNECTED;

                // Start already set m_rxThread, so this branch does not run for cells started by
                // the listener.
                if (m_rxThread == null)
                {
                    m_rxThread = new Thread(this.Run);
                    m_rxThread.Start();
                }

                lock (m_smsManager.m_cellsConnecteds) { m_smsManager.m_cellsConnecteds.Add(imei_received, this); }
                this.SendLog("OnIMEI_received. Enlistados: " + m_smsManager.m_cellsConnecteds.Count);

                
            }

            /// <summary>
            /// Collects the decoded bytes between 0x02 and 0x03 and, at each 0x03, splits the text
            /// into at most three fields on '|', so SMS content may itself contain '|'. Reading
            /// ends on an exception, a zero-byte read or a closed socket. The method then closes
            /// the socket and sets DISCONNECTED, which also ends Run's loop.
            /// </summary>
            private void RxProc()
            {
                
                Byte[] buffer = new Byte[SMSMSMGRrxBufferSize];
                StringBuilder stringBuilder = new StringBuilder();
                // What the phone sends is UTF-8; the decoder keeps a character whose bytes arrive over several reads.
                Decoder decoder = Encoding.UTF8.GetDecoder();
                // One input byte can complete a character that needs a UTF-16 surrogate pair, so
                // there is room for two chars.
                char[] chars = new char[2];

                NetworkStream stream = null;
                
                try
                {
                    stream = m_socket.GetStream();
                    m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    
                }
                catch (Exception) { 
                    // error casi seguro de acceso no permitido tras cierre
                    try
                    {
                        // Once the socket is closed, the Connected check below is false, so the
                        // null stream is never read.
                        m_socket.Close();
                    }
                    catch (Exception)
                    {

                    }
                }

                while (m_socket.Connected)
                {
                    int rxedBytesCount = 0;
                    try
                    {
                        rxedBytesCount = stream.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception ee)
                    {
                        SendLog("Exception:" + ee.Message);
                        break;
                    }

                    if (rxedBytesCount > 0)
                    {
                        touchKeepalive_timestamp();
                        for (int i = 0; i < rxedBytesCount; i++)
                        {
                            if (buffer[i] == '\x02')
                            {   // reinicia la concatenacion
                                stringBuilder.Clear();
                                // A new STX discards any partial frame together with the decoder's
                                // pending bytes.
                                decoder.Reset();
                            }
                            else if (buffer[i] == '\x03')
                            {
                                String []data4check = stringBuilder.ToString().Split(new char[] { '|' }, 3);
                                    
                                if (data4check[0]=="IMEI" && data4check.Length>=2)
                                {
                                    OnIMEI_received(data4check[1]);
                                }
                                
                                else if (data4check[0] == "DATA" && data4check.Length>=3 )
                                {
                                    try
                                    {
                                        String mobilePhoneNumberSourceOrImei = data4check[1];
                                        String msg = data4check[2];

                                        if (msg.StartsWith (SmsTxTx_IdentifyMe_REQUEST) )
                                        {
                                           // No wait for the SENT answer: only this thread reads it.
                                           this.Send ( msg,mobilePhoneNumberSourceOrImei,         0) ;
                                        }
                                        else
                                        {
                                            // A reply matches a waiting two-way message whose
                                            // target equals the sender and that was sent through
                                            // this phone's IMEI. It is stored on that message,
                                            // where Queue_send2Vias polls for it, and is not
                                            // passed to the callback.
                                            Message msg2Vias = m_smsManager.Queue_find2Vias(m_smsManager.m_mensajes2ViasEsperandoRespuesta, mobilePhoneNumberSourceOrImei,m_imei);
                                            if (msg2Vias != null)
                                            {
                                                msg2Vias.response_msg2Vias = msg;
                                            }
                                            else if (m_callbackHandler != null)
                                            {
                                                m_callbackHandler(m_callbackHandlerArg, msg, mobilePhoneNumberSourceOrImei);
                                            }
                                        }

                                    }
                                    catch (Exception ee)
                                    {
                                        SendLog(ee.Message);
                                    }
                                }
                                else if (data4check [0] =="SENT" && data4check.Length==2 )
                                {
                                    // A SENT frame counts only while Send is waiting; one arriving
                                    // after the wait ended is ignored.
                                    if (m_sendState  == SendState.enviando)
                                    {
                                        m_sendState = data4check[1].Equals("OK") ? SendState.enviado_ok : SendState.enviado_fail;
                                    }
                                }
                                else
                                {
                                    SendLog(" Y ESTO QUE FUE ? " + stringBuilder.ToString());
                                }
                            
                                // Clears after every frame, including unknown ones, so the next
                                // frame starts empty even without an STX.
                                stringBuilder.Clear();
                            }
                            else
                            {
                                stringBuilder.Append(chars, 0, decoder.GetChars(buffer, i, 1, chars, 0));
                            }
                        }
                    }
                    else
                    {
                        SendLog("rxBytes:" + rxedBytesCount);
                        break;  // el celular cerró la conexión
                    }


                }
                // si la comunicacion falla deja el objeto disponible para eliminar por el thread que lo creo
                try
                {
                    m_socket.Close();
                }
                catch (Exception)
                {
                }
                // The dictionary entry remains until Run's loop ends and removes it.
                m_state = State.DISCONNECTED;
            }

            /// <summary>
            /// Sender loop. While no send is pending, it takes one queued message and sends it with
            /// that message's transmission timeout, blocking inside Send until the phone confirms.
            /// After disconnection it removes this cell's IMEI from the dictionary.
            /// </summary>
            private void Run()
            {
                touchKeepalive_timestamp();

                while (m_socket.Connected)
                {
                    if (m_sendState == SendState.standby)
                    {
                        Message msg = m_smsManager.Queue_get();
                        if (msg != null)
                        {
                            msg.imeiEnvia_msg2Vias = m_imei;
                            msg.transmitedOk = this.Send(msg.msg, msg.target, msg.transmissionTimeout);
                            if (msg.es_msg2Vias)
                            {
                                // containerList still names m_queue because Queue_get removed the
                                // message directly. The setter's Remove from m_queue does nothing,
                                // and the message is added to the waiting list once Send has
                                // returned.
                                msg.containerList = m_smsManager.m_mensajes2ViasEsperandoRespuesta;
                            }
                            // Skipping the sleep drains several queued messages in a row.
                            continue; // vuelve a leer si hay mas de una entrada en espera
                        }
                    }
                    
                    try
                    {
                        System.Threading.Thread.Sleep(SmsCell_runThread_minCycleTime);
                    }
                    catch (Exception)
                    {
                    }

                    // Keepalives are sent only while no Send is waiting for a confirmation.
                    if ((m_keepalive_timestamp < DateTime.Now.Ticks) && (m_sendState == SendState.standby))
                    {
                        try
                        {
                            // The two-byte length first, as in every frame to the phone.
                            m_socket.Client.Send(new byte[] { 0, 4 }.Concat(Encoding.UTF8.GetBytes("hola")).ToArray());
                            this.touchKeepalive_timestamp();
                        
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                    

                try
                {
                    lock (m_smsManager.m_cellsConnecteds) { m_smsManager.m_cellsConnecteds.Remove(m_imei); }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Returns false at once while another send is waiting. The frame is a 2-byte
            /// big-endian length followed by the UTF-8 payload "destination|msg". Example:
            /// "5551234" and "hi" give "5551234|hi", 10 bytes, sent as 0x00 0x0A and then the
            /// bytes. With a timeout, it waits for RxProc's SENT answer and returns true only for
            /// OK. With 0 it returns true once every byte is written.
            /// </summary>
            internal Boolean Send(String msg, String destination, int timeoutMilisegundos)
            {

                if (m_sendState != SendState.standby) { return false; }

                Boolean retVal = false;

                this.SendLog("Enviando SMS: " + msg);

                try
                {
                    String data = destination + "|" + msg;
                    Byte[] dataBytes = Encoding.UTF8.GetBytes(data);

                    Byte[] transmitBytes = new Byte[dataBytes.Length + 2];

                    ByteOrder.putUInt16((UInt16)dataBytes.Length, ByteOrder.Endian.big_endian, transmitBytes, 0, 2);

                    dataBytes.CopyTo(transmitBytes, 2);
                    
                    if (m_socket.Client.Send(transmitBytes) == transmitBytes.Length)
                    {
                        this.touchKeepalive_timestamp();
                        if (timeoutMilisegundos > 0)
                        {
                            m_sendState = SendState.enviando;
                            // Example: 1000 ms checks the state up to 10 times, 100 ms apart.
                            for (int i = timeoutMilisegundos; i > 0; i -= SmsCell_runThread_minCycleTime)
                            {
                                try { System.Threading.Thread.Sleep(SmsCell_runThread_minCycleTime); }
                                catch (Exception) { }
                                if (m_sendState != SendState.enviando) { break; }
                            }
                            SendState state = m_sendState;
                            m_sendState = SendState.standby;
                            retVal = state == SendState.enviado_ok;
                        } else
                        {
                            retVal = true;
                        }
                    }
                }
                catch (Exception)
                {
                    retVal = false;
                }

                // Every path, including exceptions, leaves the cell in standby for the next send.
                m_sendState = SendState.standby;

                return retVal;
            }

            private void SendLog(string msg)
            {
            }



            internal void SetCallBackHandler(CallbackHander cbh, object arg)
            {
                m_callbackHandler = cbh;
                m_callbackHandlerArg = arg;
            }

            /// <summary>
            /// Both threads work on the same socket; Run starts sending queued messages even before
            /// the phone has identified itself.
            /// </summary>
            internal void Start()
            {
              
                    m_rxThread = new Thread(RxProc);
                    m_rxThread.Start();
                
                    m_runThread = new Thread(Run);
                    m_runThread.Start();

                

            }


        }

        /// <summary>
        /// cb is the argument registered with the handler; sourcePhone is the number field of the
        /// DATA frame.
        /// </summary>
        public delegate void CallbackHander(Object cb, String sms, String sourcePhone);
        



        /// <summary>
        /// Unknown IMEIs report INITIAL, the same value as a placeholder cell or a phone that has
        /// not yet identified itself.
        /// </summary>
        public SmsCell.State Cell_getStatus (string imei)
        {
            lock (m_cellsConnecteds)
            {
                if (!m_cellsConnecteds.ContainsKey(imei)) { return SmsCell.State.INITIAL; }
                return m_cellsConnecteds[imei].GetState();
            }
        }


        /// <summary>
        /// Sends to every connected phone without waiting for confirmations and counts the frames
        /// fully written. The whole loop runs under the dictionary lock.
        /// </summary>
        public int Cell_sendBroadcastSMS (string target, string message)
        {
            int enviados = 0;
            lock (m_cellsConnecteds)
            foreach (SmsCell sc in m_cellsConnecteds.Values)
            {
                if (sc.GetState() == SmsCell.State.CONNECTED)
                {
                    if (sc.Send(message, target, 0))
                    {
                        enviados++;
                    }
                }
            }
            return enviados;
        }

        /// <summary>
        /// Returns false for an unknown IMEI, a phone that is not connected, or a failed send. With
        /// a timeout the caller blocks until the phone confirms.
        /// </summary>
        public Boolean Cell_sendSMS (string imei, string target, string message, int timeoutMilisegundos = 0 )
        {
            SmsCell sc = null;
            lock (m_cellsConnecteds) { if (m_cellsConnecteds.ContainsKey(imei)) { sc = m_cellsConnecteds[imei]; } }
            if (sc != null)
            {
                if (sc.GetState() == SmsCell.State.CONNECTED)
                {
                    return sc.Send(message, target, timeoutMilisegundos);
                }
            }
            return false;
        }



        /// <summary>
        /// A null or empty IMEI sets the default handler, which only cells created afterwards copy.
        /// A known IMEI replaces that cell's handler. An unknown IMEI gets a placeholder cell with
        /// no socket; when the phone identifies, OnIMEI_received takes over its handler and
        /// destroys it.
        /// </summary>
        public void Cell_setCallbackHandler(string imeiOrNull, CallbackHander cbh=null, Object arg=null)
        {
            if (String.IsNullOrEmpty(imeiOrNull))
            {   // el handler pasa a ser default esto si es que ya no existe
                m_callbackHandler = cbh;
                m_callbackHandlerArg = arg;
                return;
            }

            // estos metodos son llamados generalmente por el thread del sms manager, pero cabe protegerme por si no es este caso
            SmsCell sc = null;
            lock (m_cellsConnecteds) { if (m_cellsConnecteds.ContainsKey(imeiOrNull)) { sc = m_cellsConnecteds[imeiOrNull]; } }
            if (sc == null)
            {
                // creo una instancia solo para recordar el handler, porque esto el IMEI no conocido
                // adelanta el handler de la intancia del smsManager al del celular para poder usar otro
                sc = new SmsCell(null, this);
                lock (m_cellsConnecteds) { m_cellsConnecteds.Add(imeiOrNull, sc); }
            }
            sc.SetCallBackHandler(cbh, arg);            
        }

        

        /// <summary>
        /// The outer loop retries starting the listener every 5 s. Any accept error, including the
        /// one Stop causes, stops the listener and returns to the outer loop, which exits once
        /// m_continue is false.
        /// </summary>
        private void ListenForClients()
        {
            while (m_continue)
            {

                m_status_descrip = "Colocando socket a la escucha";
                try
                {
                    m_tcpListener.Start();
                    
                }
                catch (Exception e)
                {
                    m_status = Status.DOWN;
                    m_status_descrip = "Error colocando socket a la escucha. " + e.Message;
                    try
                    {
                        System.Threading.Thread.Sleep(5000);
                    }
                    catch (Exception)
                    {
                    }

                    continue;
                }

                while (m_continue)
                {
                    try
                    {
                        m_status = Status.OK;
                        m_status_descrip = "Socket a la escucha";

                        TcpClient client=m_tcpListener.AcceptTcpClient();

                        m_status_descrip = "Conexion entrante";

                        
                        
                        try
                        {
                            // The new cell is not in the dictionary until it sends its IMEI; until
                            // then only its own threads hold it.
                            SmsCell sms_newInstance = new SmsCell (client, this) ;
                            sms_newInstance.Start();
                            try
                            {
                                System.Threading.Thread.SpinWait(100);
                            }
                            catch (Exception)
                            {
                            }

                        }
                        catch (Exception)
                        {

                            try{ client.Close();}catch(Exception){}
                            
                            m_status_descrip="Error creando instancia de objeto que atiende elemento conectado.";
                        }


                    }
                    catch (Exception e)
                    {
                        try{ m_tcpListener.Stop();}catch(Exception){}
                        m_status = Status.DOWN;
                        m_status_descrip = "Socket cerrado: " + e.Message;

                        break;  // sale del while
                    }
                }
            }


        }


        /// <summary>
        /// ParameterizedThreadStart passes the manager as arg.
        /// </summary>
        static void ListenForClients(Object arg)
        {
            ((SmsCellManager)arg).ListenForClients();
        }
        public SmsCellManager(int tcpPort)
        {
            this.m_status_descrip = "Creada instancia";
            m_cellsConnecteds = new Dictionary<string, SmsCell>();
            // Listens on all local interfaces; nothing runs until Start.
            m_tcpListener = new TcpListener(IPAddress.Any, tcpPort);
            m_status = Status.INIT;
            m_listenThread = new Thread(new ParameterizedThreadStart(SmsCellManager.ListenForClients));

            this.m_status_descrip = "Instancia creada";

        }

        public void Start()
        {
            m_continue = true;
            try
            {
                m_status_descrip = "Iniciando tarea...";
                // After a Stop the thread has ended and cannot start again: a new one listens.
                if (m_listenThread.ThreadState == ThreadState.Stopped) m_listenThread = new Thread(new ParameterizedThreadStart(SmsCellManager.ListenForClients));
                m_listenThread.Start(this);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stopping the listener unblocks AcceptTcpClient so the Join can return. The cells are
        /// destroyed from a copy of the keys, because their Run threads remove entries while this
        /// loop runs.
        /// </summary>
        public void Stop()
        {
            m_continue = false;
            try
            {
                m_tcpListener.Stop();
                
            }
            catch (Exception)
            {
            }
            try
            {
                m_listenThread.Join();
            }
            catch (Exception)
            {
            }

            try
            {
                String[] imeiElems = new String[m_cellsConnecteds.Keys.Count];
                m_cellsConnecteds.Keys.CopyTo(imeiElems, 0);
                foreach (String imei in imeiElems)
                {
                    try
                    {
                        m_cellsConnecteds[imei].Destroy();
                    }
                    catch (Exception)
                    {
                    }

                }
            }
            catch(Exception)
            {
            }

        }


        /// <summary>
        /// Values of zero or less are ignored. Lowering the size below the current count keeps the
        /// queued messages and only refuses new ones.
        /// </summary>
        public void Queue_setMaxSize(int  size)
        {
            if (size > 0) { m_queueMaxSize = size; }
        }
        /// <summary>
        /// One-way message taken by whichever phone polls first; returns false when the queue is
        /// full.
        /// </summary>
        public Boolean Queue_send(String target, String message, int transmissionTimeout)
        {
            Message msg = new Message(message, target, transmissionTimeout);
            lock (m_queue)
            {
                if (m_queue.Count < m_queueMaxSize)
                {
                    m_queue.Add(msg);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Can be negative after Queue_setMaxSize lowers the limit.
        /// </summary>
        public int Queue_space()
        {
            lock (m_queue)
            {
                return m_queueMaxSize - m_queue.Count;
            }
        }

        internal Message Queue_get()
        {
            Message msg = null;
            lock (m_queue)
            {
                if (m_queue.Count>0)
                {
                    msg = m_queue[0];
                    m_queue.RemoveAt(0);
                }
            }

            return msg;
        }

        /// <summary>
        /// Returns the first match. A null imei matches any phone, and one-way messages never
        /// match.
        /// </summary>
        internal Message Queue_find2Vias(List<Message> lista, String target ,String imei = null)
        {
            lock (lista)
            {
                if (lista.Count > 0)
                {
                    foreach (Message msg in lista)
                    {
                        if (msg.es_msg2Vias && msg.target.Equals(target))
                        {
                            if (imei == null) { return msg; }
                            if (imei.Equals(msg.imeiEnvia_msg2Vias)) { return msg; }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null if the queue already holds a two-way message for this target, if the queue
        /// is full, or if the deadline passes. Otherwise it polls every 25 ms. With rxTimeout of 0
        /// or less it returns an empty string once transmitted; otherwise it returns the reply
        /// text. Example: 10000 and 20000 give a deadline 30 s after the message is created.
        /// </summary>
        public string Queue_send2Vias(string target, string message, int txTimeout, int rxTimeout)
        {

            // busca si ya hay uno en cola para ese target
            Message msg = Queue_find2Vias(m_queue, target);
            if (msg != null)
            {
                return null; // ya hay uno en espera para este target
            }

            msg = new Message(message, target, txTimeout, true , rxTimeout);

            lock (m_queue)
            {
                if (m_queue.Count >= m_queueMaxSize)
                {
                    return null;    // cola llena
                }
                // The setter adds the message to m_queue; taking the same lock again inside the
                // setter is allowed.
                msg.containerList = m_queue;
            }
            
            // bloquea hasta que reciba la respuesta, lo que permite una respuesta sincronica desde la transmsion
            while (true)
            {
                try
                {
                    System.Threading.Thread.Sleep(SmsTxTx_RETRY_CYCLE);

                    if (rxTimeout <= 0)
                    {
                        if (msg.transmitedOk)
                        {
                            msg.response_msg2Vias = String.Empty;
                            break; // rx no es esperada.
                        }
                    }
                    else if (msg.response_msg2Vias != null)
                    {
                        break; // respuesta recibida
                    }
                    
                    if (DateTime.Now.Ticks > msg.timeout_msg2Vias) { break; } // pasó el tiempo limite dada la transmision y la recepcion
                }
                catch (Exception) { break; }
            }
            // Takes the message out of whichever list still holds it, so an unsent message is not
            // sent later and a late reply finds nothing to match.
            msg.containerList = null;
            return msg.response_msg2Vias;
        }


    }

}
