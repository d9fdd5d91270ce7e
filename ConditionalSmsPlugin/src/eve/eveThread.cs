/*
 * Wraps a Thread that runs a supplied procedure once, with a ManualResetEvent as the stop signal.
 * The procedure receives the wrapper itself, so it can loop on WaitContinue until Stop sets the
 * event; Stop then joins the thread. Exceptions are written to the console instead of being
 * thrown, and Start and Stop report failure by returning -1.
 */
using System;
using System.Threading;

namespace eve
{
    public class eveThread
    {
        #region ThreadProcedure

        public delegate void ThreadProcedurePtr(eveThread oThread);

        #endregion

        #region Member Variables

        private ManualResetEvent m_oEvent = null;
        private Thread m_oThread = null;
        private ThreadProcedurePtr m_oProcedure = null;

        #endregion

        #region Constructors

        public eveThread(ThreadProcedurePtr pProcedure)
        {
            try
            {
                m_oProcedure = pProcedure;
                m_oEvent = new ManualResetEvent(false);
                m_oThread = new Thread(new ThreadStart(thread_procedure));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        ~eveThread()
        {
          
        }

        #endregion

        #region Public Methods

        public int Start()
        {
            try
            {
                m_oThread.Start();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return -1;
            }
        }

        public int Stop()
        {
            try
            {
                // Setting the event before Join lets a procedure waiting in WaitContinue wake up
                // and return, so that Join can complete.
                m_oEvent.Set();
                m_oThread.Join();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return -1;
            }
        }

        public bool WaitContinue(int ms)
        {
            try
            {
                // WaitOne returns true once the event is set, so this returns false as soon as
                // Stop has signalled. Otherwise it returns true after waiting ms milliseconds;
                // e.g. WaitContinue(1000) pauses up to one second.
                return !m_oEvent.WaitOne(ms, false);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        #endregion

        #region Private Methods

        private void thread_procedure()
        {
            try
            {
                if (m_oProcedure != null)
                {
                    m_oProcedure(this);
                }            
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        #endregion
    }
}
