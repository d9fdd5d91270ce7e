/*
 * Calls library classes of the plug-in API in process: colour conversion, a line-based TCP client
 * and a component list with events. One test goes through LogicServer to check how the editor
 * server treats several connections at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using ILogicPlugin;
using Logic;
using Xunit;

// Jobs B1–B3: the plug-in API's library classes.
public class LibraryTests
{
    [Fact]
    public void ColorUtilsConvertsHslAndRgbBothWays()
    {
        // Hue is a fraction of a full turn: 30/360 with saturation 1 and lightness 0.5 must give
        // 255, 128, 0.
        ColorRGB orange = ColorUtils.HSL2RGB(30.0 / 360, 1.0, 0.5);
        Assert.Equal(new byte[] { 255, 128, 0 }, new[] { orange.R, orange.G, orange.B });
        ColorUtils.RGB2HSL(orange, out double h, out double s, out double l);
        // The round trip is compared to two decimal places.
        Assert.Equal(30.0 / 360, h, 2);
        Assert.Equal(1.0, s, 2);
        Assert.Equal(0.5, l, 2);
        Color c = orange;
        Assert.Equal(Color.FromArgb(255, 128, 0), c);
        Assert.Equal(255, ((ColorRGB)Color.Red).R);
        // With saturation 0 the hue does not matter, and the result is gray.
        ColorRGB gray = ColorUtils.HSL2RGB(0.7, 0.0, 0.5);
        Assert.Equal(gray.R, gray.B);
        // Hue 1.0 is a full turn, the same as 0, so the result is pure red.
        ColorRGB red = ColorUtils.HSL2RGB(1.0, 1.0, 0.5);
        Assert.Equal(new byte[] { 255, 0, 0 }, new[] { red.R, red.G, red.B });
    }

    /// <summary>
    /// Records the OnReady call and each received line; Say exposes the protected Send.
    /// </summary>
    class LineClient : BasicTcpClient
    {
        public readonly List<string> lines = new List<string>();
        public bool ready;
        protected override void OnReady() { ready = true; }
        protected override void OnMessageReceived(ref string msg) { lock (lines) lines.Add(msg); }
        public void Say(string s) { Send(s); }
    }

    // A line queued before the connection goes once it is made; when the host closes, the client closes its socket;
    // a line queued for a host that refuses the connection stays unsent.
    [Fact]
    public void BasicTcpClientReadsAndSendsLines()
    {
        // Port 0 lets the system choose a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ushort port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        var client = new LineClient();
        // Queued before Start, so the peer must read it before "world".
        client.Say("early");
        client.Start("127.0.0.1", port);
        using (TcpClient peer = listener.AcceptTcpClient())
        {
            var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
            var reader = new StreamReader(peer.GetStream());
            writer.WriteLine("hello");
            client.Say("world");
            Assert.Equal("early", reader.ReadLine());
            Assert.Equal("world", reader.ReadLine());
            for (int i = 0; i < 50 && client.lines.Count == 0; i++) Thread.Sleep(100);
            Assert.True(client.ready);
            Assert.Equal(new[] { "hello" }, client.lines);
            // Closing the peer's sending side ends the client's reading, and the null from
            // ReadLine shows that the client then closed its socket. The read timeout turns a
            // client that keeps the socket open into an IOException instead of a hang.
            peer.Client.Shutdown(SocketShutdown.Send);
            peer.GetStream().ReadTimeout = 5000;
            Assert.Null(reader.ReadLine());
        }
        client.Stop();
        listener.Stop();
        // The listener is stopped, so the connection is refused; the test only needs Start and
        // Stop to return.
        var refused = new LineClient();
        refused.Say("lost");
        refused.Start("127.0.0.1", port);
        Thread.Sleep(500);
        refused.Stop();
    }

    // The editor server keeps each connection to itself: a request from an earlier editor leaves the newest one
    // connected, and one that leaves takes the newest one's answers with it no more.
    [Fact]
    public void TcpServerAnswersTheNewestEditorWhileOthersComeAndGo()
    {
        // Three connections: the harness's own, b and c. The harness sends a request and b leaves;
        // c must then read two GET PLUGINS answers, one for the harness's request and one for its
        // own. Other frames are skipped, and the 10 s read timeout fails the test if fewer answers
        // arrive.
        using (var s = new LogicServer())
        using (var b = new TcpClient("127.0.0.1", 10000))
        using (var c = new TcpClient("127.0.0.1", 10000))
        {
            Thread.Sleep(300);
            s.Send("<<GET PLUGINS>>");
            b.Close();
            Thread.Sleep(300);
            byte[] body = System.Text.Encoding.UTF8.GetBytes("<<GET PLUGINS>>\n");
            c.GetStream().Write(BitConverter.GetBytes(body.Length), 0, 4);
            c.GetStream().Write(body, 0, body.Length);
            var reader = new BinaryReader(c.GetStream());
            c.GetStream().ReadTimeout = 10000;
            for (int answers = 0; answers < 2;)
                if (System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())).StartsWith("<<GET PLUGINS>>")) answers++;
        }
    }

    [Fact]
    public void ComponentListRaisesEventsSearchesSubComponentsAndClearsButKeeps()
    {
        var plugin = new ComponentsPlugin();
        plugin.Init();
        var list = new ComponentList();
        var events = new List<string>();
        list.ComponentAdded += (o, e) => events.Add("added " + e.comp.uid);
        list.ComponentChanged += (o, e) => events.Add("changed " + e.comp.uid);
        list.ComponentRemoved += (o, e) => events.Add("removed " + e.comp.uid);
        Component lamp = plugin.newComponent("Lamp", "lamp1"), log = plugin.newComponent("MessageLog", "log1"), sub = plugin.newComponent("Switch", "sub1");
        list.Add(lamp);
        // Its uid differs from lamp1 only in case; the expected events and the final list show
        // that it was not added.
        list.Add(plugin.newComponent("Lamp", "LAMP1"));
        list.Add(log);
        // Adding to a listed component's sub-components raises the list's added event, and both
        // searches find it without regard to case.
        lamp.subComponents.Add(sub);
        Assert.Same(sub, list.searchUID("SUB1"));
        Assert.Same(sub, list.searchOriginalUID("switch"));
        sub.sendChange("Changed");
        lamp.updateClient();
        list.Remove(log);
        Assert.Equal(new[] { "added lamp1", "added log1", "added sub1", "changed sub1", "changed lamp1", "removed log1" }, events);

        Assert.Contains("PLUGINUID=\"Logic Components\"", list.toXML().OuterXml);
        Assert.Contains("UID=\"sub1\"", list.toXML().OuterXml);
        list.Add(log);
        // Uids in the keep list stay, compared without regard to case; "LAMP1" keeps lamp1.
        list.Clear(new[] { "LAMP1" });
        Assert.Equal(new[] { lamp }, list.toList());
        events.Clear();
        // Clear without a keep list raises removed only for the top-level lamp1, not for its
        // sub-component.
        list.Clear();
        Assert.Equal(new[] { "removed lamp1" }, events);
    }
}
