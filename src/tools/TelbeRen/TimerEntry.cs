using System;
using System.Collections.Generic;
using System.Threading;

namespace tools.TelbeRen
{
    /// <summary>
    /// Entries stay in their list sorted by ascending expirationTime, so the worker only ever has
    /// to look at index 0. An entry belongs to at most one list at a time, tracked by m_list.
    /// </summary>
    public class TimerEntry
    {
        // Delegado que implementa el llamado al TMR
        public delegate void TMR_Handler(object cb, TimerEntry tmr);

        // Lista de TMRs ordenada por tiempo de expiración, con su propia tarea de control
        public class TMR_List : List<TimerEntry>
        {
            // Ejecutable que sirve de TMR
            private Thread m_task = null;
            /// <summary>
            /// Read by the worker thread and written by StopWorker without volatile or a lock, so
            /// the loop may not see the change at once.
            /// </summary>
            private bool m_continue = true;

            public TMR_List() : base() { }

            // Comienza la tarea de TMR
            public void start()
            {
                // Only one worker per list. A second start() while the thread exists does nothing.
                if(m_task != null)
                    return;

                try
                {
                    m_task = new Thread(new ParameterizedThreadStart(run));
                    m_task.Start(this);	// Le pasa a la tarea la lista de TMR de la lista
                }
                catch(Exception)
                {
                }
            }

            // Ciclo del TMR que debe ser llamado en una tarea independiente
            static private void run(object cb)
            {
                // The thread entry point receives the list as an object; anything that is not a
                // TMR_List makes the thread end at once.
                TMR_List lista = cb as TMR_List;
                if(lista != null)
                    lista.run();
            }

            // Ciclo del TMR
            // Se ejectura en una tarea independiente
            private void run()
            {
                while(m_continue)
                {
                    // Ahora, con el primer elemento la lista determina si alguno expiró el tiempo
                    long ticks = DateTime.Now.Ticks;

                    // Drains every entry already expired at the snapshot time before sleeping.
                    // Entries added meanwhile with an earlier time are caught on the next pass.
                    do
                    {
                        // Obtiene el primer elemento que indica si expiró un TMR
                        TimerEntry tmr = null;
                        // The lock is held only to read the head, never while the handler runs, so
                        // handlers may start or cancel timers without deadlocking.
                        lock(this)		// Lockea la lista de TMRs
                            if(this.Count > 0)
                                tmr = this[0];

                        // Si no hay elementos o el primero no está expirado, no hay timeouts en este instante
                        if(tmr == null || tmr.expirationTime > ticks)
                            break;

                        try
                        {
                            // m_list is cleared before the handler runs, so a Cancel() or start()
                            // from inside the handler does not touch this list entry again.
                            lock(this)
                            {
                                // Another thread may have cancelled it or put an earlier one first
                                // since it was read: then the head is read again.
                                if(this.Count == 0 || this[0] != tmr)
                                    continue;
                                // Quita el TMR de la lista y lo pasa a no expirable
                                tmr.m_list = null;
                                RemoveAt(0);
                            }
                        }
                        catch(Exception) {} // No debería pasar nunca, sería otro bug de programación    

                        // A failing handler is swallowed so one entry cannot stop the worker; the
                        // entry is already out of the list either way.
                        try
                        {
                            // Finalmente, llama al entry point del TMR
                            tmr.handler(tmr.handlerCb, tmr);
                        }
                        catch(Exception) {} // Si hay error con el entry point se hace lo mismo que con el TMR expirado
                    }
                    while(true);

                    try
                    {
                        // Sets the resolution: a timer fires between 0 and about 450 ms after its
                        // expiration time, plus the time earlier handlers take.
                        Thread.Sleep(450);	// Duerme 450 ms
                    }
                    catch(Exception) {}
                }
            }

            // Cierra la tarea que ejecuta al TMR
            public void StopWorker()
            {
                if(m_task == null)
                    return;

                try
                {
                    // The worker sees the flag only between sleeps, so Join can wait up to one 450
                    // ms sleep plus any running handlers.
                    m_continue = false;
                    m_task.Join();	// Espera que termine la tarea
                }
                catch(Exception) {}	// No debería ocurrir nunca
                m_task = null;
            }
        };	// Fin de la clase TMR_List

        // Atributos estáticos de TimerEntry

        // Lista por default 
        static private TMR_List m_default_tmr_list = null;

        // Comienzo de la clase TimerEntry
        private long m_expirationTime;
        private object m_handlerCb;
        private TMR_Handler m_handler;
        private TMR_List m_list;

        // Propiedades del callback que maneja el evento del TMR
        public object handlerCb
        {
            get { return m_handlerCb; }
            set { m_handlerCb = value; }
        }

        public TMR_Handler handler
        {
            get { return m_handler; }
            set { m_handler = value; }
        }

        public long expirationTime { get { return m_expirationTime; } }

        // Constructor del TMR
        public TimerEntry()
        {
            m_handlerCb = null;
            m_handler = null;
            m_list = null;
        }

        // Si se le pasa una lista en null se pone en la lista por defecto
        public void start(TMR_List lista, int expireTimeInSeconds)
        {
            // Cancel first so an entry is never in two lists or twice in one list.
            Cancel();	// asegura que no esté activado el TMR

            // An invalid request (no list, non-positive time or no handler) is moved to the
            // default list instead of being rejected. If the default list does not exist, nothing
            // is scheduled.
            if(lista == null || expireTimeInSeconds <= 0 || m_handler == null)
                lista = m_default_tmr_list;

            // Si la lista es null no solicita TMRs.
            if(lista == null)
                return;

            lock(lista)	// Lockea el acceso a la lista de TMRs
            {
                // The time is computed under the list lock so the sorted order matches the
                // insertion order.
                m_expirationTime = DateTime.Now.AddSeconds(expireTimeInSeconds).Ticks;
                int i = 0;
                foreach(TimerEntry tmr in lista)
                {
                    // Strict greater-than places a new entry after existing ones with the same
                    // time, so equal times fire in start order.
                    if(tmr.expirationTime > expirationTime)
                        break;
                    i++;
                }

                // Aquí debe garantizar que esté en la lista
                lista.Insert(i, this);
                m_list = lista;
            }
        }

        // Inicia el TMR, indicando los segundos después del cual expira
        public void start(int expireTimeInSeconds)
        {
            start(m_default_tmr_list, expireTimeInSeconds);
        }

        // Para el TMR
        public void Cancel()
        {
            try
            {
                if(m_list != null)
                {
                    lock(m_list)
                        m_list.Remove(this);
                }
            }
            catch(Exception) {}
        }

        // Elimina el timer, en nuestro caso es igual a Cancel(), porque los objetos se borran automáticamente por el recolector de basura
        public void delete() { Cancel(); }
        // Comienzo de los métodos estáticos de la clase TimerEntry

        static public void CreateDefaultList()
        {
            // Replaces any earlier default list without stopping its worker, so call
            // DeleteDefaultList first.
            m_default_tmr_list = new TMR_List();
            m_default_tmr_list.start();
        }

        static public void DeleteDefaultList()
        {
            if(m_default_tmr_list != null)
                m_default_tmr_list.StopWorker();
        }
    } // Fin de la clase TimerEntry
}
