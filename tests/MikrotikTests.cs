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
        Assert.Equal(0, mk.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        using (var peer = listener.AcceptTcpClient())
        {
            var s = peer.GetStream();
            mk.Send("/tool/sms/send");
            mk.Send("=message=" + longText, true);
            var sent = new byte[Word("/tool/sms/send").Length + Word("=message=" + longText).Length + 1];
            for (int n = 0; n < sent.Length;) n += s.Read(sent, n, sent.Length - n);
            Assert.Equal(Word("/tool/sms/send").Concat(Word("=message=" + longText)).Concat(new byte[] { 0 }), sent);

            var reply = new[] { "!re", "=.id=*3", "=name=usb2", "=inactive=false", "", "!re", "=big=" + huge, "", "!trap", "=message=x", "", "!done", "", "!done", "" };
            var bytes = reply.SelectMany(w => w == "" ? new byte[] { 0 } : Word(w)).ToArray();
            s.Write(bytes, 0, bytes.Length);

            List<string> first = mk.Read();
            Assert.Equal(new[] { "!re=.id=*3=name=usb2=inactive=false", "!re=big=" + huge, "!trap=message=x", "!done" }, first);
            Assert.Equal(new[] { "!done" }, mk.Read());
            peer.Close();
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
        var t = new eveThread(th => { running = true; while (th.WaitContinue(10000)) { } ended = true; });
        var started = DateTime.Now;
        Assert.Equal(0, t.Start());
        Thread.Sleep(300);
        Assert.True(running);
        Assert.Equal(0, t.Stop());
        Assert.True(ended);
        Assert.False(t.WaitContinue(10000));
        Assert.True((DateTime.Now - started).TotalSeconds < 5);
    }
}
