/*
 * Exercises the EVE bus integration in two ways. End to end, a LogicServer talks to the bus
 * process, which reads its parameter list; directly, the tests drive the library's client, frame
 * and component classes with no server. Discovered returns a server only after the last
 * parameter's value has reached its component and GET PLUGINS has been answered. Palette parses
 * the GET COMPONENTS answer into XML, so tests can read attributes and connector uids. Downloader
 * subclasses the bus client to wait for the end of a configuration download, and Received rebuilds
 * a frame from another frame's bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using eve;
using Logic.Components.EVE;
using Xunit;
using static LogicServer;

// Jobs E1–E6: the EVE bus, with the Logic server and the bus stand-in (stubs/eden_server.py, stubs/eden_params.txt).
public class EveTests
{
    // the server once the value of the last parameter of stubs/eden_params.txt has reached its component,
    // and the editor's connection is taken (so that pushes reach it)
    static LogicServer Discovered()
    {
        var s = new LogicServer(eve: true);
        // This output line appears when the last parameter's value has arrived at its component.
        Assert.True(s.OutputShows("cambiata in EVEInfo 2.5"));
        s.Send("<<GET PLUGINS>>");
        Assert.NotNull(s.WaitFor("<<GET PLUGINS>>"));
        return s;
    }

    // the components that GET COMPONENTS lists
    static XmlDocument Palette(LogicServer s)
    {
        s.Send("<<GET COMPONENTS>>");
        var doc = new XmlDocument();
        // The answer starts with its own tag, and only the text after it is XML.
        doc.LoadXml(s.WaitFor("<<GET COMPONENTS>>").Substring("<<GET COMPONENTS>>".Length));
        return doc;
    }

    static int Count(string text, string part)
    {
        // The number of pieces minus one counts the non-overlapping occurrences: splitting "a x b
        // x" on "x" gives 3 pieces, so the count is 2.
        return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }

    [Fact]
    public void LogsInWithMonitorAndCommandSocketsThenPluginBasesRunEVEConnected()
    {
        using (var s = new LogicServer(eve: true))
        {
            // The server logs in twice, once on the monitor socket and once on the command socket.
            // A debug line then shows a plug-in base running.
            Assert.True(s.EdenShows("AUTH OK monitor"));
            Assert.True(s.EdenShows("AUTH OK command"));
            Assert.True(s.EdenShows("RELATED command"));
            Assert.True(s.OutputShows("Debug: [Ifttt Plugin] - Simple Logic plugin Started"));
        }
    }

    [Fact]
    public void WrongPasswordIsRefusedAndTheServerKeepsRetrying()
    {
        using (var s = new LogicServer(eve: true, edenArgs: "--password other"))
        {
            // The bus refuses the login because the password does not match.
            Assert.True(s.EdenShows("AUTH REFUSED id=1000001"));
            // After the wait, at least two refusals show that the server tried to log in again.
            Thread.Sleep(2500);
            Assert.True(Count(s.EdenText, "AUTH REFUSED id=1000001") >= 2);
            s.Send("<<GET PLUGINS>>");
            // The server keeps answering the editor while the bus refuses it, and the EVE plug-in
            // is still listed.
            Assert.NotNull(s.WaitFor("<<GET PLUGINS>>", "EVE Plugin"));
            Assert.DoesNotContain("AUTH OK", s.EdenText);
        }
    }

    [Fact]
    public void MonitorReconnectsWhenTheBusServerCloses()
    {
        using (var s = Discovered())
        {
            // Killing the bus process closes the server's monitor connection, which the output
            // reports.
            s.Eden.Kill();
            Assert.True(s.OutputShows("[MONITOR][Closed from the host.]"));
            var again = new StringBuilder();
            // A new bus process on port 18000 must see a fresh monitor login within 20 seconds.
            s.StartStub("eden_server.py", "--port 18000", again);
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!again.ToString().Contains("AUTH OK monitor") && DateTime.Now < end) Thread.Sleep(100);
            Assert.Contains("AUTH OK monitor", again.ToString());
        }
    }

    [Fact]
    public void DiscoversEachBusParameterAsTheComponentOfItsType()
    {
        using (var s = Discovered())
        {
            XmlDocument doc = Palette(s);
            Func<string, XmlElement> byUid = uid => (XmlElement)doc.SelectSingleNode("//Component[@UID='" + uid + "']");
            // Each entry pairs a parameter number with the component class it must appear as,
            // under NAME.
            string[] kinds = { "12 EVESwitch", "20 EVEShutter", "21 EVETuner", "22 EVEHDScene", "23 EVEAlert", "24 EVEByte", "25 EVEColor",
                "30 EVESlider", "40 EVEThermo", "41 EVEThermoCronoWeek", "50 EVEVRScene", "60 EVEInfo" };
            foreach (string[] k in kinds.Select(k => k.Split(' ')))
                Assert.Equal(k[1], byUid(k[0]).GetAttribute("NAME"));
            Assert.Equal(19 + 1, doc.SelectNodes("//Component[@PLUGINUID='EVE Plugin']").Count);
            // the value answers went to the components: 0.5 in thousandths, 21.5 degrees, the week program's byte
            Assert.Equal("500", byUid("30").GetAttribute("value"));
            Assert.Equal("21500", byUid("40").GetAttribute("value"));
            Assert.Equal("2", byUid("41").GetAttribute("value"));
        }
    }

    [Fact]
    public void DeviceChangeReachesTheComponentItsOutputAndTheEditor()
    {
        using (var s = Discovered())
        {
            // Each bus change must produce an editor update and, for the switch, an output line.
            s.EdenSays("set 12 1");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"TRUE\""));
            Assert.True(s.OutputShows("cambiata in EVESwitch TRUE"));
            s.EdenSays("set 30 0.75");
            // 0.75 reaches the slider as 750 thousandths.
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"30\"", "value=\"750\""));
            s.EdenSays("set 60 21.5 C");
            // The info component keeps the text with its unit, unlike numeric types.
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"60\"", "info=\"21.5 C\""));
        }
    }

    [Fact]
    public void BusDevicesInALogicTakeBusChangesAndSendTheLogicsValues()
    {
        using (var s = Discovered())
        {
            XmlDocument doc = Palette(s);
            // Returns the UID of the CONNECTOR under a palette component's INPUTS or OUTPUTS, so
            // the links below use the bus components' real connector ids.
            Func<string, string, string> connector = (uid, kind) => ((XmlElement)doc.SelectSingleNode("//Component[@UID='" + uid + "']/" + kind + "/CONNECTOR")).GetAttribute("UID");
            // the editor takes switches 12 and 13 and the fan's byte 24 (at 3) from the palette into a logic:
            // 12 lights a Lamp, a Comparator sets 13 and triggers 24, which re-sends its own value
            XmlNode kitchen = doc.SelectSingleNode("//Component[@UID='12']");
            // Component 12 keeps its palette XML, but its connections become a single link from
            // its output to lamp L's input.
            kitchen.SelectSingleNode("CONNECTIONS").InnerXml = "<C COMPONENTSTART=\"12\" CONNECTORSTART=\"" + connector("12", "OUTPUTS") + "\" COMPONENTSTOP=\"L\" CONNECTORSTOP=\"L.I1\"/>";
            // Comparator G gets extra links added before its closing CONNECTIONS tag, from its
            // output to the inputs of 13 and 24.
            string comparator = Comp("G", "Comparator", 2, 1).Replace("</CONNECTIONS>", "<C COMPONENTSTART=\"G\" CONNECTORSTART=\"G.O1\" COMPONENTSTOP=\"13\" CONNECTORSTOP=\"" + connector("13", "INPUTS") + "\"/>"
                + "<C COMPONENTSTART=\"G\" CONNECTORSTART=\"G.O1\" COMPONENTSTOP=\"24\" CONNECTORSTOP=\"" + connector("24", "INPUTS") + "\"/></CONNECTIONS>");
            // The whole logic is sent in one message: the three bus components, lamp L, slider S
            // feeding G.I1 and fixed value F feeding G.I2.
            s.Send("<<UPDATE LOGIC>>" + kitchen.OuterXml + doc.SelectSingleNode("//Component[@UID='13']").OuterXml + doc.SelectSingleNode("//Component[@UID='24']").OuterXml + Comp("L", "Lamp", 1, 1)
                + Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>G.I1") + Comp("F", "Fixed", 0, 1, "F.O1>G.I2") + comparator);
            s.Config("G", ">");
            s.Send("<<START LOGIC>>");

            s.EdenSays("set 12 1");
            // A bus change on 12 reaches the lamp through the logic.
            Assert.Equal("TRUE", Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"L\""), "info"));
            // The slider's value 5 feeds the comparator. Its output sets 13 to 1 on the bus and
            // makes 24 send its own value 3 as a string frame.
            s.Info("S", "<x val=\"5\"/>");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
            Assert.True(s.EdenShows("scope=1 type=String id=24 value='3'"));
        }
    }

    [Fact]
    public void EditorValueGoesToTheBusInItsTypesEncoding()
    {
        using (var s = Discovered())
        {
            // Pairs of editor value and expected frame. Thousandths become floats (250 becomes
            // 0.25, 19250 becomes 19.25), "true" becomes UChar 1, and the info text is sent
            // upper-cased.
            string[] sent = { "12 true", "type=UChar id=12 value=1", "30 250", "type=Float id=30 value=0.25", "21 2500", "type=Float id=21 value=2.5",
                "40 19250", "type=Float id=40 value=19.25", "25 255", "type=UInt id=25 value=255", "60 abc", "type=String id=60 value='ABC'" };
            for (int i = 0; i < sent.Length; i += 2)
            {
                string[] uv = sent[i].Split(' ');
                s.Send("<<UPDATE COMPONENT>><c uid=\"" + uv[0] + "\" value=\"" + uv[1] + "\"/>");
                // The expected frame text is the failure message, so a failing pair names itself.
                Assert.True(s.EdenShows("scope=1 " + sent[i + 1]), sent[i + 1]);
            }
            // The switch change is also logged by the bus with the parameter's name.
            Assert.True(s.EdenShows("SET 12 Kitchen_light = 1"));
        }
    }

    [Fact]
    public void DebugLinesReachTheBusAsBroadcastMessages()
    {
        using (var s = new LogicServer(eve: true))
        {
            // The server's debug lines are sent to the bus wrapped in a BROADCAST message.
            Assert.True(s.EdenShows("BROADCAST <message level=\"1\"><![CDATA[ - [Bridge Plugin] - Bridge plugin Started]]></message>"));
            Assert.True(s.EdenShows("type=String id=1010022"));
        }
    }

    [Fact]
    public void ClientQueriesReachTheBusAsFrames()
    {
        using (var s = Discovered())
        {
            // Each expected line is a frame logged by the bus process, identified by its scope,
            // type, id and value.
            Assert.True(s.EdenShows("scope=1 type=ULong id=1000003"));
            Assert.True(s.EdenShows("scope=0 type=Bool id=1010001 value=False"));
            Assert.True(s.EdenShows("scope=0 type=UInt id=1010002 value=41"));
            Assert.True(s.EdenShows("scope=0 type=UInt id=41 value=41"));
        }
    }

    class Downloader : syvelinEdenTcpClientEve
    {
        /// <summary>
        /// Set only when the download reports its end. It holds a copy of that final report.
        /// </summary>
        public IDownloadConfiguration done;
        protected override void OnDownloadConfiguration(IDownloadConfiguration d)
        {
            if (d.IsEnd()) done = d.Clone();
        }

        public IDownloadConfiguration Download(string file, string md5)
        {
            // Clearing done first means a report from an earlier download cannot end this wait.
            done = null;
            QueryDownloadConfiguration(file, md5);
            // Polls up to 200 times at 50 ms, about 10 seconds, and returns null if the end never
            // arrives.
            for (int i = 0; i < 200 && done == null; i++) Thread.Sleep(50);
            return done;
        }
    }

    [Fact]
    public void ConfigurationDownloadWritesTheFileAndChecksItsMd5()
    {
        var bus = new StringBuilder();
        // Each run uses its own temporary folder, and the finally block deletes it.
        string dir = Path.Combine(Path.GetTempPath(), "eve-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // This bus process is started directly on port 18009, separate from any LogicServer, with
        // its output collected in bus.
        var eden = LogicServer.Start("python3", "-u " + Path.Combine(Root, "stubs", "eden_server.py") + " --port 18009", dir, bus);
        var client = new Downloader { networkIsChangedCallBack = c => false };
        try
        {
            Thread.Sleep(500);
            client.Start("127.0.0.1", 18009, "logic", "logic");
            // Waits up to 100 times 100 ms for the client's login before querying.
            for (int i = 0; i < 100 && !client.IsReady(); i++) Thread.Sleep(100);
            byte[] served = File.ReadAllBytes(Path.Combine(Root, "stubs", "eden_params.txt"));
            // The digest is written as lower-case hex without dashes, the form the download
            // reports.
            string md5 = BitConverter.ToString(MD5.Create().ComputeHash(served)).Replace("-", "").ToLower();
            string file = Path.Combine(dir, "conf.db");

            // An empty md5 asks for the whole file, which must arrive byte for byte, with its
            // digest and length reported.
            var d = client.Download(file, "");
            Assert.Equal(0, d.GetError());
            Assert.Equal(served, File.ReadAllBytes(file));
            Assert.Equal(md5, d.GetClientMd5File());
            Assert.Equal((ulong)served.Length, d.GetReceivedBytes());

            // Passing the current digest returns the "synced" info instead of a new download.
            d = client.Download(file, md5);
            Assert.Equal("Database is synced, no need to update it", d.GetInfo());

            // A line on the bus process's input makes it announce a different digest. The next
            // download then reports error 1 and the bus logs a UChar frame.
            eden.StandardInput.WriteLine("md5 0123456789abcdef0123456789abcdef");
            eden.StandardInput.Flush();
            Thread.Sleep(300);
            d = client.Download(file, "");
            Assert.Equal(1, d.GetError());
            Assert.Equal("Md5 do not match, you must download database again", d.GetInfo());
            Assert.Contains("scope=0 type=UChar id=1010007", bus.ToString());

            // a block of a file that another reader holds open
            using (File.OpenRead(file))
                client.QueryFileAppendData("conf.db", file, 0, 4);
            Assert.True(Until(() => { lock (bus) return bus.ToString().Contains("type=BLOB id=1010014"); }, 5));
        }
        finally
        {
            // Runs even when an assertion fails, so the client, the process and the folder are
            // always cleaned up.
            client.Stop();
            eden.Kill();
            Directory.Delete(dir, true);
        }
    }

    static syvelinEdenFrame Received(syvelinEdenFrame sent)
    {
        byte[] b = sent.GetBufferPtr();
        var f = new syvelinEdenFrame();
        // The first 9 bytes are the header, which must be accepted with result 0. Accepting it
        // sizes the new frame's buffer for the copy that follows.
        Assert.Equal(0, f.SetFromHeader(b.Take(9).ToArray()));
        // Copies everything after the header into the same offset of the new frame.
        Buffer.BlockCopy(b, 9, f.GetBufferPtr(), 9, b.Length - 9);
        return f;
    }

    [Fact]
    public void FramesEncodeAndDecodeEveryValueType()
    {
        var f = new syvelinEdenFrame();
        f.SetParameterID(1010002u);
        f.SetFrameScope((byte)syvelinEFrameScope.EFrame_Response);
        // A string with a non-ASCII letter must survive the trip with its id and scope intact.
        f.SetAsString("héllo");
        var r = Received(f);
        Assert.Equal(1010002u, r.GetParameterID());
        Assert.Equal((byte)syvelinEFrameScope.EFrame_Response, r.GetFrameScope());
        Assert.Equal("héllo", r.GetAsObject());
        Assert.Equal(new byte[] { 0xC3, 0x20, 0x95, 0xF6, 7, 0, 0, 0 }, f.GetBufferPtr().Take(8).ToArray());

        // Each case writes a value with one typed setter and expects the same value, of the same
        // .NET type, back from the rebuilt frame.
        var cases = new Tuple<Action<syvelinEdenFrame>, object>[] {
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsBool(true), true),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsChar('A'), 'A'),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsUChar(200), (byte)200),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsShort(-2), (short)-2),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsUShort(65000), (ushort)65000),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsInt(-70000), -70000),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsUInt(4000000000u), 4000000000u),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsLong(-5), -5L),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsULong(7), 7UL),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsFloat(0.75f), 0.75f),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsDouble(21.5), 21.5),
            Tuple.Create<Action<syvelinEdenFrame>, object>(x => x.SetAsData(new byte[] { 1, 2, 3 }), new byte[] { 1, 2, 3 }),
        };
        foreach (var c in cases)
        {
            c.Item1(f);
            // The id set at the start stays on the frame across every change of value type.
            Assert.Equal(1010002u, f.GetParameterID());
            Assert.Equal(c.Item2, Received(f).GetAsObject());
        }

        // a value of a related type goes in converted
        f.SetAsFloat(0f);
        // A double written into a float frame is converted: it returns 0 and is read back as 2.5f.
        Assert.Equal(0, f.SetValueWithCast(2.5));
        Assert.Equal(2.5f, Received(f).GetAsObject());

        byte[] bad = f.GetBufferPtr().Take(9).ToArray();
        // Flipping the lowest bit of the ninth header byte makes the header be rejected with
        // result 2.
        bad[8] ^= 1;
        Assert.Equal(2, new syvelinEdenFrame().SetFromHeader(bad));
    }

    [Fact]
    public void ComponentsWithABoolInputPublishItsTextWhenExecuted()
    {
        // Components are built straight from the plug-in, with no server or bus.
        var plugin = new EVEPlugin.EVEPlugin();
        plugin.Init();
        foreach (string cls in new[] { "EVEHDScene", "EVEThermo", "EVEThermoCronoWeek", "EVEInfo", "EVEByte", "EVEVRScene", "EVEAlert" })
        {
            var c = plugin.newComponent(cls, "x");
            // With nothing on its Bool input, each component's first output is "False" after
            // execute.
            c.execute();
            Assert.Equal("False", c.outputs[0].getValue());
        }
    }

    [Fact]
    public void SliderAndTunerIgnoreMovesWithinFortyEitherWay()
    {
        var plugin = new EVEPlugin.EVEPlugin();
        plugin.Init();
        foreach (string cls in new[] { "EVESlider", "EVETuner" })
        {
            // oEve gets a client so that value updates have a bus object to go through.
            var c = (EVEBase)plugin.newComponent(cls, "x");
            c.oEve = new syvelinEdenTcpClientEve();
            // 500 becomes the stored value straight from the bus.
            c.busChangeEvent(500);
            // 540 and 460 are 40 away from 500, so both are ignored.
            c.updateValue(540);
            c.updateValue(460);
            Assert.Equal(500, c.value);
            // 541 is 41 away from 500, so it is taken, and 500 is taken back for the same reason.
            c.updateValue(541);
            Assert.Equal(541, c.value);
            c.updateValue(500);
            Assert.Equal(500, c.value);

            var f = new syvelinEdenFrame();
            // The float 0.46 is 460 thousandths, 40 from 500, so it is ignored. The float 0.459 is
            // 459, 41 away, so it is taken.
            f.SetAsFloat(0.46f);
            c.busChangeValue(f);
            Assert.Equal(500, c.value);
            f.SetAsFloat(0.459f);
            c.busChangeValue(f);
            Assert.Equal(459, c.value);
        }
    }
}
