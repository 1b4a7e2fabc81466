/*
 * Runs a callback once a day at a local time, on a thread the constructor starts. Run computes the
 * seconds since midnight and calls the task when the time falls within the 60 s after the target.
 * It then sleeps until 10 s before the next target, or 400 ms when closer, so a wake-up lands
 * inside the window. stop clears the flag, aborts the thread unless the task is running, and joins
 * it.
 */
using System;
using System.Threading;
using System.Linq;

namespace tools
{
    /* task is executed once per day at the specified time (HH:mm:ss localtime) */
    public class schedule
    {
        private Schedule_task m_task;
        private Object m_taskArg;
        private Thread m_thread;
        private Boolean m_continue;
        private int m_secondOfTheDay;
        private Boolean m_executingTheTask;

        public schedule(Schedule_task task, Object taskArg, int HH, int mm, int ss)
        {
            m_continue = true;
            m_task = task;
            m_taskArg = taskArg;

            // Example: 13:30:05 gives 48605 seconds after midnight.
            m_secondOfTheDay = HH * 60 * 60 + mm * 60 + ss;

            m_thread = new Thread( this.Run );
            if (m_thread != null)
            {
                this.m_thread.Start();
            }
        }
        private void Run()
        {
            while (m_continue)
            {

                DateTime now = DateTime.Now;
                int secondOfTheDay = now.Hour * 60 * 60 + now.Minute * 60 + now.Second;

                if (secondOfTheDay >= m_secondOfTheDay && secondOfTheDay <= m_secondOfTheDay + 60)
                {   // dentro de la ventana de ejecución
                    // stop() decides under the same lock whether to abort, so a task that has begun
                    // is never aborted and none begins after a stop.
                    lock (this)
                    {
                        if (!m_continue) break;
                        m_executingTheTask = true; // evita el abort durante la ejecución de la task por diseño del framework
                    }
                    m_task(m_taskArg);
                    m_executingTheTask = false;
                    
                    now = DateTime.Now;
                    // Measuring again after the task makes the next sleep count from when it
                    // ended.
                    secondOfTheDay = now.Hour * 60 * 60 + now.Minute * 60 + now.Second;
                    
                }

                int secondsInterval;
                // Example: target 48605 and now 48600 leave 5 s, so it sleeps 400 ms. After a run
                // ending at 48700, it waits 86305 s and sleeps 86295 s.
                if (m_secondOfTheDay > secondOfTheDay)
                {
                    secondsInterval = m_secondOfTheDay - secondOfTheDay;
                }
                else
                {
                    secondsInterval = 24 * 60 * 60 - (secondOfTheDay - m_secondOfTheDay);
                }


                if (secondsInterval > 10)
                {
                    secondsInterval -= 10;
                    secondsInterval *= 1000; // convierte en miliseconds
                }
                else
                {
                    secondsInterval = 400;
                }

                if (m_continue)
                {
                    try
                    {
                        Thread.Sleep(secondsInterval);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }



            }

        }
        public void delete()
        {
            stop();
        }
        public void stop()
        {
            m_continue = false;
            try
            {
                lock (this)
                if (m_executingTheTask == false)
                {
                    // Abort ends a sleep that can last almost a day, so Join returns promptly.
                    m_thread.Abort();
                }
                // If the task is running, this waits for it; the loop then sees m_continue false
                // and exits.
                this.m_thread.Join();
            }
            catch (Exception)
            {

            }
        }
    }
}
