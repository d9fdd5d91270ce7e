// https://wiki.mikrotik.com/wiki/Manual:Manage_3G_and_more_via_GSM_modem
// https://wiki.mikrotik.com/wiki/Manual:SMS

using System;
using System.Threading;
using System.Collections.Generic;  // Queue

using eve;

namespace MikrotikNS
{
    public class MikrotikSms
    {
        /// <summary>
        /// One queued message: the number, the text, and whether it goes out as a flash (class-0)
        /// SMS.
        /// </summary>
        public class sms
        {
            public string phone = "";
            public string msg   = "";
            public bool   flash = false;

            public sms(string _phone, string _message, bool _flash = false)
            {
                phone = _phone;
                msg   = _message;
                flash = _flash;
            }
        }

        /// <summary>
        /// One API connection shared by every command in this class. Each command writes all its
        /// words and then reads its full reply before the next command starts.
        /// </summary>
        private Mikrotik m_oMK = new Mikrotik();

        /// <summary>
        /// Connection and modem settings read by the worker thread, so they need to be set before
        /// Init starts it.
        /// </summary>
        public string m_strAddress    = "";
        public string m_strUser       = "";
        public string m_strPassword   = "";
        public string m_strPppInterface = "";
        public string m_strPortName       = "";
        public int    m_iChannel          = 0;
        public int m_iAddressPort     = 8728;

        private eveThread m_oThread = null;
        /// <summary>
        /// Guards m_queueSms and the cached GSM strings, which are touched both by callers such as
        /// AddMessage and by the worker thread. Every WaitOne in this class is paired with a
        /// ReleaseMutex on the same thread.
        /// </summary>
        private Mutex     m_safeAccess = new Mutex();

        private Queue<sms> m_queueSms = new Queue<sms>();

        private string m_strGsmOperator = "";
        private string m_strGsmStatus   = "";
        private string m_strGsmSignal   = "";

        public int Init()
        {
            try
            {
                Console.WriteLine(this.ToString() + ".Init");

                // Init toggles the worker. With no worker running, it starts one on
                // thread_procedure. If one is already running, it stops it and starts nothing, so
                // a second Init leaves no worker until Init is called again.
                if (m_oThread != null)
                {
                    m_oThread.Stop(); m_oThread = null;
                }
                else
                {
                    m_oThread = new eveThread(thread_procedure);
                    m_oThread.Start();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e); 
            }

            return 0;
        }

        public int Update()
        {
            try
            {
            }
            catch (Exception e)
            {
                Console.WriteLine(e); 
            }

            return 0;
        }

        public int Term()
        {
            try
            {
                Console.WriteLine(this.ToString() + ".Term");

                // Stop lets the thread send what is queued before the connection is closed.
                if (m_oThread != null)
                {
                    m_oThread.Stop(); m_oThread = null;
                }

                m_oMK.Close();

                // Whatever is still queued after the worker has stopped is discarded.
                m_queueSms.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine(e); 
            }
            return 0;
        }

        /// <summary>
        /// Only enqueues the message; the worker picks it up the next time it checks the queue.
        /// </summary>
        public void AddMessage(sms msg)
        {
            m_safeAccess.WaitOne();
            m_queueSms.Enqueue(msg);
            m_safeAccess.ReleaseMutex();
        }

        /// <summary>
        /// Disables the PPP client named by m_strPppInterface. Returns 1 if the reply holds a !trap
        /// sentence or any exception occurs, otherwise 0.
        /// </summary>
        private int DisablePppOutSms ()
        {
            Console.WriteLine(this.ToString() + " DisablePppOutSms(...)");

            try
            {
                m_oMK.Send("/interface/ppp-client/disable");
                m_oMK.Send("=numbers=" + m_strPppInterface, true);

                bool bResult = true;

                foreach (string sentence in m_oMK.Read())
                {
                    if (sentence.Length >= 5 && sentence.Substring(0, 5) == "!trap")
                    {
                        Console.WriteLine(this.ToString() + " " + sentence); bResult = false; 
                    }
                }

                return (bResult == true)   ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e); return 1;
            }
        }

