using System.IO;
using Xunit;
using static IftttTests;

// Bridge relations between EVE components changed on the bus stand-in (IftttTests.Params).
public class BridgeTests
{
    static string Relation(string left, string way, string right) =>
        "{'leftUid':'" + left + "','leftName':'l" + left + "','leftCategory':'','way':'" + way + "','rightUid':'" + right + "','rightName':'r" + right + "','rightCategory':''}";

    [Fact]
    public void RelationsCopyValuesBothWaysAndBetweenKinds()
    {
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            Configure(s, "Bridge Plugin", "Bridge_Base", "{'pluginStatus':'enabled','relations':[" + string.Join(",", Relation("12", "both", "13"),
                Relation("60", "left", "30"), Relation("61", "left", "14"), Relation("17", "both", "999"), Relation("12", "left", "30").Replace("l12", "l12 \\\"a\\\"")) + "]}");
            Assert.Contains("\"relations\"", File.ReadAllText(Path.Combine(s.Dir, "plugins", "universalgateway", "config.cfg")));

            Change(s, "12", "1");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
            // a switch to a slider: on is full
            Assert.True(s.EdenShows("SET 30 Living_dimmer = 1.0"));
            Change(s, "13", "0");
            Assert.True(s.EdenShows("SET 12 Kitchen_light = 0"));
            // text to a slider (thousandths on the bus: 0.25) and to a switch (a number above 0 is on)
            Change(s, "60", "0.25 V");
            Assert.True(s.EdenShows("SET 30 Living_dimmer = 0.25"));
            Change(s, "61", "3.5 bar");
            Assert.True(s.EdenShows("SET 14 Pump_1 = 1"));
            Change(s, "17", "1");
            Assert.True(s.OutputShows("Component r999 not found"));

            Switch(s, "BridgePluginOnOff", false, "universalgateway");
            Change(s, "12", "1");
            Assert.Equal(1, Count(s, "SET 13"));
        }
    }
}
