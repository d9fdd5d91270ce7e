using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// P12: Ifttt rules on EVE components changed on the bus stand-in.
public class IftttTests
{
    // the bus parameters of the Ifttt, Bridge and AdvancedLogic tests
    public static string Params()
    {
        string file = Path.Combine(Path.GetTempPath(), "ifttt-bridge-params.txt");
        File.WriteAllText(file, "12 ParameterSwitch Kitchen_light 0\n13 ParameterSwitch Garden_light 0\n14 ParameterSwitch Pump_1 0\n15 ParameterSwitch Pump_2 0\n" +
            "17 ParameterSwitch Rain_sensor 0\n30 ParameterSlider Living_dimmer 0.5\n60 ParameterInfo Outside_temperature 12.5\n61 ParameterInfo Water_pressure 2.5\n");
        return "--params " + file;
    }

    // the plug-in is listed; UPDATE PLUGIN CONFIG on its base, read back with GET INFO; returns the base's uid
    public static string Configure(LogicServer s, string plugin, string originalUID, string json)
    {
        s.Send("<<GET PLUGINS>>");
        Assert.Contains("<plugin name=\"" + plugin + "\" UID=\"" + plugin + "\" />", s.WaitFor("<<GET PLUGINS>>"));
        s.WaitForComponent("61");
        string b = s.PaletteUid(originalUID);
        s.Config(b, json.Replace('\'', '"'));
        s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
        Assert.Contains("\"pluginStatus\":\"enabled\"", s.WaitFor("<<GET INFO>>"));
        return b;
    }

    public static int Count(LogicServer s, string text)
    {
        return Regex.Matches(s.EdenText, Regex.Escape(text)).Count;
    }

    // a bus change typed into the stand-in, awaited until the editor is told of it and the plug-ins had their turn
    public static void Change(LogicServer s, string id, string value)
    {
        s.Clear();
        s.EdenSays("set " + id + " " + value);
        Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"" + id + "\""));
        Thread.Sleep(800);
    }

    public static void Switch(LogicServer s, string uid, bool on, string configFile)
    {
        s.Send("<<UPDATE COMPONENT>><c uid=\"" + uid + "\" value=\"" + on.ToString().ToLower() + "\"/>");
        string status = on ? "\"pluginStatus\":\"enabled\"" : "\"pluginStatus\":\"disabled\"";
        for (int i = 0; i < 100 && !File.ReadAllText(Path.Combine(s.Dir, "plugins", configFile, "config.cfg")).Contains(status); i++) Thread.Sleep(100);
        Assert.Contains(status, File.ReadAllText(Path.Combine(s.Dir, "plugins", configFile, "config.cfg")));
    }

    static string Rule(string uid, string value, string then, string newValue, int minutes = 0) =>
        "{'uid':'" + uid + "','name':'n" + uid + "','category':'" + (uid == "12" || uid == "SW" ? "eveswitch" : "eveinfo") + "','value':'" + value +
        "','thenComponent':{'uid':'" + then + "','name':'n" + then + "','category':'eveswitch','newValue':'" + newValue + "','minutes':" + minutes + "}}";

    [Fact]
    public void RuleSetsTheOtherComponentAtOnceAndStartsATimerForItsMinutes()
    {
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            Configure(s, "Ifttt Plugin", "Ifttt_Base", "{'pluginStatus':'enabled','response':[" + Rule("12", "=on", "13", "on") + "," + Rule("12", "=on", "14", "on", 1) + "," + Rule("SW", "=on", "15", "on") + "]}");
            Assert.Contains("\"thenComponent\"", File.ReadAllText(Path.Combine(s.Dir, "plugins", "simplelogic", "config.cfg")));

            s.EdenSays("set 12 1");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
            // a whole minute is the least: the timer is seen started, its set is not awaited
            Assert.True(s.OutputShows("n14 timer started, value true will be set in 1 minutes"));
            Assert.Equal(0, Count(s, "SET 14"));

            // a switch of the logic (not a bus one) under a switch rule
            s.StartLogic(LogicServer.Comp("SW", "Switch", 1, 1));
            s.Info("SW", "<x event=\"click\"/>");
            Assert.True(s.EdenShows("SET 15 Pump_2 = 1"));
        }
    }

    [Fact]
    public void RulesFollowOperatorsAndSkipUnknownUidsNdValuesAndADisabledPlugin()
    {
        // a host whose decimal separator is a comma reads the thresholds as written
        using (var s = new LogicServer(eve: true, edenArgs: Params(), env: new Dictionary<string, string> { { "LC_ALL", "it_IT.UTF-8" } }))
        {
            Configure(s, "Ifttt Plugin", "Ifttt_Base", "{'pluginStatus':'enabled','response':[" + string.Join(",", Rule("60", ">20", "999", "on"),
                Rule("60", ">20.5", "15", "on"), Rule("60", "<10", "15", "off"), Rule("61", "=3", "13", "on")) + "]}");

            Change(s, "60", "25.5 C");
            Assert.True(s.EdenShows("SET 15 Pump_2 = 1"));
            Change(s, "60", "15");
            Change(s, "60", "n.d.");
            Change(s, "60", "open");
            Change(s, "60", "5");
            Assert.True(s.EdenShows("SET 15 Pump_2 = 0"));
            Change(s, "61", "3.0 bar");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
            Assert.Equal(2, Count(s, "SET 15"));
            Assert.DoesNotContain("MessageManager:", s.Output);

            Switch(s, "SimpleLogicPluginOnOff", false, "simplelogic");
            Change(s, "60", "30");
            Assert.Equal(1, Count(s, "SET 15 Pump_2 = 1"));
            Switch(s, "SimpleLogicPluginOnOff", true, "simplelogic");
            Change(s, "60", "31");
            Assert.Equal(2, Count(s, "SET 15 Pump_2 = 1"));
        }
    }
}
