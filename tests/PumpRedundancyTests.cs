using System.Threading;
using Xunit;

// P11: two pumps alternate by their timers (hours) with an overlap (seconds); disabling turns every pump off.
public class PumpRedundancyTests
{
    static string Config(string status, params string[] rules) =>
        ("{'error':0,'description':'PumpRedundancy_Plugin','pluginStatus':'" + status + "','rules':[" + string.Join(",", rules) + "]}").Replace('\'', '"');

    static string Rule(string first, string second, string overlap, string firstHours = "1") =>
        "{'firstComponent':{'uid':'" + first + "','timer':'" + firstHours + "'},'secondComponent':{'uid':'" + second + "','timer':'1'},'bothTimer':'" + overlap + "'}";

    [Fact]
    public void FirstPumpOnStartsTheTimersAndDisablingTurnsEveryPumpOff()
    {
        using (var s = PlugBus.Start())
        {
            s.Send("<<GET PLUGINS>>");
            Assert.Contains("UID=\"PumpRedundancy Plugin\"", s.WaitFor("<<GET PLUGINS>>"));
            string b = s.PaletteUid("PumpRedundancy_Base");
            // one hour each, overlapping by all but 3 seconds: the second pump comes on 3 s after the first
            s.Config(b, Config("enabled", Rule("13", "14", "3597")));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "pumpsredundancy").Contains("\"bothTimer\":\"3597\"")));
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"bothTimer\":\"3597\"", s.WaitFor("<<GET INFO>>"));

            s.EdenSays("set 13 1");
            Assert.True(s.EdenShows("Pump_1 timer started, component value will be set at FALSE in 1 hours"));
            Assert.True(s.EdenShows("SET 14 Pump_2 = 1"));

            // a byte pump of no hours goes to 0 at once; the second pump follows a second later
            s.Config(b, Config("enabled", Rule("13", "14", "3597"), Rule("24", "15", "-1", "0")));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "pumpsredundancy").Contains("\"uid\":\"24\"")));
            s.EdenSays("set 24 3");
            Assert.True(s.EdenShows("SET 24 Fan = 0"));
            Assert.True(s.EdenShows("SET 15 Zone_1 = 1"));

            int mark = PlugBus.Mark(s);
            s.Send("<<UPDATE COMPONENT>><c uid=\"PumpRedundancyPluginOnOff\" value=\"false\"/>");
            Assert.True(PlugBus.ShowsAfter(s, mark, "SET 13 Pump_1 = 0"));
            Assert.True(PlugBus.ShowsAfter(s, mark, "SET 14 Pump_2 = 0"));
            PlugBus.Switch(s, "PumpRedundancyPluginOnOff", "pumpsredundancy");
        }
    }

    [Fact]
    public void DisabledDoesNothingAndARuleWithAnUnknownPumpIsSkipped()
    {
        using (var s = PlugBus.Start())
        {
            string b = s.PaletteUid("PumpRedundancy_Base");
            s.Config(b, Config("disabled", Rule("13", "14", "10")));
            Assert.True(s.EdenShows("SET 14 Pump_2 = 0"));
            s.EdenSays("set 13 1");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"13\"", "state=\"TRUE\""));
            Thread.Sleep(1000);
            Assert.DoesNotContain("timer started", s.EdenText);

            s.Config(b, Config("enabled", Rule("13", "99", "10"), Rule("19", "14", "10")));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "pumpsredundancy").Contains("enabled")));
            s.EdenSays("set 13 0");
            s.EdenSays("set 13 1");
            s.EdenSays("set 19 1");
            // bus changes reach the plug-ins in order: once Pump_3's rule has run, Pump_1's has been skipped
            Assert.True(s.EdenShows("Pump_3 timer started"));
            Assert.DoesNotContain("Pump_1 timer started", s.EdenText);
        }
    }
}
