/*
 * Accepts TCP clients on port 10000 and exchanges UTF-8 frames, each a 4-byte length written by
 * BitConverter followed by that many body bytes. OnClientAccepted starts an asynchronous read of
 * the header, OnClientRead reads the body synchronously, and OnMessageReceived decodes it into the
 * static messages queue. Start launches two background threads: one drains messages and raises
 * MessageReceived, the other drains messageOutList filled by sendMessage and writes frames. All
 * state is static; outgoing frames go only to currentContext, which each newly accepted client
 * replaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;

namespace ILogicPlugin
{
    /// <summary>
    /// BufferRead receives the 4-byte length header and MessageRead accumulates header plus body of
    /// the frame being read.
    /// </summary>
    class ClientContext
    {
        public TcpClient Client;
        public Stream Stream;
        public byte[] BufferRead = new byte[4];
        public MemoryStream MessageRead = new MemoryStream();
        public byte[] BufferWrite = new byte[4];
        public MemoryStream MessageWrite = new MemoryStream();
    }

    public class TcpServer
    {
        //implements the interface used to talk with the SL server
        //on different thread reads the incoming messages

        static ClientContext currentContext;

        //riceve ogni messaggio arrivato dall'editor
        public static event Action<string> MessageReceived;

        public TcpServer()
        {
        }

        public void Start()
        {
            //initialize the thread
            Thread readThread = new Thread(ThreadTaskRead);
            // Background threads do not keep the process alive when the other threads end.
            readThread.IsBackground = true;
            readThread.Start();

            Thread writeThread = new Thread(ThreadTaskWrite);
            writeThread.IsBackground = true;
            writeThread.Start();

        }

        static bool running = false;

        static List<string> messages = new List<string>();

        //infinite loop 
        void ThreadTaskRead()
        {
            //listen the port
            TcpListener listener = new TcpListener(new IPEndPoint(IPAddress.Any, 10000));
            listener.Start(); //starts listening and
            // OnClientAccepted re-arms this call each time, so the listener keeps accepting for
            // the life of the thread.
            listener.BeginAcceptTcpClient(OnClientAccepted, listener);

            while (true)
            {
                try
                {

                    // running is shared with the writer thread and cleared by OnClientRead on
                    // disconnect; the inner loop then exits and this outer loop sets it again.
                    running = true;
                    while (running)
                    {

                        if (messages.Count > 0)
                        {
                            String m;
                            // Messages are handled first in, first out; the event is raised
                            // outside the lock, so slow handlers do not hold up OnMessageReceived
                            // adding new ones.
                            lock (messages) m = messages[0];

                            Console.WriteLine(m);

                            lock (messages) messages.Remove(m);
                            if (MessageReceived != null) MessageReceived(m);
                        }

                        Thread.Sleep(10);


                    }


                    Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
          
        }

        static List<string> messageOutList = new List<string>();

        void ThreadTaskWrite()
        {
            while (true)
            {

                running = true;
                while (running)
                {

                    // A local copy keeps this pass on one context even if a disconnect nulls
                    // currentContext meanwhile.
                    ClientContext context = currentContext;
                    if (messageOutList.Count > 0)
                    {
                        // While no client is connected the queued messages stay in messageOutList
                        // until one is.
                        if (context!=null)
                            if (context.Client.Connected) {

                                try
                                {

                                    string message;

                                    lock (messageOutList)
                                    {
                                        message = messageOutList[0];
                                        messageOutList.RemoveAt(0);
                                    }

                                    byte[] messageBuffer = Encoding.UTF8.GetBytes(message);
                                    context.MessageWrite.SetLength(0);
                                    // The header is the body length in BitConverter's byte order;
                                    // "hi" gives length 2, sent as 02 00 00 00 on a little-endian
                                    // machine, then the two body bytes.
                                    context.BufferWrite = BitConverter.GetBytes(messageBuffer.Length);
                                    context.Client.GetStream().Write(context.BufferWrite, 0, 4);
                                    context.Client.GetStream().Write(messageBuffer, 0, messageBuffer.Length);
                                    context.Client.GetStream().Flush();
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Problema {0}", e.Message);
                                }

                            }

                    }

                    Thread.Sleep(10);

                }

                Thread.Sleep(10);
            }

        }

        /// <summary>
        /// MessageRead holds the 4-byte header followed by the body; it is rewound past the header,
        /// read, and emptied for the next frame.
        /// </summary>
        static void OnMessageReceived(ClientContext context)
        {

            byte[] messageBytes = new byte[context.MessageRead.Length];

            UTF8Encoding enc = new UTF8Encoding();

            int remainingBytes = (int)BitConverter.ToUInt32(context.BufferRead, 0);
            context.MessageRead.Seek(4, SeekOrigin.Begin);
            context.MessageRead.Read(messageBytes, 0, remainingBytes);
            context.MessageRead.SetLength(0);
            string message = enc.GetString(messageBytes, 0, remainingBytes);

            // The last decoded character is dropped, so a body decoding to "abc!" yields "abc"; an
            // empty body makes Substring throw, which OnClientRead's catch answers by closing the
            // client.
            message = message.Substring(0, message.Length - 1);

            Console.WriteLine(message);
            lock (messages) messages.Add(message);

        }

        public static void sendMessage(string s)
        {
            // With no current client the message is dropped rather than queued.
            if (currentContext != null)
            {
                lock (messageOutList) messageOutList.Add(s);

            }
        }

        static void OnClientRead(IAsyncResult ar)
        {
            ClientContext context = ar.AsyncState as ClientContext;

            if (context == null)
                return;

            try
            {
                // This completes the read of the length header; zero bytes means the remote side
                // closed the connection.
                int bytesRead = context.Stream.EndRead(ar);

                if (bytesRead == 0)
                {
                    if (currentContext == context)
                        currentContext = null;
                    context = null;
                    Console.WriteLine("Disconnected");
                    // Clearing running restarts both worker threads' inner loops.
                    running = false;
                    return;
                }
                context.MessageRead.Write(context.BufferRead, 0, bytesRead);

                // The unsigned length is cast to int, so lengths above int.MaxValue turn negative
                // and are rejected below.
                int remainingBytes = (int)BitConverter.ToUInt32(context.BufferRead, 0);
                Console.WriteLine("Bytes to read: " + remainingBytes);

                if (remainingBytes < 0)
                    throw new InvalidDataException("Invalid message length");

                // The body is read in chunks of at most 4096 bytes, blocking until the full length
                // has arrived.
                byte[] buffer = new byte[Math.Min(remainingBytes, 4096)];

                while (remainingBytes > 0)
                {
                    bytesRead = context.Stream.Read(buffer, 0, Math.Min(buffer.Length, remainingBytes));
                    // A stream that ends before the body is complete throws, sending control to
                    // the catch that closes the client.
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    context.MessageRead.Write(buffer, 0, bytesRead);
                    remainingBytes -= bytesRead;
                }
                context.Stream.Flush();
                OnMessageReceived(context);

            }
            catch (Exception)
            {
                //NEEDD to dispose all the stuff otherwise a new client can't connec until the server is restarted
                context.Client.Close();
                context.Stream.Dispose();
                context.MessageRead.Dispose();
                context = null;
            }
            finally
            {
                // A new header read is started only while the context survives, so closed or
                // failed connections get no further reads.
                if (context != null)
                    context.Stream.BeginRead(context.BufferRead, 0, context.BufferRead.Length, OnClientRead, context);
            }
        }

        static void OnClientAccepted(IAsyncResult ar)
        {
            TcpListener listener = ar.AsyncState as TcpListener;

            if (listener == null)
                return;

            try
            {
                //remote connected
                ClientContext newClientContext = new ClientContext();
                // If EndAcceptTcpClient throws, the finally still re-arms accepting, though the
                // exception itself propagates out of the callback.
                newClientContext.Client = listener.EndAcceptTcpClient(ar);
                newClientContext.Stream = newClientContext.Client.GetStream();
                newClientContext.Stream.BeginRead(newClientContext.BufferRead, 0, newClientContext.BufferRead.Length, OnClientRead, newClientContext);
                // The newest client replaces any earlier one as the target of outgoing messages.
                currentContext = newClientContext;
            }
            finally
            {
                //accept
                listener.BeginAcceptTcpClient(OnClientAccepted, listener);
            }
        }
        
    }
}
