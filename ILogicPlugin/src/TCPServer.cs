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

        static ClientContext ctx;

        //riceve ogni messaggio arrivato dall'editor
        public static event Action<string> MessageReceived;

        public TcpServer()
        {
        }

        public void Start()
        {
            //initialize the thread
            Thread thread = new Thread(ThreadTaskRead);
            thread.IsBackground = true;
            thread.Start();

            Thread thread2 = new Thread(ThreadTaskWrite);
            thread2.IsBackground = true;
            thread2.Start();

        }

        static bool running = false;

        static List<string> messages = new List<string>();

        //infinite loop 
        void ThreadTaskRead()
        {
            //listen the port
            TcpListener listener = new TcpListener(new IPEndPoint(IPAddress.Any, 10000));
            listener.Start(); //starts listening and
            listener.BeginAcceptTcpClient(OnClientAccepted, listener);

            while (true)
            {
                try
                {

                    running = true;
                    while (running)
                    {

                        if (messages.Count > 0)
                        {
                            String m;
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

                    ClientContext ClientContext = ctx;
                    if (messageOutList.Count > 0)
                    {
                        if (ClientContext!=null)
                            if (ClientContext.Client.Connected) {

                                try
                                {

                                    string message;

                                    lock (messageOutList)
                                    {
                                        message = messageOutList[0];
                                        messageOutList.RemoveAt(0);
                                    }

                                    byte[] messageBuffer = Encoding.UTF8.GetBytes(message);
                                    ClientContext.MessageWrite.SetLength(0);
                                    ClientContext.BufferWrite = BitConverter.GetBytes(messageBuffer.Length);
                                    ClientContext.Client.GetStream().Write(ClientContext.BufferWrite, 0, 4);
                                    ClientContext.Client.GetStream().Write(messageBuffer, 0, messageBuffer.Length);
                                    ClientContext.Client.GetStream().Flush();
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

        static void OnMessageReceived(ClientContext ClientContext)
        {

            byte[] tmp = new byte[ClientContext.MessageRead.Length];

            UTF8Encoding enc = new UTF8Encoding();

            int remainingBytes = (int)BitConverter.ToUInt32(ClientContext.BufferRead, 0);
            ClientContext.MessageRead.Seek(4, SeekOrigin.Begin);
            ClientContext.MessageRead.Read(tmp, 0, remainingBytes);
            ClientContext.MessageRead.SetLength(0);
            string message = enc.GetString(tmp, 0, remainingBytes);

            message = message.Substring(0, message.Length - 1);

            Console.WriteLine(message);
            lock (messages) messages.Add(message);

        }

        public static void sendMessage(string s)
        {
            if (ctx != null)
            {
                lock (messageOutList) messageOutList.Add(s);

            }
        }

        static void OnClientRead(IAsyncResult client)
        {
            ClientContext ClientContext = client.AsyncState as ClientContext;

            if (ClientContext == null)
                return;

            try
            {
                int bytesRead = ClientContext.Stream.EndRead(client);

                if (bytesRead == 0)
                {
                    if (ctx == ClientContext)
                        ctx = null;
                    ClientContext = null;
                    Console.WriteLine("Disconnected");
                    running = false;
                    return;
                }
                ClientContext.MessageRead.Write(ClientContext.BufferRead, 0, bytesRead);

                int remainingBytes = (int)BitConverter.ToUInt32(ClientContext.BufferRead, 0);
                Console.WriteLine("Bytes to read: " + remainingBytes);

                if (remainingBytes < 0)
                    throw new InvalidDataException("Invalid message length");

                byte[] buffer = new byte[Math.Min(remainingBytes, 4096)];

                while (remainingBytes > 0)
                {
                    bytesRead = ClientContext.Stream.Read(buffer, 0, Math.Min(buffer.Length, remainingBytes));
                    if (bytesRead == 0)
                        throw new EndOfStreamException();
                    ClientContext.MessageRead.Write(buffer, 0, bytesRead);
                    remainingBytes -= bytesRead;
                }
                ClientContext.Stream.Flush();
                OnMessageReceived(ClientContext);

            }
            catch (Exception)
            {
                //NEEDD to dispose all the stuff otherwise a new client can't connec until the server is restarted
                ClientContext.Client.Close();
                ClientContext.Stream.Dispose();
                ClientContext.MessageRead.Dispose();
                ClientContext = null;
            }
            finally
            {
                if (ClientContext != null)
                    ClientContext.Stream.BeginRead(ClientContext.BufferRead, 0, ClientContext.BufferRead.Length, OnClientRead, ClientContext);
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
                newClientContext.Client = listener.EndAcceptTcpClient(ar);
                newClientContext.Stream = newClientContext.Client.GetStream();
                newClientContext.Stream.BeginRead(newClientContext.BufferRead, 0, newClientContext.BufferRead.Length, OnClientRead, newClientContext);
                ctx = newClientContext;
            }
            finally
            {
                //accept
                listener.BeginAcceptTcpClient(OnClientAccepted, listener);
            }
        }
        
    }
}
