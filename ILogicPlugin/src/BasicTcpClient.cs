/*
 * A line-based TCP client that runs two threads after Start. The reader connects, reports through
 * OnConnection and OnReady, then reads ASCII lines and hands each to OnMessageReceived until the
 * peer closes or a read fails. The sender polls a shared queue every 150 ms and writes queued
 * lines once the reader has created the writer. Subclasses override the virtual hooks and queue
 * outgoing lines with Send, and Stop aborts both threads.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections.Generic;

namespace ILogicPlugin
{
    public class BasicTcpClient
    {
        //连接
        public enum EConnectionState
        {
            OK = 0,
            CanNotReachTheHost,
            MaxClientsReached,
            AuthenticationFailed,
            Connecting,
            SocketError,
            InvalidData,
            CloseFromHost
        }
        //===== Callbacks declaration =====

        // Used when the connection status changes.
        public delegate void OnConnectionPtr(BasicTcpClient oClient, EConnectionState state, string msg);
        public delegate void OnReadyPtr(BasicTcpClient oClient);
        // Used when a frame is received.
        public delegate void OnReceivePtr(BasicTcpClient oClient, ref byte[] oFrame);

        // User defined callbacks.
        public OnReadyPtr OnReadyCallBack = null;
        public OnConnectionPtr OnConnectionCallBack = null;
        public OnReceivePtr OnMonitorFrameCallBack = null;

        //===== Parameters structure =====

        // Represent the parameters of the socket.
        private class Parameters
        {
            public string strHost = "localhost";
            public ushort usPort = 18000;
            public ulong ulMsTimeout = 30000; // Milliseconds timeout.
            public bool bIsMonitor = true;
            public string strUserName = "localhost";
            public string strPassword = "localhost";
            public Parameters() { }
        }


        /// <summary>
        /// Created by the read thread after connecting and used by the send thread. The writer
        /// stays null until then, which keeps the sender from writing early.
        /// </summary>
        private StreamReader clientStreamReader;
        private StreamWriter clientStreamWriter;
        private NetworkStream networkStream;

        private string host;
        private ushort port;
        private Thread readThread;
        private Thread sendThread;

        /// <summary>
        /// FIFO of outgoing lines shared by Send and the send thread; adds, reads and removals lock
        /// on the list itself.
        /// </summary>
        private List<string> sendingQueue = new List<string>();
        private bool stopThreads = false;

        public BasicTcpClient()
        {
        }

        /// <summary>
        /// The finalizer aborts both threads if they were started.
        /// </summary>
        ~BasicTcpClient()
        {
            // 释放资源
            Stop();
        }

        public void Start(string strHost, ushort usPort)
        {
            host = strHost;
            port = usPort;

            // Start returns at once and both threads run in the background; a connect failure is
            // only printed by the read thread.
            readThread = new Thread(new ThreadStart(this.tcpClientRead));
            readThread.Start();

            sendThread = new Thread(new ThreadStart(this.tcpClientSend));
            sendThread.Start();
        }

        public void tcpClientRead()
        {
            TcpClient tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(host, port);
                // OnConnection and OnReady run before the stream and writer exist, so a line
                // queued from OnReady waits in the queue until the writer is created below.
                OnConnection(EConnectionState.OK, "Connected");
                OnReady();

                networkStream = tcpClient.GetStream();
                clientStreamReader = new StreamReader(networkStream, System.Text.Encoding.ASCII);
                clientStreamWriter = new StreamWriter(networkStream, System.Text.Encoding.ASCII);

                // AutoFlush pushes each WriteLine to the network at once instead of leaving it in
                // the writer's buffer.
                clientStreamWriter.AutoFlush = true;

                while (!stopThreads)
                {
                    try
                    {
                        string msg = clientStreamReader.ReadLine();
                        // ReadLine returns null when the peer closes the connection, which ends
                        // the loop and closes the client in finally.
                        if (msg == null)
                            break;
                        OnMessageReceived(ref msg);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message + " " + (ex.InnerException != null ? ex.InnerException.Message : ""));
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);

            }
            finally
            {
                tcpClient.Close();
            }
        }

        public void tcpClientSend()
        {

           while(!stopThreads)
            {
                // The first queued line is written outside the lock, so Send callers are not held
                // up by network I/O. It is removed afterwards whether or not the write succeeded,
                // so a line that failed to send is dropped.
                if (sendingQueue.Count > 0 && clientStreamWriter != null)
                {
                    string msg;
                    lock (sendingQueue) msg = sendingQueue[0];
                    Console.WriteLine("Sending -> " + msg);
                    try
                    {
                        clientStreamWriter.WriteLine(msg);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    lock (sendingQueue) sendingQueue.RemoveAt(0);
                }

                // Polls every 150 ms, so a queued line can wait up to that long before it is
                // written.
                Thread.Sleep(150);
            }
        }

        public int Stop()
        {

            if (readThread != null)
                readThread.Abort();
            if (sendThread != null)
                sendThread.Abort();

            return 0;
        }


        // Virtual methods
        protected virtual void OnReady()
        {
            Console.WriteLine(this.ToString() + " Is Ready to work");
        }

        protected virtual void OnConnection(EConnectionState state, string msg)
        {
            Console.WriteLine("State:[" + state + "]" + msg);
        }

        protected virtual void OnMessageReceived(ref string msg)
        {
            Console.WriteLine(msg);
        }


        /// <summary>
        /// Only queues the line for the send thread, which appends the line terminator; null is
        /// ignored.
        /// </summary>
        protected virtual void Send(string msg)
        {
            if (msg != null)
                lock (sendingQueue) sendingQueue.Add(msg);
        }
    }
}
