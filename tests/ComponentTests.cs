/*
 * Checks each built-in logic component the same way: it sends a logic made of Comp definitions to
 * a LogicServer, configures components, starts the logic and feeds values with Info. Results come
 * back as <<UPDATE COMPONENT>> messages naming a UID and its info text, read through Pushed or
 * WaitFor, or from log.txt for counters. A test asserts that something was not sent by getting
 * null from a short wait of 300 to 1500 ms. Wiring strings read as Source.Out>Target.In, so
 * S1.O1>G1.I1 joins S1's output 1 to G1's input 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static LogicServer;

// Jobs C1–C14: the built-in components, each in a logic started through the editor.
public class ComponentTests
{
    /// <summary>
    /// A lamp with no wiring of its own, used as the observable end of most logics.
    /// </summary>
    static string Lamp(string uid) { return Comp(uid, "Lamp", 1, 1); }

    /// <summary>
    /// Waits for an update of the given UID whose info attribute is exactly info, including the
    /// quotes. A null result means the timeout passed without one.
    /// </summary>
    static string Pushed(LogicServer s, string uid, string info, int timeoutMs = 20000)
    {
        return s.WaitFor(timeoutMs, "<<UPDATE COMPONENT>>", "UID=\"" + uid + "\"", "info=\"" + info + "\"");
    }

    [Fact]
    public void AndIsTrueOnlyWhenBothInputsAre()
    {
        using (var s = new LogicServer())
        {
            // Each slider goes through its own Comparator against F, so the AND receives two
            // comparison results rather than raw values.
            s.Send("<<UPDATE LOGIC>>" + Comp("S1", "Slider_OUT_Only", 0, 1, "S1.O1>G1.I1") + Comp("S2", "Slider_OUT_Only", 0, 1, "S2.O1>G2.I1")
                + Comp("F", "Fixed", 0, 1, "F.O1>G1.I2", "F.O1>G2.I2") + Comp("G1", "Comparator", 2, 1, "G1.O1>A.I1")
                + Comp("G2", "Comparator", 2, 1, "G2.O1>A.I2") + Comp("A", "AND", 2, 1, "A.O1>L.I1") + Lamp("L"));
            s.Config("G1", ">");
            s.Config("G2", ">");
            s.Send("<<START LOGIC>>");
            s.Info("S1", "<x val=\"5\"/>");
            // With only S1 set, the lamp must stay off; the short wait returning null is the
            // negative check.
            Assert.Null(Pushed(s, "L", "True", 500));
            s.Info("S2", "<x val=\"5\"/>");
            Assert.NotNull(Pushed(s, "L", "True"));
        }
    }

    [Fact]
    public void ComparatorOperatorsOnNumbersOfEveryKindAndTheEqualEdge()
    {
        using (var s = new LogicServer())
        {
            // The operators are assigned by index: C0 is >, C1 is <, C2 is <= and C3 is >=. Each
            // drives the lamp of the same index.
            string[] ops = { ">", "<", "<=", ">=" };
            string logic = Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>C0.I1", "S.O1>C1.I1", "S.O1>C2.I1", "S.O1>C3.I1")
                + Comp("F", "Fixed", 0, 1, "F.O1>C0.I2", "F.O1>C1.I2", "F.O1>C2.I2", "F.O1>C3.I2");
            for (int i = 0; i < 4; i++) logic += Comp("C" + i, "Comparator", 2, 1, "C" + i + ".O1>L" + i + ".I1") + Lamp("L" + i);
            s.Send("<<UPDATE LOGIC>>" + logic);
            for (int i = 0; i < 4; i++) s.Config("C" + i, ops[i]);
            s.Send("<<START LOGIC>>");
            // At -1 both < and <= are true against F, so L1 and L2 turn on.
            s.Info("S", "<x val=\"-1\"/>");
            Assert.NotNull(Pushed(s, "L1", "True"));
            Assert.NotNull(Pushed(s, "L2", "True"));
            // At 0, >= turns on, < turns off and > stays off. Only an F output of exactly 0 gives
            // all three, which is the equal edge.
            s.Info("S", "<x val=\"0\"/>");
            Assert.NotNull(Pushed(s, "L3", "True"));
            Assert.NotNull(Pushed(s, "L1", "False"));
            Assert.Null(Pushed(s, "L0", "True", 500));
        }
    }

    [Fact]
    public void CountersCountRisingEdgesAndShareLogTxt()
    {
        using (var s = new LogicServer())
        {
            // N1 counts G1's rising edges; N2 those of G1 AND G2, which is evaluated at every change of either
            s.Send("<<UPDATE LOGIC>>" + Comp("S1", "Slider_OUT_Only", 0, 1, "S1.O1>G1.I1") + Comp("S2", "Slider_OUT_Only", 0, 1, "S2.O1>G2.I1")
                + Comp("F", "Fixed", 0, 1, "F.O1>G1.I2", "F.O1>G2.I2") + Comp("G1", "Comparator", 2, 1, "G1.O1>A.I1", "G1.O1>N1.I1")
                + Comp("G2", "Comparator", 2, 1, "G2.O1>A.I2") + Comp("A", "AND", 2, 1, "A.O1>N2.I1") + Comp("N1", "Counter", 1, 1) + Comp("N2", "Counter", 1, 1));
            s.Config("G1", ">");
            s.Config("G2", ">");
            s.Send("<<START LOGIC>>");
            // Trace for N1: S1 5 raises G1, S1 -5 drops it, S1 5 raises it again, and S1 6 keeps
            // it up, so two rising edges. For N2 the AND rises at the first S2 5, drops at S1 -5,
            // and rises at the second S2 5, so also two.
            foreach (string sv in new[] { "S1 5", "S2 5", "S1 -5", "S2 -5", "S1 5", "S2 5", "S1 6" })
                s.Info(sv.Split(' ')[0], "<x val=\"" + sv.Split(' ')[1] + "\"/>");
            string log = Path.Combine(s.Dir, "log.txt");
            // Waits for four lines, then sleeps so that any extra line is already written before
            // the exact comparison.
            Assert.True(Until(() => File.Exists(log) && File.ReadAllLines(log).Length >= 4));
            Thread.Sleep(500);
            // Cutting each line up to "] " and sorting compares only counter names and counts,
            // with no regard to timestamps or write order. Each counter logs 0 and then 1.
            Assert.Equal(new[] { "N1 0", "N1 1", "N2 0", "N2 1" }, File.ReadAllLines(log).Select(l => l.Substring(l.IndexOf("] ") + 2)).OrderBy(l => l));
        }
    }

    [Fact]
    public void FixedEmitsItsConfiguredConstantAlsoAfterALoad()
    {
        using (var s = new LogicServer())
        {
            s.Send("<<UPDATE LOGIC>>" + Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>G.I1") + Comp("F", "Fixed", 0, 1, "F.O1>G.I2")
                + Comp("G", "Comparator", 2, 1, "G.O1>L.I1") + Lamp("L"));
            // G is <, so the lamp lights when the slider is below F; with F at 21.5, a slider
            // value of 10 gives True.
            s.Config("G", "<");
            s.Config("F", "21.5");
            s.Send("<<START LOGIC>>");
            s.Info("S", "<x val=\"10\"/>");
            Assert.NotNull(Pushed(s, "L", "True"));
            // Save, clear and load must restore F's configured 21.5. The same slider value
            // lighting the lamp again after the load proves it.
            s.Send("<<SAVE AS>><f><c name=\"fixed\"/></f>");
            s.Send("<<CLEAR LOGIC>>");
            s.Send("<<LOAD>><f><c name=\"fixed\"/></f>");
            Assert.NotNull(s.WaitFor("<<LOAD COMPLETE>>"));
            s.Info("S", "<x val=\"10\"/>");
            Assert.NotNull(Pushed(s, "L", "True"));
        }
    }

    [Fact]
    public void LampTakesTimedMessagesAndSaysOnOff()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>L.I1"), Comp("L", "Lamp", 1, 1, "L.O1>M.I1"), Comp("M", "MessageLog", 1, 0));
            // The number after TRUE makes the lamp turn on and then off by itself within 5
            // seconds.
            s.Info("S", "<x val=\"TRUE 1\"/>");
            Assert.NotNull(Pushed(s, "L", "TRUE"));
            Assert.NotNull(Pushed(s, "L", "FALSE", 5000));
            // The newest entries lead the log text, so the OFF entry stands before the ON one.
            string log = Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"M\"", "OFF"), "info");
            Assert.True(log.IndexOf("] OFF") < log.IndexOf("] ON"));
            // started again while a delay runs, the lamp keeps one timer: off once, then a TRUE stays on
            s.Info("S", "<x val=\"true 1\"/>");
            // Waiting for S's own update makes sure the timed value was taken before the logic is
            // started again.
            Assert.NotNull(Pushed(s, "S", "true 1"));
            s.Clear();
            s.Send("<<START LOGIC>>");
            Assert.NotNull(Pushed(s, "L", "FALSE", 5000));
            s.Info("S", "<x val=\"TRUE\"/>");
            Assert.NotNull(Pushed(s, "S", "TRUE"));
            s.Clear();
            // A second FALSE within 1.5 seconds would mean an earlier timer was still running.
            Assert.Null(Pushed(s, "L", "FALSE", 1500));
        }
    }

    [Fact]
    public void MessageLogKeepsTheNewest800Characters()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>M.I1"), Comp("M", "MessageLog", 1, 0));
            // Thirty-five messages overrun the limit, so the log is cut to exactly 800 characters
            // with the newest message on its first line.
            for (int i = 1; i <= 35; i++) s.Info("S", "<x val=\"message" + i + "\"/>");
            string log = Attr(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"M\"", "message35"), "info");
            Assert.Equal(800, log.Length);
            Assert.EndsWith("] message35", log.Split('\n')[0]);
        }
    }

    [Fact]
    public void MessageLabRoutesByKeyword()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>B.I1"), Comp("B", "MessageLab", 1, 3, "B.O1>M1.I1", "B.O2>M2.I1", "B.O3>M3.I1"),
                Comp("M1", "MessageLog", 1, 0), Comp("M2", "MessageLog", 1, 0), Comp("M3", "MessageLog", 1, 0));
            // The rules arrive as B's info, one per line with &#13; between them, each made of
            // keyword, output and text. DOOR therefore sends OPEN down output 2 to M2.
            s.Info("B", "<x val=\"DOOR OUT2 OPEN&#13;WINDOW OUT1 SHUT&#13;OPEN OUT3 ALARM\"/>");
            s.Info("S", "<x val=\"DOOR\"/>");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"M2\"", "] OPEN"));
            // WINDOW never arrives, so M1 must get nothing.
            Assert.Null(s.WaitFor(500, "<<UPDATE COMPONENT>>", "UID=\"M1\""));
            // a keyword starts a rule: OPEN, the word DOOR's rule sends, does not send down that rule again
            s.Clear();
            s.Info("S", "<x val=\"OPEN\"/>");
            // OPEN as input matches the third rule by its keyword, so only M3 gets ALARM.
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"M3\"", "] ALARM"));
            Assert.Null(s.WaitFor(500, "<<UPDATE COMPONENT>>", "UID=\"M2\""));
        }
    }

    [Fact]
    public void SliderSendsItsValueOnOut1()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>L.I1"), Lamp("L"));
            s.Info("S", "<x val=\"42\"/>");
            Assert.NotNull(Pushed(s, "L", "42"));
        }
    }

    [Fact]
    public void SliderInOutPassesIn1ToOut1()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>IO.I1"), Comp("IO", "Slider_InOut", 1, 1, "IO.O1>L.I1"), Lamp("L"));
            s.Info("S", "<x val=\"7\"/>");
            Assert.NotNull(Pushed(s, "L", "7"));
        }
    }

    [Fact]
    public void SwitchClickToggles()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("W", "Switch", 1, 1, "W.O1>L.I1"), Lamp("L"));
            // Each click flips the switch; its own state is pushed as TRUE and also passed on to
            // the lamp.
            s.Info("W", "<x event=\"click\"/>");
            Assert.NotNull(Pushed(s, "W", "TRUE"));
            Assert.NotNull(Pushed(s, "L", "TRUE"));
            s.Info("W", "<x event=\"click\"/>");
            Assert.NotNull(Pushed(s, "L", "FALSE"));
        }
    }

    [Fact]
    public void ThermometerReadsTemperatureMessagesAndPlainReadings()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("T", "Thermometer", 0, 1));
            // From a TEMPERATURE message the last word becomes the reading. HUMIDITY messages are
            // ignored, and a bare number is taken as it is.
            s.Info("T", "TEMPERATURE x 21");
            Assert.NotNull(Pushed(s, "T", "21"));
            s.Info("T", "HUMIDITY x 50");
            s.Info("T", "22.5");
            Assert.NotNull(Pushed(s, "T", "22.5"));
            // The 50 from the HUMIDITY line must never appear as the reading.
            Assert.Null(Pushed(s, "T", "50", 300));
        }
    }

    [Fact]
    public void MultiTimerRunsItsScriptAndMessageSequences()
    {
        using (var s = new LogicServer())
        {
            s.StartLogic(Comp("S", "Slider_OUT_Only", 0, 1, "S.O1>T.I1"), Comp("T", "MultiTimer", 1, 1, "T.O1>L.I1"), Lamp("L"));
            // The first O row sends TRUE on OUT1 at once. The M GO row holds the rows after it
            // until GO arrives on input 1, so FALSE comes only after the slider sends GO.
            s.Info("T", "<x val=\"O 0 0 1 OUT1 TRUE&#13;M GO&#13;O 0 0 1 OUT1 FALSE\"/>");
            Assert.NotNull(Pushed(s, "L", "TRUE", 5000));
            s.Info("S", "<x val=\"GO\"/>");
            Assert.NotNull(Pushed(s, "L", "FALSE", 5000));
            // an empty row and no M row: the rows run at once; a timed row missing a field is passed over
            s.Clear();
            s.Info("T", "<x val=\"&#13;O 0 0 1 OUT1 TRUE\"/>");
            Assert.NotNull(Pushed(s, "L", "TRUE", 5000));
            s.Clear();
            // The second row lacks one time field and is passed over, so the FALSE row is the one
            // that runs after STOP.
            s.Info("T", "<x val=\"M STOP&#13;O 0 0 OUT1 TRUE&#13;O 0 0 1 OUT1 FALSE\"/>");
            s.Info("S", "<x val=\"STOP\"/>");
            Assert.NotNull(Pushed(s, "L", "FALSE", 5000));
        }
    }

    [Fact]
    public void SunriseSunsetAsksTheSunServiceForDaylight()
    {
        var sun = new System.Text.StringBuilder();
        var proxy = new System.Collections.Generic.Dictionary<string, string> { { "http_proxy", "http://127.0.0.1:18081" } };
        // A stub script listens on port 18081, and the http_proxy variable sends the server's
        // request to it, so the request text lands in the sun buffer.
        using (var s = new LogicServer(beforeStart: x => x.StartStub("sun_service.py", "--port 18081", sun), env: proxy))
        {
            Assert.True(s.OutputShows("Light :", 15000));
            // The request path carries today's day and month.
            Assert.Contains("GET http://www.earthtools.org/sun/40.71417/11.00639/" + DateTime.Now.Day + "/" + DateTime.Now.Month, sun.ToString());
            // in the server's own time zone, as the times are compared with its clock
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // The base offset is written invariantly with a sign and up to two decimals, such as
            // +1 or -5.5. It is followed by 1 or 0 for whether daylight saving applies now.
            Assert.Contains("/" + DateTime.Now.Month + "/" + zone.BaseUtcOffset.TotalHours.ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture)
                + "/" + (zone.IsDaylightSavingTime(DateTime.Now) ? 1 : 0) + " HTTP", sun.ToString());
        }
    }
}
