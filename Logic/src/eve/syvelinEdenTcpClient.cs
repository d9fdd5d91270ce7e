/*
 * Keeps an authenticated TCP session to a frame-based host and reconnects in the background. In
 * monitor mode it delivers received frames; in client mode it sends queued frames. Start stores
 * the connection parameters and launches a reconnect thread, which retries connect_sockets about
 * once a second. connect_sockets opens the socket, sends a login frame and, if the host accepts,
 * starts either the monitor thread or the command thread. Workers report state through virtual On*
 * methods and the matching delegate properties, and call start_reconnect when the link drops. The
 * m_status bit flags, the parameters and the command queue are shared across threads and guarded
 * by the m_safeAccess mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace eve
{
    public class syvelinEdenTcpClient
    {
        /**
         *  @enum EConnectionState
         *  @brief State of the connection
         *
         */
        public enum EConnectionState
        {
            OK = 0,                     /**< Authentication success */
            CanNotReachTheHost,         /**< Can't reach the hoste target (possible invalid IP) */
            MaxClientsReached,          /**< The maximum number of allowed simultaneous connections have been reached by the host. */
            AuthenticationFailed,       /**< Authentication failed because your client name is not allowed by the host. */
            Connecting,                 /**< Try to connect. */
            SocketError,                /**< Socket error. */
            InvalidData,                /**< Invalid eden frame. */
            CloseFromHost,              /**< The host close the connection. */
            ConnectionCanceled,         /**< Connection attempt cancelled. */
            ConnectionTimeout           /**< Timeout on connection attempt. */
        };

        /// <summary>
        /// Connection settings. Start replaces the whole object, so any field it does not set, such
        /// as the 30000 ms timeout, falls back to these defaults.
        /// </summary>
        class Parameters
        {
            public string strHost = "localhost";
            public ushort usPort = 18000;
            public ulong ulMsTimeout = 30000;
            public bool bIsMonitor = true;  /** is middleware (false: client) */
            public string strUserName = "localhost";
            public string strPassword = "localhost";
            public int iMsConnectionTimeout = -1;
        };

        /// <summary>
        /// Replaced and read only under m_safeAccess; connect_sockets copies the values out before
        /// it uses them.
        /// </summary>
        private Parameters m_prm = new Parameters();

        /// @cond INTERNALS
        enum EStatus
        {
            /// <summary>
            /// Bit flags combined in m_status. Init is zero, so setting Init clears every flag, and
            /// has_flags(Init) is always true.
            /// </summary>
            Init = 0,
            Authenticated = 1,
            Zombie = 2,
            Ready = 4,
            Command = 8,
            ExitThread = 16,
            ExitClient = 32
        };
        /// @endcond

        private Mutex m_safeAccess = new Mutex();
        private Thread m_pThreadMonitor = null;
        private Thread m_pThreadCommand = null;
        private Thread m_pThreadReconnect = null;

        /// <summary>
        /// Current EStatus bits, shared by callers, the reconnect thread and the worker thread.
        /// Every access goes through the flag helpers at the end of the class.
        /// </summary>
        private int m_status = (int)EStatus.Init;
        /// <summary>
        /// Identifier the host returns when authentication succeeds; it stays 0 until then.
        /// </summary>
        private uint m_uid = 0;

        /// <summary>
        /// Set by AddFrameToQueue, and by term_threads to wake the command thread. The command
        /// thread resets it once the queue is empty.
        /// </summary>
        private ManualResetEvent m_eventCmd = new ManualResetEvent(false);
        private Queue<syvelinIEdenFrame> m_queueCmd = new Queue<syvelinIEdenFrame>();
        /// <summary>
        /// Set by connect_async when a connect attempt finishes, and by Stop to abandon a pending
        /// attempt; connect_sockets blocks on it.
        /// </summary>
        private ManualResetEvent m_eventConnection = new ManualResetEvent(false);

        /// <summary>
        /// A new socket is created on every connection attempt, and term_sockets closes it.
        /// </summary>
        private TcpClient m_pSocket = null;

        public delegate void OnReadyPtr(syvelinEdenTcpClient oClient);
        public OnReadyPtr onReadyCallBack { get { return m_onReadyCallBack; } set { m_onReadyCallBack = value; } }
        OnReadyPtr m_onReadyCallBack=null;

        /// <summary>
        /// Each connection event first calls the matching virtual On* method, then this delegate if
        /// one is assigned.
        /// </summary>
        public delegate void OnConnectionPtr(syvelinEdenTcpClient oClient,EConnectionState state, String msg);
        public OnConnectionPtr onConnectionCallBack { get { return m_onConnectionCallBack; } set { m_onConnectionCallBack = value; } }
        OnConnectionPtr m_onConnectionCallBack=null;

        public delegate void OnAuthenticationResponsePtr(syvelinEdenTcpClient oClient, EConnectionState state, String msg);
        public OnAuthenticationResponsePtr onAuthenticationResponseCallBack { get { return m_onAuthenticationResponseCallBack; } set { m_onAuthenticationResponseCallBack = value; } }
        OnAuthenticationResponsePtr m_onAuthenticationResponseCallBack=null;

        /// <summary>
        /// The frame is passed by ref, so the delegate gets the same frame that OnMonitorFrame has
        /// just seen.
        /// </summary>
        public delegate void OnMonitorFramePtr(syvelinEdenTcpClient oClient, ref syvelinEdenFrame oFrame);
        public OnMonitorFramePtr onMonitorFrameCallBack { get { return m_onMonitorFrameCallBack; } set { m_onMonitorFrameCallBack = value; } }
        OnMonitorFramePtr m_onMonitorFrameCallBack=null;

        /// <summary>
        /// Optional. When set, is_connected asks it instead of checking local addresses, and a true
        /// return is treated as not connected.
        /// </summary>
        public delegate bool NetworkIsChangedPtr(syvelinEdenTcpClient oClient);
        public NetworkIsChangedPtr networkIsChangedCallBack { get { return m_networkIsChangedCallBack; } set { m_networkIsChangedCallBack = value; } }
        NetworkIsChangedPtr m_networkIsChangedCallBack=null;

        /// @endcond

        /**
         *  @brief Constructor
         *
         */
        public syvelinEdenTcpClient()
        {
        }


        /**
         *  @brief Destructor
         *
         */
        ~syvelinEdenTcpClient()
        {
            // Exceptions from Stop are swallowed, because an exception escaping a finalizer would
            // end the process.
            try
            {
                Stop();
            }
            catch (Exception e)
            {
                // ignored
            }
        }


        /**
        *  @brief Start TCP Client.
        *
        *  @param strHost The host address or the IP (eg: 127.0.0.1), optionally followed by ":port".
        *  @param usPort The host IP port.
        *  @param bMonitor true to connect as a monitor, false as a client.
        *  @param strUserName The user name.
        *  @param strPassword The password.
        *  @return 0 if no error, !=0 otherwize.
        *
        */
        public int Start(String strHost, ushort usPort, bool bMonitor, String strUserName, String strPassword)
        {
            // Spaces are removed from the host text and it is split at ':'. Exactly two parts give
            // the host and the port, and a port that does not parse falls back to usPort. For
            // example, "myhost :9000" gives host "myhost" and port 9000. An IPv6 literal splits
            // into more parts and is kept whole.
            string strIp = strHost;
            UInt16 usAddressPort = usPort;

            strIp = strIp.Replace(" ", "");
            string[] strHostPort = strIp.Split(':');
            if (strHostPort.Length == 2)
            {
                strIp = strHostPort[0];
                if (!UInt16.TryParse(strHostPort[1], out usAddressPort))
                    usAddressPort = usPort;
            }

            // Replaced by the first IPv4 address that the machine's DNS name resolves to, or by
            // the empty string if there is none.
            if (strIp == "localhost")
            {
                strIp = LocalIPAddress();
            }
            // Building a fresh Parameters object resets the timeout to its default before the new
            // values are stored.
            m_safeAccess.WaitOne();
            m_prm = new Parameters();
            m_prm.strHost = strIp;
            m_prm.usPort = usAddressPort;
            m_prm.bIsMonitor = bMonitor;
            m_prm.strUserName = strUserName;
            m_prm.strPassword = strPassword;
            m_safeAccess.ReleaseMutex();

            // Returns 0 at once, because connecting happens on the reconnect thread. If a
            // reconnect thread is already running, this call starts nothing new.
            return start_reconnect();
        }


        /**
         *  @brief Stop TCP Client and kill all syvelinEdenTcpClient's threads.
         *
         *  @return 0 if no error, !=0 otherwize.
         *
         */
        public int Stop()
        {
            // If in reconnection mode, we must wak up the connection thread.
            m_eventConnection.Set();

            // Wait the exit of the current thread.
            if (m_pThreadReconnect!=null)
            {
                // The reconnect thread checks ExitClient between attempts and clears it as its
                // last step, so polling every 100 ms waits for that thread to finish.
                add_flags((int)EStatus.ExitClient);
                while (has_flags((int)EStatus.ExitClient))
                {
                    Thread.Sleep(100);
                }
            }

            // Joins the worker threads, closes the socket and resets the status to Init.
            return stop();
        }

        public string GetLocalAddress()
        {
            // Returns the empty string when there is no socket.
            if (m_pSocket == null) return "";

            IPEndPoint LocalIpEndPoint = m_pSocket.Client.LocalEndPoint as IPEndPoint;

            return LocalIpEndPoint.Address.ToString();


        }
        public string GetRemoteAddress()
        {
            if (m_pSocket == null) return "";

            IPEndPoint RemoteIpEndPoint = m_pSocket.Client.RemoteEndPoint as IPEndPoint;

            return RemoteIpEndPoint.Address.ToString();
        
        }


        /**
        *  @brief Verify if the client is ready for a send data.
        *
        *  @return true if the client is ready to send data.
        *
        */
        public bool IsReady()
        {
            // A System.Threading.Mutex lets its owning thread re-enter, so the has_flags call
            // below, which takes the same mutex, does not block here.
            m_safeAccess.WaitOne();
            bool bReady = is_connected() && has_flags((int)EStatus.Ready);
            m_safeAccess.ReleaseMutex();
            return bReady;
        }


        /**
        *  @brief The userName utilisate to connect to the blredenTCPHost.
        *
        *  @return UserName.
        *
        */
        public string GetUserName()
        {
            m_safeAccess.WaitOne();
            // Returns the name stored by the most recent Start.
            string strUserName = m_prm.strUserName;
            m_safeAccess.ReleaseMutex();
            return strUserName;
        }


        /**
        *  @brief The unique id returned when the client is authenticate to the blredenTCPHost.
        *
        *  @return the UID of this client.
        *
        */
        public UInt32 GetUniqueID()
        {
            m_safeAccess.WaitOne();
            UInt32 uid = m_uid;
            m_safeAccess.ReleaseMutex();
            return uid;
        }

        /**
        *  @brief Add a frame to the eden queue and execute it in async mode.
        *
        *  @return nothing.
        *
        */
        public void AddFrameToQueue(syvelinIEdenFrame iFrame)
        {
            m_safeAccess.WaitOne();
            // This queue is drained only by the command thread, which runs in client mode.
            m_queueCmd.Enqueue(iFrame);
            m_safeAccess.ReleaseMutex();

            // Signal a command queue needs to be sent.
            m_eventCmd.Set();

        }


        /**
         * @brief Call back when the blredenTCPClient is ready.
         *
         * @return nothing.
         */
        protected virtual void OnReady()
        {
        }



        /**
        * @brief Call back when the blredenTCPClient try to connect to the host.
        *
        * @param state the current state of the connection attempt.
        * @param msg information message.
        *
        * @return nothing.
        */
        protected virtual void OnConnection( EConnectionState state, String msg )
        {
        }


        /**
        * @brief Call back when the authentication return.
        *
        * @param state the current state of the connection attempt.
        * @param msg information message.
        *
        * @return nothing.
        */
        protected virtual void OnAuthenticationResponse(EConnectionState state, String msg)
        {
        }





        /**
        * @brief Virtual method thats need to be override, this is the callback to manage monitor frame receive.
        *
        * @param frame a received frame.
        *
        * @return nothing.
        */
        protected virtual void OnMonitorFrame(ref syvelinEdenFrame oFrame)
        {
        }

        // Other functions
        int start()
        {
            // Stop all existing threads.
            stop();

            // Connect to the host (Timeout in ms)
            return connect_sockets();
        }

        /// <summary>
        /// Order matters: worker threads are joined before the socket they read or write is closed.
        /// </summary>
        int stop()
        {
            term_threads();       // Stop the monitor thread if necesseray.
            term_sockets();       // Close the socket connection.

            set_flags((int)EStatus.Init);

            return 0;
        }

         /// <summary>
         /// Returns 0 on success, 1 if the host cannot be reached, 2 if the attempt was abandoned,
         /// 3 if the login frame could not be sent and 4 if the host refused the login. If the
         /// reply is not the expected login answer, it returns read_frame's code, which is 0 when a
         /// frame was read.
         /// </summary>
         int connect_sockets()
        {
            int err = 0;
            // Get parameters from a safe location.
            m_safeAccess.WaitOne();
            // Copied under the mutex so that a concurrent Start cannot change them during the
            // connection.
            String strHost = m_prm.strHost;
            UInt16 usPort = m_prm.usPort;
            UInt64 msTimeout = m_prm.ulMsTimeout;
            bool bIsMonitor = m_prm.bIsMonitor;
            String strUserName=m_prm.strUserName;
            String strPassword = m_prm.strPassword;
            m_safeAccess.ReleaseMutex();


            term_sockets();

            // Connect to the host.
            try
            {
                m_pSocket =  new TcpClient();

                // Reset before BeginConnect, so the wait below sees only this attempt's completion
                // or a Stop.
                m_eventConnection.Reset();

                m_pSocket.BeginConnect(strHost, usPort, new AsyncCallback(connect_async), this);


                // Blocks with no timeout until connect_async or Stop sets the event.
                wait_async_connection_result();
        
                // If the socket is still unconnected, the attempt failed or Stop woke the wait;
                // both cases are reported as ConnectionCanceled.
                if (!m_pSocket.Connected)
                    throw new syvelinException(syvelinEError.Failed, "Connection Canceled");

                // These socket timeouts also become the stream timeouts that the send and read
                // helpers pass to Poll.
                m_pSocket.SendTimeout = (int)msTimeout;
                m_pSocket.ReceiveTimeout = (int)msTimeout;

            }
            catch (SocketException /*e*/)
            {
                OnConnection(EConnectionState.CanNotReachTheHost, "Can not reach the host");
                if (m_onConnectionCallBack!=null)
                    m_onConnectionCallBack(this, EConnectionState.CanNotReachTheHost, "Can not reach the host");
                return 1;
            }
            catch(syvelinException be)
            {
                OnConnection(EConnectionState.ConnectionCanceled, be.Message);
                if (m_onConnectionCallBack != null)
                    m_onConnectionCallBack(this, EConnectionState.ConnectionCanceled, be.Message);
                return 2;
            }

            // The client try to connect as an monitor.
            syvelinEdenFrame frame = new syvelinEdenFrame();
            // The login request's parameter ID selects the role: 1000001 for a monitor and 1000002
            // for a client.
            frame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            if (bIsMonitor)
                frame.SetParameterID(1000001u);
            else
                frame.SetParameterID(1000002u);

            UTF8Encoding encoding = new UTF8Encoding();
            // The payload is "user|password" encoded in UTF-8, with every byte XORed by one fixed
            // value before it is sent.
            Byte[] buf = encoding.GetBytes(strUserName+'|'+strPassword);

            for (int i = 0; i < buf.Length; ++i)
                buf[i] = (Byte)(buf[i] ^ 0x37);

            frame.SetAsData(buf);
            // Uses send_data rather than send_frame, because send_frame would drop the frame in
            // monitor mode.
            send_data(frame.GetBufferPtr(), out err);
            if (err != 0)
            {
                return 3;
            }
        
        
            // Wait for host response.
		    syvelinEdenFrame responseFrame= new syvelinEdenFrame();

            read_frame(ref responseFrame, out err);
            // The reply counts only if it echoes the request's parameter ID and carries a BLOB
            // value.
            if ((responseFrame.GetParameterID() == frame.GetParameterID()) && (responseFrame.GetTypeValue() == (byte)syvelinEValue.BLOB))
            {
                // The first data byte is the verdict. 0 means accepted and is followed by the
                // 4-byte uid, read in machine byte order; 1 means too many clients; any other
                // value means the login was refused.
                if ( responseFrame.GetBufferPtr()[responseFrame.GetDataPtrIndex()] == 0)
                {
                    m_uid =  BitConverter.ToUInt32(responseFrame.GetBufferPtr(),(int)responseFrame.GetDataPtrIndex()+1);
                    OnAuthenticationResponse(EConnectionState.OK, "Authentication success");
                    if (m_onAuthenticationResponseCallBack != null)
                        m_onAuthenticationResponseCallBack(this, EConnectionState.OK, "Authentication success");

                    // The echoed ID matched the request, so a monitor login starts the receive
                    // loop and a client login starts the send loop.
                    if (responseFrame.GetParameterID() == 1000001u)
                    {
                        start_monitor();
                    }
                    else
                    {
                        start_command();
                    }
                    return err;
                }
                 
                if (responseFrame.GetBufferPtr()[responseFrame.GetDataPtrIndex()] == 1)
                {
                    OnAuthenticationResponse(EConnectionState.MaxClientsReached, "Max Clients reached");
                    if (m_onAuthenticationResponseCallBack != null)
                        m_onAuthenticationResponseCallBack( this, EConnectionState.MaxClientsReached, "Max Clients reached");
                }
                else
                {
                    OnAuthenticationResponse(EConnectionState.AuthenticationFailed, "Authentication Failed");
                    if (m_onAuthenticationResponseCallBack != null)
                        m_onAuthenticationResponseCallBack( this, EConnectionState.AuthenticationFailed, "Authentication Failed");
                }
                // Host rejected the authentication.
                stop();
                return 4;
            }


            return err;
        }


        /// <summary>
        /// Error codes: 0 if the data was sent; -1 if the socket was not writable within the
        /// stream's write timeout or an I/O error occurred; -2 for an out-of-range argument; -3 for
        /// a null reference, such as a missing socket.
        /// </summary>
        void send_data(byte[] pData, out int o_error)
        {
            try
            {
                o_error = 0;

                NetworkStream stream = m_pSocket.GetStream();

                if (!is_ready_to_send(stream.WriteTimeout))
                {
                    o_error = -1;
                    return;
                }

                stream.Write(pData, 0, pData.Length);
                stream.Flush();
            }
            catch ( IOException /*e*/ )
            {
                o_error = -1;
            }
            catch ( ArgumentOutOfRangeException /*e*/ )
            {
                o_error = -2;
            }
            catch ( NullReferenceException /*e*/ )
            {
                o_error = -3;
            }
        }

        /// <summary>
        /// Uses the same codes as send_data, plus -2 when is_connected reports the link is gone. In
        /// monitor mode it returns 0 without sending anything.
        /// </summary>
        void send_frame(syvelinIEdenFrame pFrame, out int o_error)
        {
            o_error = 0;

            // Do nothing for monitors.
            if (m_prm.bIsMonitor)
                return;

            try
            {
                o_error = 0;

                NetworkStream stream = m_pSocket.GetStream();

                if (!is_connected())
                {
                    o_error = -2;
                    return;
                }

                if (!is_ready_to_send(stream.WriteTimeout))
                {
                    o_error = -1;
                    return;
                }

                stream.Write(pFrame.GetBufferPtr(), 0, (int)pFrame.GetBufferSize());
                stream.Flush();
            }
            catch ( IOException /*e*/ )
            {
                o_error = -1;
            }
            catch ( ArgumentOutOfRangeException /*e*/ )
            {
                o_error = -2;
            }
            catch ( NullReferenceException /*e*/ )
            {
                o_error = -3;
            }
        }
        /// <summary>
        /// Fills io_pFrame with one complete frame and returns 0. Otherwise it returns -1 if
        /// nothing became readable within the read timeout or an I/O error occurred, -2 if the link
        /// is gone or the host closed it, -3 on a null reference and -4 on an invalid header. The
        /// monitor thread chooses its reaction from these codes.
        /// </summary>
        void read_frame(ref syvelinEdenFrame io_pFrame, out int o_error)
        {
	        int read = 0;
	        int chunks = 0;

            // Both read loops ask for the remaining byte count at an advancing offset, because one
            // Read may return fewer bytes than requested. For example, with 10 bytes wanted and a
            // first Read of 4, the next call reads up to 6 bytes at offset 4.
            int cnt = (int)syvelinEdenFrame.SYVELIN_EDEN_FRAM_HEADER_SIZE;
            Byte[] buf = new Byte[cnt];     // index 0 is the DataIndex

            io_pFrame.Reset();

            o_error = 0;

            try
            {
                NetworkStream stream = m_pSocket.GetStream();

                // Get Frame Header.
                do
                {

                    if (!is_connected())
                    {
                        o_error = -2;
                        return;
                    }

                    if (!is_ready_to_receive(stream.ReadTimeout))
                    {
                        o_error = -1;
                        return;
                    }

                    read = stream.Read(buf, chunks, cnt);
                    // Nothing read from a readable socket: the host closed the connection.
                    if (read == 0) { o_error = -2; return; }
                    chunks += read;
                    cnt -= read;

                } while (cnt != 0);

                // Read the frame header.

                if (io_pFrame.SetFromHeader(buf) != 0)
                {
                    o_error = -4;
                    return;
                }

                // DataSize =0 if the frame is a small size frame (id, num, scope), only in the case of syvelinNetwork is using in middleware mode
                if (!io_pFrame.IsSmallFrame())
                {
                    chunks = 0;
                    read = 0;
                    cnt = (int)io_pFrame.GetDataSize();     // index = 0 is the DataIndex

                    do
                    {

                        if (!is_connected())
                        {
                            o_error = -2;
                            return;
                        }

                        if (!is_ready_to_receive(stream.ReadTimeout))
                        {
                            o_error = -1;
                            return;
                        }

                        // Body bytes go straight into the frame's own buffer at its data index
                        // plus the count already received.
                        read = stream.Read(io_pFrame.GetBufferPtr(), (int)io_pFrame.GetDataPtrIndex() + chunks, cnt);
                        if (read == 0) { o_error = -2; return; }

                        chunks += read;
                        cnt -= read;

                    } while (cnt != 0);

                }
            }
            catch ( IOException /*e*/ )
            {
                o_error = -1;
            }
            catch ( ArgumentOutOfRangeException /*e*/ )
            {
                o_error = -2;
            }
            catch ( NullReferenceException /*e*/ )
            {
                o_error = -3;
            }
        }



        /// <summary>
        /// Does nothing when there is no socket. Setting the field to null makes later calls and
        /// the address getters see no socket.
        /// </summary>
        int term_sockets()
        {
            if (m_pSocket != null)
            {
                m_pSocket.Close();
                m_pSocket = null;
            }
            return 0;
        }


        /// <summary>
        /// Each worker is stopped by raising ExitThread, which its loop checks, and then joined.
        /// The flag is lowered afterwards so that the next worker is not told to quit at once.
        /// </summary>
        int term_threads()
        {
            // Stop the monitor thread
            if (m_pThreadMonitor != null)
            {
                add_flags((int)EStatus.ExitThread);
                m_pThreadMonitor.Join();
                m_pThreadMonitor = null;
                remove_flags((int)EStatus.ExitThread);
            }

            // Stop the command thread
            if (m_pThreadCommand != null)
            {
                add_flags((int)EStatus.ExitThread);
                m_eventCmd.Set();   // For the thread to ended
                m_pThreadCommand.Join();
                m_pThreadCommand = null;
                remove_flags((int)EStatus.ExitThread);
                clear_queue_command();       // Clear all pending command.
            }
        

        return 0;
    }

        /// <summary>
        /// Only one worker runs at a time, so any existing monitor or command thread is stopped
        /// first.
        /// </summary>
        int start_monitor()
        {
            // Stop the command thread and monitor thread if existing.
            term_threads();

           m_pThreadMonitor = new Thread(thread_monitor);
           m_pThreadMonitor.Start();

            return 0;
        }

        int start_command()
        {
            // Stop the command thread and monitor thread if existing.
            term_threads();

            // Start the comman thread.
            m_pThreadCommand = new Thread(thread_command);
            m_pThreadCommand.Start();

            return 0;
        }

        /// <summary>
        /// Worker threads call this on every link loss. Because of the null check, a call made
        /// while a reconnect thread is retrying starts no second thread.
        /// </summary>
        int start_reconnect()
        {
            if (m_pThreadReconnect == null)
            {
                m_pThreadReconnect = new Thread(thread_reconnect);
                m_pThreadReconnect.Start();

            }

            return 0;
        }

        /// <summary>
        /// Retries start() until it returns 0 or ExitClient is raised. It then clears its own field
        /// and the ExitClient flag, which is what Stop waits for.
        /// </summary>
        void thread_reconnect()
        {
            do
            {
                // Try to connect to the server all the timeout.
                if (has_flags((int)EStatus.ExitClient))
                    break;

                OnConnection(EConnectionState.Connecting, "Try to connecting");
                if (m_onConnectionCallBack != null)
                    m_onConnectionCallBack( this, EConnectionState.Connecting , "Try to connecting");

                // start() first stops any workers and the socket, then runs connect_sockets.
                if (start() == 0)
                    break;

                // Connection error: if exit signal is set exit properly, otherwize wait the ConnectionTimeout.
                if (has_flags((int)EStatus.ExitClient))
                    break;

            } while (!m_pThreadReconnect.Join(1000));

            // Reached after a break. The loop condition joins the running thread to itself, which
            // cannot succeed and so acts as a one-second pause between attempts.
            m_pThreadReconnect = null;

            remove_flags((int)EStatus.ExitClient);
        }

        /// <summary>
        /// Receive loop for monitor sessions. It announces readiness, then, until ExitThread is
        /// raised, waits up to one second at a time for data, reads whole frames and passes each to
        /// OnMonitorFrame and the delegate. A link loss only calls start_reconnect, and the
        /// reconnect later stops this thread through term_threads.
        /// </summary>
        void thread_monitor()
        {
            // Wait for the exit of the client.
            add_flags((int)EStatus.Ready);
            OnReady();
            if (m_onReadyCallBack != null)
                m_onReadyCallBack(this );

            do
            {
                if (has_flags((int)EStatus.ExitThread))
                    break;

                try
                {
                    if (!is_connected())
                    {
                        OnConnection(EConnectionState.CloseFromHost, "Closed from the host.");
                        if (m_onConnectionCallBack != null)
                            m_onConnectionCallBack( this, EConnectionState.CloseFromHost, "Closed from the host.");

                        start_reconnect();
                    }

                    
                    // Poll also returns true when the host has closed the socket; read_frame then
                    // returns -2.
                    while (is_ready_to_receive(1000))
                    {
                        if (has_flags((int)EStatus.ExitThread))
                            break;

                        int result = 0;
                        syvelinEdenFrame frame = new syvelinEdenFrame();

                        read_frame(ref frame, out result);

                        switch (result)
                        {
                            case 0:
                                {
                                    // Receive frame now.
                                    OnMonitorFrame(ref frame);
                                    if (m_onMonitorFrameCallBack != null)
                                        m_onMonitorFrameCallBack(this, ref frame);
                                }
                                break;

                            // nothing to read, it's not a normal state. continue.
                            case -1:
                                // -1 means the read timed out or hit an I/O error, and the loop
                                // simply polls again.
                                break;

                            case -2:
                                OnConnection(EConnectionState.CloseFromHost, "Closed from the host.");
                                if (m_onConnectionCallBack != null)
                                    m_onConnectionCallBack( this, EConnectionState.CloseFromHost, "Closed from the host.");

                                start_reconnect();
                                break;

                            // A bad header is reported without starting a reconnect.
                            case -4:
                                OnConnection(EConnectionState.InvalidData, "Invalid data, continue...");
                                if (m_onConnectionCallBack != null)
                                    m_onConnectionCallBack( this, EConnectionState.InvalidData, "Invalid data, continue...");
                                break;

                            default:
                                OnConnection(EConnectionState.SocketError, "Socket error:" + result);
                                if (m_onConnectionCallBack != null)
                                    m_onConnectionCallBack( this, EConnectionState.SocketError, "Socket error:" + result);

                                start_reconnect();
                                break;

                        }

                    }
                }
                catch (Exception e)
                {
                    OnConnection(EConnectionState.SocketError, e.ToString());
                    if (m_onConnectionCallBack != null)
                        m_onConnectionCallBack( this, EConnectionState.SocketError, e.ToString());

                    start_reconnect();

                }
            } while (!m_pThreadMonitor.Join(1));
        }

        /// <summary>
        /// Send loop for client sessions. Each pass waits up to one second for m_eventCmd, takes at
        /// most one frame from the queue under the mutex and sends it. The event stays set while
        /// frames remain, so a backlog drains one frame per pass without waiting; the event is
        /// reset only when a pass finds the queue empty.
        /// </summary>
        void thread_command()
        {
            // Wait for the exit of the client.
            add_flags((int)EStatus.Ready);
            OnReady();
            if (m_onReadyCallBack != null)
                m_onReadyCallBack( this );


            do
            {
                if (has_flags((int)EStatus.ExitThread))
                    break;

                if (!is_connected())
                {
                    OnConnection(EConnectionState.CloseFromHost, "Closed from the host.");
                    if (m_onConnectionCallBack != null)
                        m_onConnectionCallBack( this, EConnectionState.CloseFromHost, "Closed from the host.");

                    start_reconnect();
                }
                try
                {
                    // The timeout makes the loop recheck ExitThread and the link at least once a
                    // second, even when nothing is queued.
                    m_eventCmd.WaitOne(1000,false);

                    syvelinIEdenFrame iFrame = null;

                    m_safeAccess.WaitOne();
                    try
                    {
                        if (m_queueCmd.Count>0)
                            iFrame = m_queueCmd.Dequeue();
                    }
                    catch ( InvalidOperationException /*e*/  )
                    {
                         iFrame = null;
                    }
                    m_safeAccess.ReleaseMutex();

                    int result=0;

                    if ( iFrame != null)
                    {
                        send_frame(iFrame, out result);
                    }
                    else
                    {
                        // A frame enqueued between the empty check and this Reset waits at most
                        // the one-second timeout before it is sent.
                        m_eventCmd.Reset();
                    }

                    switch (result)
                    {
                        case 0:
                            break;

                        // nothing to write, it's not a normal state. continue.
                        case -1:
                            break;

                        case -2:
                            OnConnection(EConnectionState.CloseFromHost, "Closed from the host.");
                            if (m_onConnectionCallBack != null)
                                m_onConnectionCallBack(this, EConnectionState.CloseFromHost, "Closed from the host.");

                            start_reconnect();
                            break;

                        default:
                            OnConnection(EConnectionState.SocketError, "Socket error:" + result);
                            if (m_onConnectionCallBack != null)
                                m_onConnectionCallBack( this, EConnectionState.SocketError, "Socket error:" + result);

                            start_reconnect();
                            break;

                    }
                }
                catch (Exception e)
                {
                    OnConnection(EConnectionState.SocketError, e.ToString());
                    if (m_onConnectionCallBack != null)
                        m_onConnectionCallBack( this, EConnectionState.SocketError, e.ToString());

                    start_reconnect();
                }
            } while (!m_pThreadCommand.Join(1));
        }

         /// <summary>
         /// Without the network callback, it returns true for a loopback local endpoint. Otherwise
         /// it returns true only if some IPv4 address in this host's DNS entry appears, as text, in
         /// the socket's local address. Any exception gives false.
         /// </summary>
         bool is_connected()
        {
            if (m_pSocket!=null)
            {
                try
                {
                    if (m_networkIsChangedCallBack == null)
                    {
                        // A loopback connection (eg: 127.0.0.1) is in no list of the host's addresses.
                        if (IPAddress.IsLoopback((m_pSocket.Client.LocalEndPoint as IPEndPoint).Address))
                            return true;

                        // To be sure that the network if connected, verify that the IP is not change.
                        int iSame = 0;
                        // Does a DNS lookup on every call, and the worker loops call this at least
                        // once per pass.
                        IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

                        // Look into all the IP address to find our.
                        foreach (IPAddress ip in host.AddressList)
                        {
                            // Skip IPV6 address
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Compare the current IP address with the good one.
                                IPEndPoint LocalIpEndPoint = m_pSocket.Client.LocalEndPoint as IPEndPoint;
                                if (LocalIpEndPoint.Address.ToString().Contains(ip.ToString()))
                                {
                                    ++iSame;
                                }
                            }
                        }
                        if (iSame == 0) return false;
                    }
                    else
                    {
                        //Call back inform us if lost of network.
                        return (m_networkIsChangedCallBack(this) == false);
                    }
                }
                catch(Exception e)
                {
                    return false;
                }


                // Connected
                return true;
            }

            return false;
        }

        /// <summary>
        /// Poll takes microseconds, so the millisecond value is multiplied by 1000. A value of zero
        /// or less waits with no timeout.
        /// </summary>
        bool is_ready_to_receive(int ms = -1)
        {
            if (m_pSocket != null)
                return m_pSocket.Client.Poll((ms > 0 ? ms * 1000 : -1), SelectMode.SelectRead);

            return false;
        }
        bool is_ready_to_send(int ms = -1)
        {
            if (m_pSocket != null)
                return m_pSocket.Client.Poll((ms > 0 ? ms * 1000 : -1), SelectMode.SelectWrite);

            return false;
        }
        /// <summary>
        /// Completion callback for BeginConnect. It first wakes connect_sockets, then completes the
        /// connect; a failure is swallowed and shows up as Connected being false.
        /// </summary>
        void connect_async(IAsyncResult ar)
        {
            syvelinEdenTcpClient pClient =(syvelinEdenTcpClient) ar.AsyncState;
            pClient.m_eventConnection.Set();

            try
            {
                pClient.m_pSocket.EndConnect(ar);
            }
            catch(Exception e)
            {
            }
        }


        String LocalIPAddress()
        {
            IPHostEntry host;
            String localIP = "";
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                    break;
                }
            }
            return localIP;
        }



        void wait_async_connection_result()
        {
            m_eventConnection.WaitOne(-1, false); // Inifinite.
        }

        /// <summary>
        /// Drops every frame not yet sent; term_threads calls it after the command thread has been
        /// joined.
        /// </summary>
        void clear_queue_command()
        {
            // Get parameters from a safe location.
            m_safeAccess.WaitOne();

            m_queueCmd.Clear();

            m_safeAccess.ReleaseMutex();
        }

        /// <summary>
        /// Returns true only if every bit in flags is set, so a mask with several bits needs all of
        /// them.
        /// </summary>
        bool has_flags(int flags)
        {
            m_safeAccess.WaitOne();
            bool bRet=((m_status & flags) == flags);
            m_safeAccess.ReleaseMutex();
            return bRet;
        }

        void add_flags(int flags)
        {
            m_safeAccess.WaitOne();
            m_status |= flags;
            m_safeAccess.ReleaseMutex();
        }

        void remove_flags(int flags)
        {
            m_safeAccess.WaitOne();
            m_status &= ~flags;
            m_safeAccess.ReleaseMutex();
        }

        /// <summary>
        /// Overwrites every bit; stop() uses it with Init to clear all flags.
        /// </summary>
        void set_flags(int flags)
        {
            m_safeAccess.WaitOne();
            m_status = flags;
            m_safeAccess.ReleaseMutex();
        }
    }
}
