using System;
using System.Threading;
using Xunit;

// P8: zones by weekday and time run for their minutes with the main pump; getData start, stop, running, rainsensor,
// pressometer, flush; disabling stops every zone.
public class IrrigationTests
{
    /// <summary>
    /// Single-quoted JSON that callers turn into double quotes with Replace; every zone gets 5
    /// minutes on one weekday.
    /// </summary>
    static string Zone(string uid, string startAt, string day) =>
        "{'uid':'" + uid + "','name':'z" + uid + "','startAt':'" + startAt + "','minutes':'5','included':true,'irrigationDays':{'" + day + "':true}}";

    [Fact]
    public void GetDataActsAndAScheduledZoneStartsWithTheMainPump()
    {
        // the plug-in looks at its schedule from its start and then as each minute starts: zone 16 is set for the second look
        if (DateTime.Now.Second > 45) Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        // Example: at 10:20:30 this gives 10:21:30, so zone 16 starts at "10:21", 30 s later. At
        // 10:20:50 the sleep lasts 11 s, which moves the time past the minute so that at is never
        // in the current minute. The weekday is also taken from at, so the zone still matches
        // across midnight.
        DateTime at = DateTime.Now.AddMinutes(1);
        using (var s = PlugBus.Start())
        {
            s.Send("<<GET PLUGINS>>");
            Assert.Contains("UID=\"Irrigation Plugin\"", s.WaitFor("<<GET PLUGINS>>"));
            string b = s.PaletteUid("Irrigation_Base");
            // Zone 15 never runs by schedule, zone 19 carries only a uid and included, zone 20
            // runs at 7:00, and zone 16 is due at the next minute.
            s.Config(b, ("{'error':0,'description':'Irrigation_Plugin','pluginStatus':'enabled','autoMode':true,'pressometerUid':'','rainSensorUid':'','zoneSettings':[" +
                Zone("15", "00:00", "none") + ",{'uid':'19','included':true}," + Zone("20", "7:00", at.DayOfWeek.ToString().ToLower()) + "," + Zone("16", at.ToString("HH:mm"), at.DayOfWeek.ToString().ToLower()) + "]}").Replace('\'', '"'));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "irrigation").Contains("\"autoMode\":true")));
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"startAt\":\"" + at.ToString("HH:mm") + "\"", s.WaitFor("<<GET INFO>>"));

            // The parameters are uid|command, with a third part for minutes. Uid 17 becomes the
            // main pump and 18 the rain sensor, and both are written into the saved configuration.
            Assert.Contains("main pump saved", s.GetData(b, "17|pressometer"));
            Assert.Contains("rain sensor saved", s.GetData(b, "18|rainsensor"));
            Assert.Contains("\"pressometerUid\":\"17\",\"rainSensorUid\":\"18\"", PlugBus.Saved(s, "irrigation"));

            Assert.Equal("{\"running\":[{\"uid\":\"15\"}]}", s.GetData(b, "15|start|5"));
            Assert.True(s.EdenShows("SET 17 Main_pump = 1"));
            Assert.True(s.EdenShows("SET 15 Zone_1 = 1"));
            Assert.Equal("{\"running\":[{\"uid\":\"15\"}]}", s.GetData(b, "x|running"));
            Assert.Equal("{\"running\":[]}", s.GetData(b, "15|stop"));
            Assert.True(s.EdenShows("SET 15 Zone_1 = 0"));
            Assert.True(s.EdenShows("SET 17 Main_pump = 0"));

            int mark = PlugBus.Mark(s);
            // Flushing sets the zone but not the main pump within a second; the 80-second wait
            // after it covers the scheduled start of zone 16 at the next minute.
            Assert.Contains("flushing started", s.GetData(b, "15|flush|5"));
            Assert.True(PlugBus.ShowsAfter(s, mark, "SET 15 Zone_1 = 1"));
            Assert.False(PlugBus.ShowsAfter(s, mark, "SET 17 Main_pump = 1", 1));

            // the scheduled zone, with the main pump
            Assert.True(PlugBus.ShowsAfter(s, mark, "SET 17 Main_pump = 1", 80));
            Assert.True(PlugBus.ShowsAfter(s, mark, "SET 16 Zone_2 = 1"));
            Assert.Contains("{\"uid\":\"16\"}", s.GetData(b, "x|running"));

            mark = PlugBus.Mark(s);
            // Switching off is answered by a 0 for each running zone and for the main pump.
            s.Send("<<UPDATE COMPONENT>><c uid=\"IrrigationPluginOnOff\" value=\"false\"/>");
            foreach (string off in new[] { "SET 15 Zone_1 = 0", "SET 16 Zone_2 = 0", "SET 17 Main_pump = 0" })
                Assert.True(PlugBus.ShowsAfter(s, mark, off));
            Assert.Equal("{\"running\":[]}", s.GetData(b, "x|running"));
            PlugBus.Switch(s, "IrrigationPluginOnOff", "irrigation");
        }
    }

    [Fact]
    public void UnknownZonesAndBadMinutesAreAnswered()
    {
        using (var s = PlugBus.Start())
        {
            string b = s.PaletteUid("Irrigation_Base");
            // a configuration without zones is saved
            s.Config(b, "{'pluginStatus':'enabled','autoMode':true}".Replace('\'', '"'));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "irrigation").Contains("\"autoMode\":true")));
            // Uid 99 is in no zone, so every command answers "not found" for it.
            foreach (string p in new[] { "99|start|5", "99|stop", "99|flush|5", "99|rainsensor", "99|pressometer" })
                Assert.Contains("\"uid\":\"99\",\"status\":\"not found\"", s.GetData(b, p));
            // Non-numeric, negative and empty minutes are each answered with "invalid minutes".
            foreach (string p in new[] { "15|start|abc", "15|start|-1", "15|flush|" })
                Assert.Contains("\"status\":\"invalid minutes\"", s.GetData(b, p));
            Assert.Equal("{\"running\":[]}", s.GetData(b, "x|running"));
            // The check runs over all bus output, so zone 15 was never set by any of these
            // requests.
            Assert.DoesNotContain("SET 15", s.EdenText);
        }
    }
}