        /// <summary>
        /// Re-enables the PPP client named by m_strPppInterface, using the same 0/1 result rules as
        /// DisablePppOutSms.
        /// </summary>
        private int EnablePppOutSms ()
        {
            Console.WriteLine(this.ToString() + " EnablePppOutSms(...)");

            try
            {
                m_oMK.Send("/interface/ppp-client/enable");
                m_oMK.Send("=numbers=" + m_strPppInterface, true);

                bool bResult = true;

                foreach (string sentence in m_oMK.Read())
                {
                    if (sentence.Length >= 5 && sentence.Substring(0, 5) == "!trap")
                    {
                        Console.WriteLine(this.ToString() + " " + sentence); bResult = false; 
                    }
                }

                return (bResult == true) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e); return 1;
            }
        }

        /// <summary>
        /// Sends one /tool/sms/send sentence through m_strPortName and m_iChannel. Returns 0 when
        /// the reply has no !trap, and 1 on a !trap or an exception; errors are printed, never
        /// thrown.
        /// </summary>
        public int SendSms (string strNumber, string strMsg, bool bFlash = false)
        {
            Console.WriteLine(this.ToString() + " SendSms(...)");

            try
            {
                m_oMK.Send("/tool/sms/send");
                m_oMK.Send("=port=" + m_strPortName);
                // The optional type word goes before the message word, because only that final
                // word closes the sentence.
                if (bFlash == true) m_oMK.Send("=type=class-0");
                m_oMK.Send("=channel=" + m_iChannel.ToString());
                m_oMK.Send("=phone-number=" + strNumber);
                m_oMK.Send("=message=" + strMsg, true);

                bool bResult = true;
                foreach (string sentence in m_oMK.Read())
                {
                    if (sentence.Length >= 5 && sentence.Substring(0, 5) == "!trap")
                    {
                        Console.WriteLine(this.ToString() + " " + sentence); bResult = false; 
                    }
                }

                return (bResult == true) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e); return 1;
            }
        }

        /// <summary>
        /// Lists the router ports and reports whether the one named m_strPortName is active.
        /// </summary>
        private bool IsPortActive ()
        {
            Console.WriteLine(this.ToString() + " IsPortActive(...)");

            try
            {
                m_oMK.Send("/port/print", true);

                bool bResult = true;

                foreach (string sentence in m_oMK.Read())
                {
                    if (sentence.Length >= 5 && sentence.Substring(0, 5) == "!trap")
                    {
                        Console.WriteLine(this.ToString() + " " + sentence); bResult = false; 
                    }

                    // Each sentence is split on '='. For "!re=.id=*3=name=usb2=inactive=false"
                    // this gives name followed by usb2, and inactive followed by false, so usb2 is
                    // active. The first sentence whose name equals m_strPortName decides the
                    // result. A value Convert.ToBoolean cannot parse throws and ends in the catch,
                    // which returns false.
                    if (sentence.Length > 0) // !re =.id=*3=name=USB2,3g-out1=inactive=false=locked=false... *3
                    {
                        string[] words = sentence.Split('=');
                        string strPortName = "";
                        bool   bPortActive = false;

                        for (int i = 0; i < words.Length; i++)
                        {
                            if (words[i] == "name")
                            {
                                i++; 
                                if (i < words.Length) strPortName = words[i];
                            }
                            else if (words[i] == "inactive")
                            {
                                i++; 
                                if (i < words.Length) bPortActive = (Convert.ToBoolean(words[i]) == false);
                            }
                        }

                        if (strPortName == m_strPortName) return bPortActive;
                    }
                }
                // Reached when no sentence named the port: the result is true unless a !trap was
                // seen.
                return bResult;
            }
            catch(Exception e)
            {
                Console.WriteLine(e); return false;
            }
        }

        /// <summary>
        /// Checks the modem. The port must be active and the PPP client disabled; then the info
        /// command runs for about 5 seconds, and its pin status, operator and signal are read,
        /// validated and cached. Returns 0 when all three pass the checks, otherwise 1.
        /// </summary>
        private int CheckGSM(ref eveThread oThread)
        {
            Console.WriteLine(this.ToString() + " CheckGSM(...)");

            try
            {
                int iResult = 0;

                if (IsPortActive() == false)
                {
                    Console.WriteLine(this.ToString() + " usb port is not active!"); 
                    return 1;
                }

                if ((iResult = DisablePppOutSms()) != 0) return iResult; // KILL AITONOMOUS SEND SMS!!!

                m_oMK.Send("/interface/ppp-client/info");
                m_oMK.Send("=number=" + m_strPppInterface);
                m_oMK.Send("=interval=2s");
                m_oMK.Send("=without-paging", true);
                // The info command repeats every 2 seconds until it is cancelled, and the 5-second
                // wait lets reports arrive before /cancel. If the thread is asked to stop during
                // the wait, the method returns 0 without cancelling or reading.
                if (oThread.WaitContinue(5000) == false) return iResult; // A short but efficient test!!!
                m_oMK.Send("/cancel", true);

                bool	 bResult         = true;
                string strGsmStatus   = "";
                string strGsmOperator = "";
                string strGsmSignal   = "";

                foreach (string sentence in m_oMK.Read())
                {
                    if (sentence.Length >= 5 && sentence.Substring(0, 5) == "!trap")
                    {
                        Console.WriteLine(this.ToString() + " " + sentence); 
                    }
                        
                    // After the tag, the reply words come in key/value pairs, so words[i] is a key
                    // and words[i + 1] its value: "!re=pin-status=ready" gives pin-status =>
                    // ready. A sentence whose last key has no value makes words[i + 1] throw,
                    // which ends in the catch and returns 1.
                    if (sentence.Length >= 3 && sentence.Substring(0, 3) == "!re")
                    {
                        string[] words = sentence.Split('=');
                    
                        for (int i = 1; i < words.Length; i += 2)
                        {
                            Console.WriteLine(words[i] + " => " + words[i + 1]);

                            if (words[i] == "pin-status")              // pin-status ready
                                strGsmStatus = words[i + 1];
                            else if (words[i] == "current-operator")
                                  strGsmOperator = words[i + 1];       // 22299
                            else if (words[i] == "signal-strengh")     // signal-strengh *3f
                                  strGsmSignal = words[i + 1];
                        }
                    }
                }

                // The first Read stops at the first !done or !fatal. This second Read takes one
                // more reply, up to its !done or !fatal, and discards it so it is not read as the
                // reply to the next command.
                foreach (string sentence in m_oMK.Read())
                {
                    // nop...
                }

                // Some validation ...
                bool bDevReset = false;
                
                // Each of the three values fails the check when it is empty or starts with ERROR.
                // An ERROR in operator or signal, but not in pin status, also triggers the port
                // reset below.
                if (strGsmStatus.Length == 0) 
                {
                    bResult = false;
                }
                else 
                {
                    if (strGsmStatus.Length >= 5 && strGsmStatus.Substring(0, 5) == "ERROR")
                    {
                        bResult = false; 
                    }
                }
                
                if (strGsmOperator.Length == 0) 
                {
                    bResult = false;
                }
                else 
                {
                    if (strGsmOperator.Length >= 5 && strGsmOperator.Substring(0, 5) == "ERROR")
                    {
                        bResult = false; 
                        bDevReset = true;
                    }
                }

                if (strGsmSignal.Length == 0) 
                {
                    bResult = false;
                }
                else 
                {
                    if (strGsmSignal.Length >= 5 && strGsmSignal.Substring(0, 5) == "ERROR")
                    {
                        bResult = false; 
                        bDevReset = true;
                    }
                }
            
                if (bDevReset == true) // On some Mikrotik 3G GSM USB devices need to enable and disable the port to work...
                {
                    // The reset does not change the result; it only cycles the PPP client with a
                    // 5-second pause, leaving it disabled.
                    EnablePppOutSms();
                    oThread.WaitContinue(5000);
                    DisablePppOutSms();
                }
                    
                // The cached strings are shared with other threads, so they are compared and
                // replaced under the mutex.
                m_safeAccess.WaitOne();

                bool bChanged = false;

                if (strGsmOperator != m_strGsmOperator) {m_strGsmOperator = strGsmOperator; bChanged = true;}
                if (strGsmSignal != m_strGsmSignal)     {m_strGsmSignal = strGsmSignal; bChanged = true;}
                if (strGsmStatus != m_strGsmStatus)     {m_strGsmStatus = strGsmStatus; bChanged = true;}

                m_safeAccess.ReleaseMutex();

                if (bChanged == true)
                {
                }
    
                return (bResult == true) ? 0 : 1;
            }
            catch(Exception e)
            {
                Console.WriteLine(e); return 1;
            }
        }

        /// <summary>
        /// Passes the message to SendSms and returns its 0/1 result; an exception becomes 1.
        /// </summary>
        private int SendSafeSms (ref eveThread oThread, ref sms s)
        {
            Console.WriteLine(this.ToString() + " SendSafeSms(...)");

            try
            {
                // Here we can do whatever we want before send the sms...
                int iResult = SendSms(s.phone, s.msg, s.flash);
                if (iResult != 0) return iResult;

                return iResult;
            }
            catch(Exception e)
            {
                Console.WriteLine(e); return 1;
            }
        }

        // Called by eveThread...
        private void thread_procedure(eveThread oThread)
        {
            // CONNECT with Mikrotik...
            do {
                // Connects and logs in, retrying every second while opening fails or an exception
                // occurs. A rejected login closes the connection and ends the thread with no
                // retry. WaitContinue returning false means the thread has been asked to stop, and
                // every wait here then returns.
                try
                {
                    Console.WriteLine(this.ToString() + " Connecting...");
                    if (m_oMK.Open(m_strAddress, m_iAddressPort) != 0) 
                    {
                        Console.WriteLine(this.ToString() + " Can not open connection with address " + m_strAddress + ":" + m_iAddressPort); 
                        // continue inside this do-while(true) jumps to the always-true condition,
                        // so the connection is tried again.
                        if (oThread.WaitContinue(1000) == false) return; continue;
                    }
                    Console.WriteLine(this.ToString() + " Connected");
                    if (m_oMK.Login(m_strUser, m_strPassword) == false) 
                    {
                        Console.WriteLine(this.ToString() + " Login failed, check user name and password " + m_strAddress + ":" + m_iAddressPort); m_oMK.Close(); return;
                    }
                    Console.WriteLine(this.ToString() + " Authenticated");
                } 
                catch (Exception e) { Console.WriteLine(e); if (oThread.WaitContinue(1000) == false) return; continue; }
                break;
            } 
            while(true);

            // Counts messages sent on the day held in oCounterDay. Once it reaches 200, further
            // messages are dropped until the date changes.
            int iSendCounter = 0;
            DateTime oCounterDay = DateTime.Now.Date;

            do {
                try
                {
                    int  iQueueSize = 0;

                    // The queue length is read under the mutex, since AddMessage can add from
                    // another thread at any time.
                    m_safeAccess.WaitOne(); iQueueSize = m_queueSms.Count; m_safeAccess.ReleaseMutex();
            
                    if (iQueueSize > 0)
                    {
                        while (iQueueSize > 0)
                        {
                            // Each message waits 3 seconds before it is sent, so a burst of n
                            // queued messages takes at least 3n seconds.
                            Thread.Sleep(3000);

                            // Peek rather than Dequeue: the message stays at the head until it is
                            // sent, so a failed send retries the same message.
                            sms s; m_safeAccess.WaitOne(); s = m_queueSms.Peek(); m_safeAccess.ReleaseMutex();

                            if (iSendCounter < 200)
                            {
                                Console.WriteLine("Mikrotik is sending a message to: " + s.phone + " MSG: " + s.msg); 
                                if (SendSafeSms(ref oThread, ref s) == 0)
                                {
                                    iSendCounter++;
                                    m_safeAccess.WaitOne(); s = m_queueSms.Dequeue(); m_safeAccess.ReleaseMutex();
                                }
                                else
                                {
                                    Console.WriteLine(this.ToString() + " Can not send sms, if will be stored and try later"); 
                                    // After a failure the worker waits 15 seconds and tries the
                                    // head again. If a stop is requested during that wait, it
                                    // leaves the inner loop.
                                    if (oThread.WaitContinue(15*1000) == false) break;
                                }
                            }
                            else
                            {
                                // Over the daily limit, the head is dequeued without being sent,
                                // so the queue keeps draining and those messages are lost.
                                m_safeAccess.WaitOne(); s = m_queueSms.Dequeue(); m_safeAccess.ReleaseMutex();
                            }

                            m_safeAccess.WaitOne(); iQueueSize = m_queueSms.Count; m_safeAccess.ReleaseMutex();
                        }
                    }
                } 
                catch (Exception e) { Console.WriteLine(e); }

                DateTime oCurrTime = DateTime.Now;
                // Comparing dates resets the counter on the first pass after midnight; for
                // example, 200 messages sent by 23:59 allow sending again from the pass after
                // 00:00.
                if (oCurrTime.Date != oCounterDay) {iSendCounter = 0; oCounterDay = oCurrTime.Date;}
            }
            while (oThread.WaitContinue(10*1000) == true);

            Console.WriteLine("Exit Sms Gateway...");
        }
    }
}
