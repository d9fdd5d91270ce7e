/*
 * Each test plays the router with a loopback `TcpListener` on a port the system picks, and checks
 * the `Mikrotik` client byte for byte. Words are sent with a length prefix, and each sentence ends
 * with a zero byte. `Word` builds those frames, and `Sentence` reads the client's frames back. Two
 * further tests cover `eveThread`'s stop handshake and `MikrotikSms`, whose thread connects again
 * after a lost connection and then sends its queued message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using eve;
using MikrotikNS;
using Xunit;

// The RouterOS API client (length-prefixed words, sentences closed by an empty word) and the thread it runs on.
public class MikrotikTests
{
    /// <summary>
    /// Lengths under 0x80 take one byte, under 0x4000 two bytes with the top bits `10`, and above
    /// that three bytes with `110`. For example, `=message=` plus 200 x's is 209 bytes, giving 0x80
    /// 0xD1. `=big=` plus 0x4001 y's is 0x4006 bytes, giving 0xC0 0x40 0x06.
    /// </summary>
    static byte[] Word(string w)
    {
        byte[] b = Encoding.UTF8.GetBytes(w);
        int n = b.Length;
        byte[] len = n < 0x80 ? new[] { (byte)n } : n < 0x4000 ? new[] { (byte)(n >> 8 | 0x80), (byte)n } : new[] { (byte)(n >> 16 | 0xC0), (byte)(n >> 8), (byte)n };
        return len.Concat(b).ToArray();
    }

    [Fact]
    public void Sentences_AreFramedAndSplitAsTheCallersReadThem()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string longText = new string('x', 200), huge = new string('y', 0x4001);
        var mk = new Mikrotik();
        // `Open` returns 0 on success, and it must connect before `AcceptTcpClient` can return.
        Assert.Equal(0, mk.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        using (var peer = listener.AcceptTcpClient())
        {
            var s = peer.GetStream();
            mk.Send("/tool/sms/send");
            // Only the second `Send`, called with `true`, ends the sentence, so exactly one zero
            // byte follows both words.
            mk.Send("=message=" + longText, true);
            var sent = new byte[Word("/tool/sms/send").Length + Word("=message=" + longText).Length + 1];
            // A stream `Read` may return fewer bytes than asked, so the loop continues until the
            // whole expected frame is in.
            for (int n = 0; n < sent.Length;) n += s.Read(sent, n, sent.Length - n);
            Assert.Equal(Word("/tool/sms/send").Concat(Word("=message=" + longText)).Concat(new byte[] { 0 }), sent);

            // The reply has two `!re` sentences, a `!trap` sentence, a `!done` sentence and then a
            // second `!done` sentence. The `=big=` word needs the three-byte length form.
            var reply = new[] { "!re", "=.id=*3", "=name=usb2", "=inactive=false", "", "!re", "=big=" + huge, "", "!trap", "=message=x", "", "!done", "", "!done", "" };
            var bytes = reply.SelectMany(w => w == "" ? new byte[] { 0 } : Word(w)).ToArray();
            s.Write(bytes, 0, bytes.Length);

            List<string> first = mk.Read();
            // One `Read` joins each sentence's words into a single string and stops after the
            // first `!done`. The second `!done` is left for the next call.
            Assert.Equal(new[] { "!re=.id=*3=name=usb2=inactive=false", "!re=big=" + huge, "!trap=message=x", "!done" }, first);
            Assert.Equal(new[] { "!done" }, mk.Read());
            peer.Close();
            // Once the peer has closed the connection, a further `Read` throws `IOException`.
            Assert.Throws<IOException>(() => mk.Read());
        }
        mk.Close();
        listener.Stop();
    }

    [Fact]
    public void Login_IsRefusedOnATrap()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var mk = new Mikrotik();
        mk.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using (var peer = listener.AcceptTcpClient())
        {
            var bytes = Word("!trap").Concat(Word("=message=invalid user name or password (6)")).Concat(new byte[] { 0 }).Concat(Word("!done")).Concat(new byte[] { 0 }).ToArray();
            peer.GetStream().Write(bytes, 0, bytes.Length);
            // A `!trap` before `!done` makes `Login` fail. Because `Login` reads through the
            // `!done`, the stream is left clean for the second attempt, where `!done` alone
            // succeeds.
            Assert.False(mk.Login("admin", "wrong"));
            bytes = Word("!done").Concat(new byte[] { 0 }).ToArray();
            peer.GetStream().Write(bytes, 0, bytes.Length);
            Assert.True(mk.Login("admin", "right"));
        }
        mk.Close();
        listener.Stop();
    }

    // B5: the procedure polls WaitContinue; Stop wakes it at once and waits for it to end.
    [Fact]
    public void EveThread_StopWakesTheProcedureAndJoins()
    {
        bool running = false, ended = false;
        // The procedure waits up to 10 s per call, so if `Stop` did not wake it the test would
        // take longer than the 5 s checked below.
        var t = new eveThread(th => { running = true; while (th.WaitContinue(10000)) { } ended = true; });
        var started = DateTime.Now;
        Assert.Equal(0, t.Start());
        Thread.Sleep(300);
        Assert.True(running);
        // `Stop` returns only after the procedure has ended, which `ended` being true proves.
        // After that, `WaitContinue` answers false at once.
        Assert.Equal(0, t.Stop());
        Assert.True(ended);
        Assert.False(t.WaitContinue(10000));
        Assert.True((DateTime.Now - started).TotalSeconds < 5);
    }

    static string[] Sentence(Stream s)
    {
        var words = new List<string>();
        // Only one-byte lengths are read, which suffices for words under 0x80 bytes. A zero byte
        // ends the sentence, and so does end of stream, where `ReadByte` gives -1.
        for (int n; (n = s.ReadByte()) > 0;)
        {
            var b = new byte[n];
            for (int r = 0; r < n;) r += s.Read(b, r, n - r);
            words.Add(Encoding.UTF8.GetString(b));
        }
        return words.ToArray();
    }

    // The SMS gateway's thread: a connection lost while logging in is opened again, and the queue goes out on it.
    [Fact]
    public void SmsGateway_OpensAgainWhenTheLoginFails()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var sms = new MikrotikSms { m_strAddress = "127.0.0.1", m_iAddressPort = ((IPEndPoint)listener.LocalEndpoint).Port, m_strUser = "u", m_strPassword = "p", m_strPortName = "usb1" };
        sms.AddMessage(new MikrotikSms.sms("+391111", "hello"));
        sms.Init();
        try
        {
            // The first connection is closed at once while the gateway is logging in. The
            // gateway's thread must then connect again within 8 s.
            listener.AcceptTcpClient().Close();
            var second = listener.AcceptTcpClientAsync();
            Assert.True(second.Wait(8000));
            using (var peer = second.Result)
            {
                var s = peer.GetStream();
                var done = Word("!done").Concat(new byte[] { 0 }).ToArray();
                // The login comes first on the new connection, and the queued message is sent only
                // after it is answered with `!done`.
                Assert.Equal(new[] { "/login", "=name=u", "=password=p" }, Sentence(s));
                s.Write(done, 0, done.Length);
                Assert.Equal(new[] { "/tool/sms/send", "=port=usb1", "=channel=0", "=phone-number=+391111", "=message=hello" }, Sentence(s));
                s.Write(done, 0, done.Length);
            }
        }
        finally
        {
            // `Term` sits in `finally`, so the gateway's thread is stopped even when an assertion
            // fails.
            sms.Term();
            listener.Stop();
        }
    }
}
