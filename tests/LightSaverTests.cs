using System;
using System.IO;
using System.Threading;
using Xunit;

// The bus parameters of the LightSaver, PumpRedundancy and Irrigation tests, and waits on the server and the bus.
public static class PlugBus
{
    public static string Params()
    {
        string file = Path.Combine(Path.GetTempPath(), "p9-params.txt");
        File.WriteAllText(file, "12 ParameterSwitch Light 0\n13 ParameterSwitch Pump_1 0\n14 ParameterSwitch Pump_2 0\n15 ParameterSwitch Zone_1 0\n" +
            "16 ParameterSwitch Zone_2 0\n17 ParameterSwitch Main_pump 0\n18 ParameterSwitch Rain 0\n19 ParameterSwitch Pump_3 0\n24 ParameterByte Fan 0\n30 ParameterSlider Dimmer 0\n");
        return "--params " + file;
    }

    // a server started with the bus stand-in, once it has made the EVE component of every parameter
    public static LogicServer Start()
    {
        var s = new LogicServer(eve: true, edenArgs: Params());
        s.WaitForComponent("30");
        return s;
    }

    public static int Mark(LogicServer s) { lock (s.EdenOut) return s.EdenOut.Length; }

    // the bus stand-in printed text after the mark
    public static bool ShowsAfter(LogicServer s, int mark, string text, int seconds = 20)
    {
        return LogicServer.Until(() => { lock (s.EdenOut) return s.EdenOut.ToString(mark, s.EdenOut.Length - mark).Contains(text); }, seconds);
    }

    public static string Saved(LogicServer s, string folder)
    {
        string file = Path.Combine(s.Dir, "plugins", folder, "config.cfg");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    // the editor turns a plug-in's on/off switch and the plug-in saves the new status
    public static void Switch(LogicServer s, string onOff, string folder)
    {
        foreach (string v in new[] { "false", "true" })
        {
            s.Send("<<UPDATE COMPONENT>><c uid=\"" + onOff + "\" value=\"" + v + "\"/>");
            Assert.True(LogicServer.Until(() => Saved(s, folder).Contains("\"pluginStatus\":\"" + (v == "true" ? "enabled" : "disabled") + "\"")));
        }
    }
}

// P9: a switch turned on goes off after its minutes, a slider dims after its minutes.
public class LightSaverTests
{
    static string Config(string status, params string[] items) =>
        ("{'error':0,'description':'LightSaver_Plugin','pluginStatus':'" + status + "','response':[" + string.Join(",", items) + "]}").Replace('\'', '"');

    static string Item(string id, int percent, int minutes) => "{'id':'" + id + "','percentuale':" + percent + ",'minuti':" + minutes + "}";

    [Fact]
    public void SwitchAndSliderTurnedOnStartTheirTimers()
    {
        using (var s = PlugBus.Start())
        {
            s.Send("<<GET PLUGINS>>");
            Assert.Contains("UID=\"LightSaver Plugin\"", s.WaitFor("<<GET PLUGINS>>"));
            string b = s.PaletteUid("LightSaver_Base");
            s.Config(b, Config("enabled", Item("12", 0, 1), Item("30", 20, 1)));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "lightsaver").Contains("\"percentuale\":20")));
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"id\":\"30\"", s.WaitFor("<<GET INFO>>"));

            s.EdenSays("set 12 1");
            Assert.True(s.EdenShows("Light Timer Started, it will be turned off in 1 minutes"));
            s.EdenSays("set 30 0.8");
            Assert.True(s.EdenShows("Dimmer Timer Started, it will be put at 20% in 1 minutes"));
            PlugBus.Switch(s, "LightSaverPluginOnOff", "lightsaver");
        }
    }

    [Fact]
    public void DisabledDoesNothingUnknownIdsAreSkippedAndZeroMinutesActAtOnce()
    {
        using (var s = PlugBus.Start())
        {
            string b = s.PaletteUid("LightSaver_Base");
            s.Config(b, Config("disabled", Item("12", 0, 1)));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "lightsaver").Contains("disabled")));
            s.EdenSays("set 12 1");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"TRUE\""));
            Thread.Sleep(1000);
            Assert.DoesNotContain("Timer Started", s.EdenText);

            // zero minutes: the switch is sent off on the bus at once
            s.Config(b, Config("enabled", Item("99", 0, 1), Item("12", 0, 0)));
            Assert.True(LogicServer.Until(() => PlugBus.Saved(s, "lightsaver").Contains("enabled")));
            s.EdenSays("set 12 0");
            s.EdenSays("set 12 1");
            Assert.True(s.EdenShows("SET 12 Light = 0"));
        }
    }
}
