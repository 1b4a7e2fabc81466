/*
 * Keeps a session open with a call manager's text protocol over TCP and turns the packets that
 * arrive into status changes on ExtensionTable entries. RunProc takes events from a queue and
 * applies the transition table built by FSM_init, running each row's actions in order. RxProc
 * frames incoming text into packets and hands them to ProcessPacketReceivedFromAsteriskManager,
 * which raises further events or calls the event handler. Outgoing messages are built as text
 * blocks ending in a blank line and appended to m_sout, which TxProc sends one at a time. RxProc
 * and TxProc both report socket failures as SocketFail events. All three loops share m_continue,
 * guarded by lock(this), as their stop flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Web;
using System.Text;
using System.Security.Cryptography;

using tools;
namespace AMI
{
    /// <summary>
    /// Keeps a live connection to the exchange's management interface. Three threads do the work:
    /// RunProc runs the state machine, TxProc sends queued text and RxProc splits incoming text
    /// into packets. Idle threads wait on their own wake event, which keeps a wake that comes
    /// before the wait.
    /// </summary>
    public class AMConsole : IDisposable
    {
            /// <summary>
            /// Connection states. MaxState is not a real state: it sizes the table FSM_init builds,
            /// and that table is indexed by (int)State.
            /// </summary>
            public enum State
            {
                Initial,
                ConnectingSocket,
                Login,
                Standby,

                MaxState,
            };
            /// <summary>
            /// Inputs to the state machine. MaxEvent is the value FSM_dequeueEvent returns for an
            /// empty queue, and FSM_dispatchEvent ignores it.
            /// </summary>
            private enum Event
            {
                Start,
                Shutdown,
                SocketConnected,
                SocketFail,
                LoginOK,
                LoginFail,
                PeerlistComplete,
                SendAction,

                MaxEvent,
            };
            /// <summary>
            /// Steps a transition can run. FSM_executeAction maps each value to one Act_ method,
            /// and all of them run on the RunProc thread.
            /// </summary>
            private enum Action
            {
                ConnectSocket,
                ResumeTxProc,
                ResumeRxProc,
                EnqueueLogin,
                EnqueueSippeers,
                EnqueueGetAllExtensionState,
                Delay10,
                Delay3,
                SendAction,
                FlushActions,
                Shutdown,
            };
            /// <summary>
            /// One row of the table. When evento arrives in the owning state, the actions run in
            /// array order and then the state becomes newState.
            /// </summary>
            private struct TransitionState
            {
                public Event evento;
                public State newState;
                public Action[] actions;

                public TransitionState(Event evento, State newState, Action[] actions)
                {
                    this.evento = evento;
                    this.newState = newState;
                    this.actions = actions;
                }
            }
            private struct StateDefinition
            {
                public State state;
                public TransitionState[] transitions;

                public StateDefinition(State state, TransitionState[] transitions)
                {
                    this.state = state;
                    this.transitions = transitions;
                }
            }
            /// <summary>
            /// Only FSM_dispatchEvent and RunProc write this, both on the RunProc thread.
            /// SendAction and GetFSMState read it from other threads without a lock.
            /// </summary>
            State m_fsmState;
            /// <summary>
            /// FIFO of pending events, locked on itself. Several threads add to it, and only
            /// RunProc removes from it.
            /// </summary>
            List<Event> m_fsmEventsList;
            StateDefinition[] m_fsm;

            /// <summary>
            /// Builds the table with one StateDefinition per state, stored at index (int)state. An
            /// event with no row in the current state has no effect there. For example, a
            /// SendAction event that arrives in Login or ConnectingSocket is dropped, and the
            /// AMAction stays in m_amActionsList.
            /// </summary>
            private static StateDefinition[] FSM_init()
            {
                var fsm = new StateDefinition[(int)State.MaxState];

                TransitionState[] ts_init = {
                        new TransitionState(Event.Start, State.ConnectingSocket, new Action[] { Action.ConnectSocket }),
                        new TransitionState(Event.Shutdown, State.Initial, new Action[] { Action.Shutdown } ),
                    };
                fsm[(int)State.Initial] = new StateDefinition(State.Initial, ts_init);

                // On SocketFail the connection is tried again after 10 s, and RxProc is woken 3 s
                // after that. These sleeps block RunProc, so every other queued event waits about
                // 13 s. TxProc is not woken here; it is woken later by the SocketConnected row.
                TransitionState[] ts_connectingSocket = {
                        new TransitionState(Event.SocketConnected, State.Login, new Action[] { Action.EnqueueLogin, Action.ResumeTxProc, Action.ResumeRxProc } ),
                        new TransitionState(Event.SocketFail, State.ConnectingSocket, new Action[] { Action.Delay10, Action.ConnectSocket, Action.Delay3, Action.ResumeRxProc } ),
                        new TransitionState(Event.Shutdown, State.Initial, new Action[] { Action.Shutdown } ),
                    };
                fsm[(int)State.ConnectingSocket] = new StateDefinition(State.ConnectingSocket, ts_connectingSocket);

                // LoginOK discards actions queued before the login, asks for the peer list and
                // wakes TxProc. LoginFail queues the login again at once, with no delay.
                TransitionState[] ts_login = {
                        new TransitionState(Event.LoginOK, State.Standby, new Action[] { Action.FlushActions, Action.EnqueueSippeers, Action.ResumeTxProc } ),
                        new TransitionState(Event.LoginFail, State.Login, new Action[] { Action.EnqueueLogin, Action.ResumeTxProc } ),
                        new TransitionState(Event.SocketFail, State.ConnectingSocket, new Action[] { Action.ConnectSocket, Action.ResumeTxProc, Action.ResumeRxProc } ),
                        new TransitionState(Event.Shutdown, State.Initial, new Action[] { Action.Shutdown } ),
                    };
                fsm[(int)State.Login] = new StateDefinition(State.Login, ts_login);

                // The SendAction row renders every pending AMAction in one go. PeerlistComplete,
                // raised when the peer list ends, queues one state query for each extension marked
                // OK.
                TransitionState[] ts_standby = {
                        new TransitionState(Event.SendAction, State.Standby, new Action[] { Action.SendAction, Action.ResumeTxProc } ),
                        new TransitionState(Event.SocketFail, State.ConnectingSocket, new Action[] { Action.ConnectSocket, Action.ResumeTxProc, Action.ResumeRxProc } ),
                        new TransitionState(Event.LoginFail, State.Login, new Action[] { Action.EnqueueLogin, Action.ResumeTxProc } ),
                        new TransitionState(Event.Shutdown, State.Initial, new Action[] { Action.Shutdown } ),
                        new TransitionState(Event.PeerlistComplete, State.Standby, new Action[] { Action.EnqueueGetAllExtensionState, Action.ResumeTxProc } ),
                    };
                fsm[(int)State.Standby] = new StateDefinition(State.Standby, ts_standby);

                return fsm;
            }

            /// <summary>
            /// The value can lag behind the transition being run, because m_fsmState changes only
            /// after a row's actions have finished.
            /// </summary>
            public State GetFSMState()
            {
                return m_fsmState;
            }

            private Config m_cfg;
            /// <summary>
            /// Stop flag for all three threads, read and written only under lock(this).
            /// Act_shutdown and Dispose clear it. Each loop checks it before it waits, so a stop is
            /// seen after the next wake.
            /// </summary>
            private bool m_continue;
            /// <summary>
            /// Act_ConnectSocket sets enableKeepalive on this object before it creates the socket,
            /// so the configuration object the caller passed in is changed.
            /// </summary>
            tools.ClientTcp.Configuration m_sockCfg;
            /// <summary>
            /// Null until the first ConnectSocket action creates it. Every later reconnect reuses
            /// the same object.
            /// </summary>
            tools.ClientTcp m_socket;

            private Thread m_txProc;
            private Thread m_rxProc;
            private Thread m_runProc;
            private AutoResetEvent m_txWake = new AutoResetEvent(false);
            private AutoResetEvent m_rxWake = new AutoResetEvent(false);
            private AutoResetEvent m_runWake = new AutoResetEvent(false);

            /// <summary>
            /// AMActions accepted by SendAction, waiting for the RunProc thread to turn them into
            /// text. Locked on itself.
            /// </summary>
            private List<AMAction> m_amActionsList;
            /// <summary>
            /// Passes framed packets from RxProc's parser to
            /// ProcessPacketReceivedFromAsteriskManager. Each packet is added and then taken at
            /// once on the same thread.
            /// </summary>
            private List<string> m_sin;
            /// <summary>
            /// Outgoing messages, each a complete block ending in a blank line. Producers append
            /// under the lock. Only TxProc removes from it, and only the head, after a successful
            /// send.
            /// </summary>
            private List<string> m_sout;
            /// <summary>
            /// InsertSippers lets PeerEntry events add extensions to ExtensionTable. Username and
            /// Secret are placed in the Login message.
            /// </summary>
            public class Config
            {
                public bool InsertSippers = false;
                public string Username = "uname";
                public string Secret = "secret";
            }

            /// <summary>
            /// Replaces the handler that receives every parsed Event packet; it is called on the
            /// RxProc thread. The constructor installs ProcessEvent with this instance as the
            /// callback object. With another handler, ProcessEvent's table updates stop, but
            /// PeerlistComplete still reaches the state machine.
            /// </summary>
            public void SetEventHandler(AMEventHandler eventHandler, object eventHandlerCb)
            {
                m_eventHandler = eventHandler;
                m_eventHandlerCb = eventHandlerCb;
            }
            private AMEventHandler m_eventHandler;
            private object m_eventHandlerCb;
            /// <summary>
            /// Builds the table and the queues and creates the three threads without starting them.
            /// Nothing connects until Start is called.
            /// </summary>
            public AMConsole(Config cfg, tools.ClientTcp.Configuration sockCfg)
            {
                m_fsmEventsList = new List<Event>();
                m_fsm = FSM_init();

                m_cfg = cfg;
                m_fsmState = State.Initial;
                m_continue = false;
                m_sockCfg = sockCfg;
                m_socket = null;

                m_rxProc = new Thread(RxProc);
                m_txProc = new Thread(TxProc);
                m_runProc = new Thread(RunProc);

                m_sin = new List<string>();
                m_sout = new List<string>();

                m_amActionsList = new List<AMAction>();

                SetEventHandler(ProcessEvent, this);
            }

            /// <summary>
            /// Starts only RunProc. RunProc queues Start, and its ConnectSocket action creates the
            /// socket and starts TxProc and RxProc. If any field is null, nothing starts and no
            /// error is reported.
            /// </summary>
            public void Start()
            {
                if (    m_fsmEventsList != null
                     && m_fsm != null
                     && m_cfg != null
                     && m_sockCfg != null
                     && m_sin != null
                     && m_sout != null
                     && m_amActionsList != null
                     && m_rxProc != null
                     && m_txProc != null
                     && m_runProc != null )
                {
                    // The flag is set before RunProc starts, so RunProc's first check does not
                    // make it exit at once.
                    lock(this)
                    {
                        m_continue = true;
                    }

                    m_runProc.Start();
                }
            }




             /// <summary>
             /// Safe to call from any thread. The wake is kept until RunProc next waits, so an
             /// event queued while RunProc is still running is not left behind.
             /// </summary>
             private void FSM_enqueueEvent(Event ev)
            {
                Syslog.Syslog.Send(String.Format("EstadoActual: {0}  Evento:{1}", m_fsmState.ToString(), ev.ToString()));
                lock (m_fsmEventsList)
                {
                    m_fsmEventsList.Add(ev);
                    try
                    {
                        m_runWake.Set();
                    }
                    catch (Exception) { }
                }
               
            }
            /// <summary>
            /// Removes and returns the oldest event. On an empty queue it returns MaxEvent, which
            /// RunProc takes as the signal to wait.
            /// </summary>
            private Event FSM_dequeueEvent()
            {
                Event ev = Event.MaxEvent;
                lock (m_fsmEventsList)
                {
                    if (m_fsmEventsList.Count > 0)
                    {
                        ev = m_fsmEventsList[0];
                        m_fsmEventsList.RemoveAt(0);
                        return ev;
                    }
                }
                return ev;
            }
            /// <summary>
            /// Scans for the current state's row, then takes the first transition whose event
            /// matches ev. Its actions run in order, and only after that does m_fsmState change.
            /// While the actions run, both they and readers on other threads still see the old
            /// state. An event with no matching row leaves the state unchanged.
            /// </summary>
            private void FSM_dispatchEvent(Event ev)
            {
                if (ev == Event.MaxEvent)
                    return;

                foreach (StateDefinition sd in m_fsm)
                {
                    if (sd.state == m_fsmState)
                    {
                        if (sd.transitions == null)
                            break;

                        foreach (var ts in sd.transitions)
                        {
                            if (ts.evento == ev)
                            {
                                if (ts.actions != null)
                                {
                                    foreach (var act in ts.actions)
                                    {
                                        FSM_executeAction(act);
                                    }
                                }
                                m_fsmState = ts.newState;
                                return;
                            }
                        }
                        return;
                    }
                }
            }
            /// <summary>
            /// FSM_dispatchEvent ignores the returned flag. A failed action therefore neither stops
            /// the actions after it nor blocks the state change.
            /// </summary>
            private bool FSM_executeAction(Action act)
            {
                bool ok = false;
                switch (act)
                {
                    case Action.ConnectSocket: ok = Act_ConnectSocket(); break;
                    case Action.ResumeTxProc: ok = Act_ResumeTxProc(); break;
                    case Action.ResumeRxProc: ok = Act_ResumeRxProc(); break;
                    case Action.EnqueueLogin: ok = Act_EnqueueLogin(); break;
                    case Action.EnqueueSippeers: ok = Act_EnqueueSippeers(); break;
                    case Action.EnqueueGetAllExtensionState: ok = Act_EnqueueGetAllExtensionState(); break;
                    case Action.Delay10: ok = Act_Delay10(); break;
                    case Action.Delay3: ok = Act_Delay3(); break;
                    case Action.Shutdown: ok = Act_shutdown(); break;
                    case Action.SendAction: ok = Act_SendAction(); break;
                    case Action.FlushActions: ok = Act_FlushActions(); break;
                }
                return ok;
            }
          

#region FSM Actions
            /// <summary>
            /// Stops the worker threads in a set order. TxProc exits only when its queue is empty
            /// and m_continue is false. Waking and joining it before the socket is closed lets
            /// lines already queued be sent, unless a send fails first. The socket is then closed
            /// before RxProc is joined, because RxProc checks m_continue only between receives.
            /// Returns to RunProc, which sees the cleared flag and ends.
            /// </summary>
            private bool Act_shutdown()
            {
                lock (this)
                {
                    m_continue = false;
                }

                // Each step has its own try, so a null socket or a thread that never started does
                // not skip the steps after it.
                try
                {
                    m_txWake.Set();
                }
                catch (Exception) { }
                try
                {
                    m_txProc.Join();
                }
                catch (Exception) { }
                try
                {
                    m_socket.CloseSocket();
                }
                catch (Exception) { }
                try
                {
                    m_rxWake.Set();
                }
                catch (Exception) { }
                try
                {
                    m_rxProc.Join();
                }
                catch (Exception) { }

                return true;
            }
            private bool Act_Delay10()
            {
                try
                {
                    Thread.Sleep(10000);
                }
                catch (Exception) { }
                return true;
            }
            private bool Act_Delay3()
            {
                try
                {
                    Thread.Sleep(3000);
                }
                catch (Exception) { }
                return true;
            }

           
            /// <summary>
            /// The first call turns on keepalive, creates the socket, reconnects it and then starts
            /// TxProc and RxProc. Later calls only Reconnect the same socket. Both threads run for
            /// the life of the instance: after a failure they are not restarted but woken through
            /// ResumeTxProc and ResumeRxProc.
            /// </summary>
            private bool Act_ConnectSocket()
            {
                bool socketWasnull = false;
                if (m_socket == null)
                {
                    m_sockCfg.enableKeepalive = true;
                    m_socket = new tools.ClientTcp(m_sockCfg);
                    if (m_socket == null)
                        return false;
                    socketWasnull = true;
                }

                m_socket.Reconnect();

                if (socketWasnull)
                {
                    try
                    {
                        m_txProc.Start();
                    }
                    catch (Exception)  { }
                    try
                    {
                        m_rxProc.Start();
                    }
                    catch (Exception)  { }
                }
                return true;
            }
           
           

            /// <summary>
            /// A wake sent while TxProc is busy is kept, so the send queue is read again before
            /// TxProc next waits.
            /// </summary>
            private bool Act_ResumeTxProc()
            {                
                
                    try
                    {

                        m_txWake.Set();
                        return true;
                    
                    }
                    catch (Exception) { }
                return false;
            }
            /// <summary>
            /// Wakes RxProc from the wait it enters after reporting SocketFail. A wake sent while
            /// RxProc is still receiving is kept for its next wait.
            /// </summary>
            private bool Act_ResumeRxProc()
            {
                
                    try
                    {
                        m_rxWake.Set();
                        return true;
                    }
                    catch (Exception) { }
                return false;
            }
         

            /// <summary>
            /// Queues the login request built from Config. It goes behind any lines TxProc has not
            /// yet sent.
            /// </summary>
            private bool Act_EnqueueLogin()
            {
                string login = "Action: Login\r\n" +
                               "Username: " + m_cfg.Username + "\r\n" +
                               "Secret: " + m_cfg.Secret + "\r\n\r\n";

                lock (m_sout)
                {
                    m_sout.Add(login);                  
                }
                return true;
            }
            /// <summary>
            /// Queues one ExtensionState query for each table entry with IsOK set, where IsOK comes
            /// from the PeerEntry status, then wakes TxProc. The whole pass holds m_sout, so TxProc
            /// cannot send in the middle of it. If enumeration throws, the queries added so far
            /// stay queued. Returns false only when GetTable gives null.
            /// </summary>
            private bool Act_EnqueueGetAllExtensionState()
            {
                ExtensionTable peers = ExtensionTable.GetTable();

                if (peers == null)
                   return false;
               
                lock (m_sout) {
                    try{
                        foreach (Extension p in peers.Values) { 

                            if (p.IsOK) { 
                                String msg = "Action: ExtensionState\r\n" +
                                   "Exten: " + p.extension + "\r\n\r\n";
                                m_sout.Add(msg);
                            }
                        }
                        Act_ResumeTxProc();
                    }
                    catch (InvalidOperationException) { } 
                    catch (Exception) { }
              }
                return true;
            }
           

            /// <summary>
            /// Asks for the peer list. ProcessEvent handles the PeerEntry events, and
            /// ProcessPacketReceivedFromAsteriskManager turns the closing PeerlistComplete into an
            /// FSM event.
            /// </summary>
            private bool Act_EnqueueSippeers()
            {
                string sippeers = "Action: Sippeers\r\n\r\n";

                lock (m_sout)
                {
                    m_sout.Add(sippeers);
                }
                return true;
            }
            /// <summary>
            /// May be called from any thread. The action is accepted only if the state read at call
            /// time is Standby. It is then queued, and a SendAction event makes RunProc render it.
            /// Returns false for null or any other state. A true result means queued, not sent.
            /// </summary>
            public bool SendAction(AMAction action)
            {
                if (action == null || m_fsmState != State.Standby)
                    return false;

                lock (m_amActionsList)
                {
                    m_amActionsList.Add(action);
                }

                FSM_enqueueEvent(Event.SendAction);

                return true;
            }
            /// <summary>
            /// Drains every pending action, so one event can render the actions of several calls,
            /// and later SendAction events find the list empty. Example: actionName Status with a
            /// key Channel whose value is X becomes "Action: Status\r\nChannel: X\r\n\r\n".
            /// </summary>
            private bool Act_SendAction()
            {
                while (true)
                {
                    AMAction action = null;
                    lock (m_amActionsList)
                    {
                        // The lock is released before formatting, so callers of SendAction are not
                        // held up while text is built.
                        if (m_amActionsList.Count == 0)
                            break;
                        
                        action = m_amActionsList[0];
                        m_amActionsList.RemoveAt(0);
                    }

                    StringBuilder sb = new StringBuilder();
                    sb.Append("Action: " + action.actionName + "\r\n");
                    foreach (string key in action.Keys)
                    {
                        try
                        {                            
                            // A key whose value throws, such as a null value, is left out, and the
                            // rest of the action is still sent.
                            sb.Append(key + ": " + action[key].ToString() + "\r\n");
                        }
                        catch (Exception) { }
                    }
                    sb.Append("\r\n");
                    
                    lock (m_sout)
                    {
                        m_sout.Add(sb.ToString());
                    }
                }
              
                return true;
            }
            /// <summary>
            /// Runs on LoginOK. It drops actions accepted in Standby that were not rendered before
            /// the state fell back to Login or ConnectingSocket, so they are not sent on the new
            /// session.
            /// </summary>
            private bool Act_FlushActions()
            {
                lock (m_amActionsList)
                {
                    m_amActionsList.Clear();
                }
                return true;
            }
#endregion


            /// <summary>
            /// Clears m_continue first, so every loop stops at its next check. It then queues
            /// Shutdown, closes the socket, and wakes and joins RxProc, TxProc and RunProc in that
            /// order. Each step has its own try, so a null socket or a thread that never started
            /// does not stop the remaining steps.
            /// </summary>
            public void Dispose()
            {
                lock (this)
                {
                    m_continue = false;
                }

                FSM_enqueueEvent(Event.Shutdown);
                try
                {
                    m_socket.CloseSocket();
                }
                catch (Exception) { }
                try
                {
                    m_rxWake.Set();
                }
                catch (Exception) { }
                try
                {
                    m_rxProc.Join();
                }
                catch (Exception) { }
                try
                {
                    m_txWake.Set();
                }
                catch (Exception) { }
                try
                {
                    m_txProc.Join();
                }
                catch (Exception) { }
                try
                {
                    m_runWake.Set();
                }
                catch (Exception) { }
                try
                {
                    m_runProc.Join();
                }
                catch (Exception) { }
                
            }


        #region Procs
            /// <summary>
            /// A line is removed from the queue only after Send succeeds. After a failure the same
            /// line is sent again once the state machine has reconnected and woken the thread. When
            /// the queue is empty the thread waits until a ResumeTxProc action wakes it.
            /// </summary>
            private void TxProc()
            {
                while (true)
                {
                    string line;
                    lock (m_sout)
                    {
                        line = m_sout.Count > 0 ? m_sout[0] : String.Empty;
                    }

                    // An empty string stands for an empty queue. Every producer in this class
                    // queues non-empty text.
                    if (String.IsNullOrEmpty(line))
                    {
                        lock (this)
                        {
                            if (m_continue == false)
                                break;
                        }
                        // Blocks this thread until another thread wakes it. Returning to the top
                        // of the loop then picks up new lines or sees m_continue cleared.
                        m_txWake.WaitOne();
                    }
                    else try
                    {
                        m_socket.Send(line);
                        lock (m_sout)
                        {
                            // Only this thread removes from m_sout, so index 0 is still the line
                            // that was just sent.
                            if (m_sout.Count > 0)
                                m_sout.RemoveAt(0);
                        }
                    }
                    catch (Exception)
                    {
                        // Only a wake sent after this failure counts. A stop that came first is
                        // seen through m_continue, which is cleared before the wake.
                        m_txWake.Reset();
                        lock (this) { if (!m_continue) break; }
                        FSM_enqueueEvent(Event.SocketFail);
                        m_txWake.WaitOne();
                    }
                }
            }

            /// <summary>
            /// Reads text from the socket and frames it into packets. A packet ends at an empty
            /// line (CRLF CRLF) and is passed on without that blank line. line and parseStatus
            /// survive across Receive calls, so a packet split over several reads is joined.
            /// </summary>
            private void RxProc()
            {
                int parseStatus = 0;
                bool first = true;
                StringBuilder line = new StringBuilder();
                while (true)
                {
                    lock(this)
                    {
                        if (!m_continue)
                            break;
                    }

                    string input = String.Empty;
                    // When the socket reports not OK, waits 5 s, reports SocketFail and then waits
                    // for the state machine to wake it after reconnecting.
                    if (!m_socket.IsOK())
                    {
                        try
                        {
                            Thread.Sleep(5000);
                        }
                        catch (Exception) { } 
                        first = true;
                        // Only a wake sent after this failure counts. A stop that came first is
                        // seen through m_continue, which is cleared before the wake.
                        m_rxWake.Reset();
                        lock (this) { if (!m_continue) break; }
                        FSM_enqueueEvent(Event.SocketFail);
                        m_rxWake.WaitOne();
                    }
                    else
                    {
                        try
                        {
                            input = m_socket.Receive();
                        }
                        catch (Exception)
                        {
                            first = true;
                            m_rxWake.Reset();
                            lock (this) { if (!m_continue) break; }
                            FSM_enqueueEvent(Event.SocketFail);
                            m_rxWake.WaitOne();
                            // Nothing was received: the next connection's greeting still needs
                            // the first flag.
                            continue;
                        }

                        // Appending CRLF to the first chunk after a connect lets a single
                        // CRLF-ended line finish as a packet; that packet is the greeting which
                        // raises SocketConnected. Example: "Banner/1.0\r\n" becomes
                        // "Banner/1.0\r\n\r\n", which yields the packet "Banner/1.0\r\n".
                        if (first)
                        {
                            input += "\r\n";
                            parseStatus = 0;
                            first = false;
                        }

                        foreach (char c in input)
                        {
                            // parseStatus is 0 inside a line, 1 after CR, 2 after CRLF at the
                            // start of a line and 3 after CRLF then CR. The CR and LF of each
                            // header line are kept, but the final blank line is not.
                            switch (parseStatus)
                            {
                                case 0:
                                {
                                    // A bare LF throws away everything gathered for the current
                                    // packet.
                                    if (c == '\n')
                                    {
                                        line = new StringBuilder();
                                        continue;
                                    }
                                    line.Append(c);
                                    if (c == '\r')
                                    {
                                        parseStatus = 1;
                                        continue;
                                    }
                                }
                                break;

                            case 1:
                                {
                                    line.Append(c);
                                    if (c == '\n')
                                    {
                                        parseStatus = 2;
                                        continue;
                                    }

                                    // A CR followed by anything but LF drops the packet gathered
                                    // so far, including this character.
                                    line = new StringBuilder();
                                    parseStatus = 0;
                                    continue;
                                }

                            case 2:
                                {
                                    // A CR at the start of a line may begin the blank line that
                                    // ends the packet, so it is not kept.
                                    if (c == '\r')
                                    {
                                        parseStatus = 3;
                                        continue;
                                    }
                                    if (c == '\n')
                                    {
                                        line = new StringBuilder();
                                        parseStatus = 0;
                                        continue;
                                    }

                                    // Any other character starts the next header line of the same
                                    // packet.
                                    line.Append(c);
                                    parseStatus = 0;
                                    continue;
                                }

                            case 3:
                                {
                                    // CRLF CRLF completes the packet. It is processed on this
                                    // thread before the next character is parsed, so event
                                    // handlers and FSM enqueues run on RxProc.
                                    if (c == '\n')
                                    {
                                        lock (m_sin)
                                        {
                                            m_sin.Add(line.ToString());
                                        }

                                        ProcessPacketReceivedFromAsteriskManager();                                   
                                       
                                        line = new StringBuilder();
                                        parseStatus = 0;
                                    }
                                    else
                                    {
                                        // A CR at the start of a line followed by anything but LF
                                        // drops the gathered packet.
                                        line = new StringBuilder();
                                        parseStatus = 0;
                                    }
                                    continue;
                                }
                            }
                            
                        }//foreach char 
                    }

                }//while true
            }

            /// <summary>
            /// The only thread that runs FSM actions, so actions never run at the same time as each
            /// other. It waits while the event queue is empty. FSM_enqueueEvent wakes it.
            /// </summary>
            private void RunProc()
            {
                m_fsmState = State.Initial;
                // RunProc queues its own Start event, so its first dispatch moves Initial to
                // ConnectingSocket.
                FSM_enqueueEvent(Event.Start);

                while (true)
                {                    
                    lock(this)
                    {
                        if (!m_continue)
                            break;
                    }
                    Event ev = FSM_dequeueEvent();
                    if (ev != Event.MaxEvent)
                        FSM_dispatchEvent(ev);
                    else
                    {
                        m_runWake.WaitOne();
                    }                   

                }//while true
            }

          

            /// <summary>
            /// Takes the packet RxProc just queued and classifies it by the first test that
            /// matches. Event packets are tested first, then an Extension Status reply, the
            /// greeting, and login success or failure. The later tests match by substring and
            /// ignore case. A packet that matches none is ignored.
            /// </summary>
            private void ProcessPacketReceivedFromAsteriskManager()
            {
                string line = String.Empty;

                lock (m_sin)
                {
                    if (m_sin.Count > 0)
                    {
                        line = m_sin[0];
                        m_sin.RemoveAt(0);
                    }
                }
                if (String.IsNullOrEmpty(line))
                    return;

                 if (line.StartsWith("Event:"))
                 {
                     AMEvent amEvent = AMEvent.parse(line);
                     if (amEvent == null)
                         return;

                     // No early return follows, so PeerlistComplete both drives the state machine
                     // and reaches the handler.
                     if (amEvent.name == AMEvent.Name.PeerlistComplete)
                     {
                         FSM_enqueueEvent(Event.PeerlistComplete);
                         
                     }
                     m_eventHandler(this.m_eventHandlerCb, amEvent);
                 }
                 else if (line.IndexOf("Message: Extension Status", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        // Reply to an ExtensionState query. Exten and Status are parsed as
                        // integers, and Status is cast to Extension.Status. A missing field or
                        // non-numeric text throws, and the catch drops the packet.
                        Hashtable tab = AMConsole.AMParsePDU(line);
                        if (tab != null)
                        {
                            Extension ext = ExtensionTable.Get(int.Parse((string)tab["Exten"]));
                            if (ext != null)
                            {
                                ext.DispatchEvent((Extension.Status)int.Parse((string)tab["Status"]));
                            }
                        }
                    }
                    catch (Exception) { }

                }
                else if (line.IndexOf("Asterisk Call Manager", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The greeting shows that the new connection is readable. This, not the
                    // Reconnect call, moves ConnectingSocket to Login.
                    FSM_enqueueEvent(Event.SocketConnected);
                }//Response: Success Message: Authentication accepted
                else if (line.IndexOf("Message: Authentication accepted", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    FSM_enqueueEvent(Event.LoginOK);
                }//Message: Authentication failed
                else if (line.IndexOf("Message: Authentication failed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    FSM_enqueueEvent(Event.LoginFail);
                }
                 
            }
            /// <summary>
            /// Marks both ends of a linked call InUse and points each end at the other through
            /// peerExtension. Each number comes from the CallerID field, or from the channel name
            /// when GetExtension returns a negative value. When both sides give the same number and
            /// one channel is IAX2 and the other Local, the Local side is taken from its channel
            /// name instead. Exceptions are swallowed.
            /// </summary>
            private void ProcessLinkEvent(AMEvent ev){
                  try
                    {
                        String channel1 = (string)ev["Channel1"];
                        String channel2 = (string)ev["Channel2"];
                        Extension ext1=null,ext2 =null;
                        long ext1Number = AMEvent.GetExtension((string)ev["CallerID1"]);
                        if (ext1Number < 0)//caller id ? entonces sacar del channel
                            ext1Number = AMEvent.GetExtension(channel1);
                        long ext2Number = AMEvent.GetExtension((string)ev["CallerID2"]);
                        if (ext2Number < 0)//caller id ? entonces sacar del channel
                            ext2Number = AMEvent.GetExtension(channel2);
                        if (ext1Number == ext2Number)
                        {
                            if (channel1.StartsWith("IAX2") && channel2.StartsWith("Local"))
                            {
                                ext2Number = AMEvent.GetExtension(channel2);
                            }
                            else if (channel1.StartsWith("Local") && channel2.StartsWith("IAX2"))
                            {
                                ext1Number = AMEvent.GetExtension(channel1);
                            }
                        }
                        ext1 = ExtensionTable.Get(ext1Number);
                        ext2 = ExtensionTable.Get(ext2Number);
                        if (ext1 != null)
                        {
                            ext1.peerExtension = ext2Number;
                            ext1.DispatchEvent(Extension.Status.InUse);
                        }
                        if (ext2 != null)
                        {
                            ext2.peerExtension = ext1Number;
                            ext2.DispatchEvent(Extension.Status.InUse);
                        }
                    }
                    catch (Exception) { }
            }
           

            /// <summary>
            /// Default handler for parsed Event packets, run on the RxProc thread. cb is the
            /// AMConsole passed to SetEventHandler and is used only for its Config. Each case looks
            /// up an extension in ExtensionTable and dispatches a status. Unknown extensions and
            /// parse errors are ignored.
            /// </summary>
            private static void ProcessEvent(Object cb, AMEvent ev)
            {
                AMConsole amc = (AMConsole)cb;
                switch (ev.name)
                {
                    case AMEvent.Name.ExtensionStatus:
                        {
                            try
                            {
                                // Exten and Status must be numeric. Status is cast straight to
                                // Extension.Status, with no range check.
                                Extension ext = ExtensionTable.Get( long.Parse( (string)ev["Exten"]));
                                if (ext == null)
                                    break;
                                ext.DispatchEvent((Extension.Status)int.Parse((string)ev["Status"]));
                            }
                            catch (Exception) { }
                        }
                        break;
                    case AMEvent.Name.PeerStatus:
                        {
                            try
                            {
                                Extension ext = ExtensionTable.Get( AMEvent.GetExtension( (string)ev["Peer"]));
                                if (ext == null)
                                    break;
                                string status = (string)ev["PeerStatus"];
                                ext.DispatchEvent(status);
                            }
                            catch (Exception) { }
                        }
                        break;
                    case AMEvent.Name.PeerEntry:
                        {
                       
                            // With InsertSippers off, PeerEntry events are ignored.
                            if (!amc.m_cfg.InsertSippers)
                                break;

                            try
                            {
                                // ObjectName must be numeric. A Status containing OK marks the
                                // extension IsOK and Idle, which makes it a target of the
                                // ExtensionState queries sent on PeerlistComplete.
                                Extension newExt = ExtensionTable.Add(long.Parse((string)ev["ObjectName"]));
                                if (newExt == null)
                                    break;

                                newExt.ipaddress = (string)ev["IPaddress"];
                                if ((((string)ev["Status"]).Contains("OK")))
                                {
                                    newExt.IsOK = true;
                                    newExt.DispatchEvent(Extension.Status.Idle);
                                }
                                else
                                    newExt.IsOK = false;
                            }
                            catch (Exception) { }
                        }
                        break;
                    case AMEvent.Name.Hangup:
                        {
                            
                            try
                            {

                                // The peer is read before peerExtension is cleared, so both sides
                                // of the call get Hangup. Example: 101 with peerExtension 200
                                // hangs up; both get Hangup and both end with peerExtension 0.
                                Extension cauExt =   ExtensionTable.Get(AMEvent.GetExtension((string)ev["Channel"]));
                                if (cauExt == null)
                                    break;

                                 cauExt.DispatchEvent("Hangup");
                                 Extension cedExt = ExtensionTable.Get(cauExt.peerExtension);
                                 cauExt.peerExtension = 0;
                                if (cedExt != null)
                                {
                                    cedExt.DispatchEvent("Hangup");
                                    cedExt.peerExtension = 0;
                                }

                                

                            }
                            catch (Exception) { }
                        }

                        break;
                    case AMEvent.Name.Link:
                        amc.ProcessLinkEvent(ev);
                        break;
                    case AMEvent.Name.Dial:
                        {
                            try
                            {
                                long fromNumber  = AMEvent.GetExtension((string)ev["Source"]);
                                long destinationNumber = AMEvent.GetExtension((string)ev["Destination"]);
                                long callerID = AMEvent.GetExtension((string)ev["CallerID"]);
                                // Only dials whose Source and Destination resolve to the same
                                // number are handled. Example: Source and Destination both 200
                                // with CallerID 101 leave 101 with peer 200 and 200 with peer 101,
                                // both Ringing.
                                if (fromNumber == destinationNumber && destinationNumber != -1 && callerID != -1)
                                {
                                    Extension ext = ExtensionTable.Get(callerID);
                                    if ( ext != null)
                                    {
                                        ext.peerExtension = destinationNumber;
                                        ext.DispatchEvent(Extension.Status.Ringing);
                                    }
                                    ext = ExtensionTable.Get(destinationNumber);
                                    if (ext != null)
                                    {
                                        ext.peerExtension = callerID;
                                        ext.DispatchEvent(Extension.Status.Ringing);
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                        break;
                
                     case AMEvent.Name.Unlink:
                        {
                            try
                            {
                                // Checks up to four numbered Channel/CallerID pairs, from
                                // Channel1/CallerID1, and stops at the first pair that is missing.
                                // A pair whose channel and caller ID resolve to different
                                // extensions sets both to Idle.
                                for (int i = 1; i <= 4; ++i)
                                {
                                    if (ev["Channel" + i] == null || ev["CallerID" + i] == null)
                                        break;
                                    long channelExtension = AMEvent.GetExtension((string)ev["Channel" + i]);
                                    long callerIdExtension = AMEvent.GetExtension((string)ev["CallerID" + i]);
                                    if (channelExtension != callerIdExtension)
                                    {
                                        Extension e1 = ExtensionTable.Get(channelExtension);
                                        Extension e2 = ExtensionTable.Get(callerIdExtension);

                                       
                                        if (e1 != null)
                                        {
                                            e1.peerExtension = 0;
                                           e1.DispatchEvent(Extension.Status.Idle);
                                        }
                                        if (e2 != null)
                                        {
                                            e2.peerExtension = 0;
                                            e2.DispatchEvent(Extension.Status.Idle);
                                        }
                                    }

                                     
                                }
                                
                            }
                            catch (Exception) { }
                        }
                        break;
                    case AMEvent.Name.Newstate:
                        {
                            try
                            {
                                // The raw State text goes to the string overload of DispatchEvent.
                                Extension ext = ExtensionTable.Get(AMEvent.GetExtension((string)ev["Channel"]));
                                if (ext == null)
                                    break;
                                ext.DispatchEvent((string)ev["State"]); 
                             }
                            catch (Exception) { }
                         }

                        break;

                    case AMEvent.Name.Newchannel:
                        {
                            try
                            {
                                // The extension is found by CallerIDNum parsed as a number. It
                                // loses any peer and is set to Ringing.
                                Extension ext = ExtensionTable.Get( long.Parse((string)ev["CallerIDNum"]));
                                if (ext != null)
                                {
                                    ext.peerExtension=0;
                                    ext.DispatchEvent(Extension.Status.Ringing);
                                }
                            }
                            catch (Exception) { }
                            }
                        break;
                    
                    default:
                        break;
                }

            }
            #endregion

            /// <summary>
            /// Splits a packet into a key/value table. CRLF becomes a separator, each part is split
            /// on ':' and kept only when it has exactly two pieces, both trimmed. A value that
            /// contains ':' is dropped, a value that contains '|' is cut there, and a repeated key
            /// keeps its last value. Example: "Exten: 101\r\nStatus: 0\r\n" gives Exten=101 and
            /// Status=0.
            /// </summary>
            public static Hashtable AMParsePDU(String pdu)
            {
                try
                {
                    Hashtable AMPdu = new Hashtable();

                    if (AMPdu == null)
                        return null;

                    pdu = pdu.Replace("\r\n", "|");

                    String[] elements = pdu.Split('|');

                    foreach (String element in elements)
                    {
                        String[] values = element.Split(':');
                        if (values.Length == 2)
                        {
                            String key = values[0].Trim();
                            String data = values[1].Trim();
                            AMPdu[key] = data;
                        }

                    }
                    return AMPdu;

                }
                catch (Exception)
                {
                    return null;
                }
            }
    }
}
