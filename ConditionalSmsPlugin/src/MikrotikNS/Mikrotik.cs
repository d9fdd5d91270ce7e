// RouterOS API client used by MikrotikSms: a word is its length (1 to 5 bytes) followed by its
// bytes, a sentence is a list of words closed by an empty word.

using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

namespace MikrotikNS
{
    public class Mikrotik
    {
        /// <summary>
        /// Both stay null until Open succeeds. Send and Read use the stream without checking it, so
        /// they need an open connection.
        /// </summary>
        private TcpClient     m_oClient = null;
        private NetworkStream m_oStream = null;

        public int Open(string strAddress, int iPort)
        {
            try
            {
                // Closing first lets Open be called again to replace an existing connection.
                // Returns 0 on success and 1 after printing the error.
                Close();
                m_oClient = new TcpClient();
                m_oClient.Connect(strAddress, iPort);
                m_oStream = m_oClient.GetStream();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(this.ToString() + " " + e.Message); return 1;
            }
        }

        public void Close()
        {
            if (m_oStream != null) m_oStream.Close();
            if (m_oClient != null) m_oClient.Close();
            // Resetting both fields to null lets Close run again, or Open reconnect, without
            // touching closed objects.
            m_oStream = null;
            m_oClient = null;
        }

        // Since RouterOS 6.43 the name and the password are sent in the /login sentence itself.
        public bool Login(string strUser, string strPassword)
        {
            Send("/login");
            Send("=name=" + strUser);
            Send("=password=" + strPassword, true);

            bool bResult = false;
            // Read stops at !done or !fatal, so a !trap reply is followed by its !done in the
            // list. The first !trap or !fatal seen makes the result false even if a !done comes
            // later.
            foreach (string sentence in Read())
            {
                if (sentence.StartsWith("!done")) bResult = true;
                if (sentence.StartsWith("!trap") || sentence.StartsWith("!fatal")) { Console.WriteLine(this.ToString() + " " + sentence); return false; }
            }
            return bResult;
        }

        public void Send(string strWord, bool bEndOfSentence = false)
        {
            byte[] word = Encoding.UTF8.GetBytes(strWord);
            byte[] len  = EncodeLength(word.Length);

            m_oStream.Write(len, 0, len.Length);
            m_oStream.Write(word, 0, word.Length);
            // The zero byte is an empty word of length 0, which is what closes the sentence.
            if (bEndOfSentence == true) m_oStream.WriteByte(0);
        }

        // Reads the reply sentences up to and including the one starting with !done (or !fatal).
        // Each sentence is returned as its words joined, e.g. "!re=.id=*3=name=usb2=inactive=false".
        public List<string> Read()
        {
            List<string> sentences = new List<string>();
            StringBuilder sentence = new StringBuilder();

            while (true)
            {
                string word = ReadWord();

                // Words are appended with no separator; attribute words carry their own leading
                // '=', which is what makes the joined form splittable on '='.
                if (word.Length > 0)
                {
                    sentence.Append(word); continue;
                }

                string strSentence = sentence.ToString();
                sentences.Add(strSentence);
                sentence.Clear();

                // A !trap sentence does not end the loop; reading continues to the !done that
                // follows it.
                if (strSentence.StartsWith("!done") || strSentence.StartsWith("!fatal")) return sentences;
            }
        }

        private string ReadWord()
        {
            int iLength = ReadByte();

            // The leading bits of the first byte give the size of the length field: 0xxxxxxx is
            // one byte, 10xxxxxx two, 110xxxxx three, 1110xxxx four, and anything else is followed
            // by four full bytes. For example, 0x81 0x2C gives ((0x81 & 0x3F) << 8) | 0x2C = 300.
            if ((iLength & 0x80) == 0x00) { }
            else if ((iLength & 0xC0) == 0x80) iLength = ((iLength & 0x3F) << 8) | ReadByte();
            else if ((iLength & 0xE0) == 0xC0) iLength = ((iLength & 0x1F) << 16) | (ReadByte() << 8) | ReadByte();
            else if ((iLength & 0xF0) == 0xE0) iLength = ((iLength & 0x0F) << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();
            else iLength = (ReadByte() << 24) | (ReadByte() << 16) | (ReadByte() << 8) | ReadByte();

            byte[] word = new byte[iLength];
            // NetworkStream.Read may return fewer bytes than asked for, so the loop keeps reading
            // until the whole word has arrived. A return of 0 or less means the router closed the
            // connection.
            for (int n = 0; n < iLength; )
            {
                int r = m_oStream.Read(word, n, iLength - n);
                if (r <= 0) throw new IOException("Connection closed by the router");
                n += r;
            }
            return Encoding.UTF8.GetString(word);
        }

        private int ReadByte()
        {
            int b = m_oStream.ReadByte();
            if (b < 0) throw new IOException("Connection closed by the router");
            return b;
        }

        private static byte[] EncodeLength(int iLength)
        {
            // Inverse of the decoding in ReadWord: 300 is below 0x4000, so it becomes (300 >> 8) |
            // 0x80 = 0x81 followed by (byte)300 = 0x2C.
            if (iLength < 0x80)       return new byte[] { (byte)iLength };
            if (iLength < 0x4000)     return new byte[] { (byte)((iLength >> 8) | 0x80), (byte)iLength };
            if (iLength < 0x200000)   return new byte[] { (byte)((iLength >> 16) | 0xC0), (byte)(iLength >> 8), (byte)iLength };
            if (iLength < 0x10000000) return new byte[] { (byte)((iLength >> 24) | 0xE0), (byte)(iLength >> 16), (byte)(iLength >> 8), (byte)iLength };
            return new byte[] { 0xF0, (byte)(iLength >> 24), (byte)(iLength >> 16), (byte)(iLength >> 8), (byte)iLength };
        }
    }
}
