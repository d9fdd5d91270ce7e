using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// What the SQLite plug-in tests (P3, P6, P7, P10) share: the server with the bus stand-in and its default parameters
// (stubs/eden_params.txt: switches 12-17, byte 24, slider 30, info 60), every plug-in store and configuration fresh.
public static class SqlitePlugins
{
    public static LogicServer Start(Action<LogicServer> then = null)
    {
        var s = new LogicServer(eve: true, beforeStart: x =>
        {
            foreach (string f in Directory.GetFiles(Path.Combine(x.Dir, "plugins"), "*", SearchOption.AllDirectories))
                if (f.EndsWith(".sqlite") || f.EndsWith("config.cfg")) File.Delete(f);
            if (then != null) then(x);
        });
        s.WaitForComponent("61");
        return s;
    }

    public static void Switch(LogicServer s, string uid, bool on)
    {
        s.Send("<<UPDATE COMPONENT>><c uid=\"" + uid + "\" value=\"" + on.ToString().ToLower() + "\"/>");
    }

    public static string Json(string text) => text.Replace('\'', '"');
}

// P6 GraphBuilder and P7 GraphBuilderPro: EVE component changes recorded in SQLite, returned by GET DATA uid|from|to.
public class GraphBuilderTests
{
    static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

    static string Stats(LogicServer s, string b, string uid) =>
        string.Join(",", JObject.Parse(s.GetData(b, uid + "|" + Today + "|" + Today))["stats"].Select(t => ((string)t["value"]).ToLower()));

    static void Says(LogicServer s, params string[] lines)
    {
        foreach (string l in lines) s.EdenSays(l);
    }

    [Fact]
    public void GraphBuilder_RecordsSwitchSliderByteAndInfoChanges()
    {
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("GraphBuilder_Base");
            s.Config(b, SqlitePlugins.Json("{'error':0,'description':'GraphBuilder','pluginStatus':'enabled'}"));
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.GetInfo(b));
            Says(s, "set 13 1", "set 30 0.8", "set 24 7", "set 60 warm");
            Assert.True(LogicServer.Until(() => Stats(s, b, "60") == "warm"));
            Assert.Equal("0,100", Stats(s, b, "13"));
            Assert.Equal("0,800", Stats(s, b, "30"));
            Assert.Equal("7", Stats(s, b, "24"));
            s.EdenSays("set 60 say \"hi\" c:\\temp");
            Assert.True(LogicServer.Until(() => Stats(s, b, "60") == "warm,say \"hi\" c:\\temp"));
            Assert.DoesNotContain("\"uid\"", s.GetData(b, "13|2000-01-01|2000-01-02"));

            SqlitePlugins.Switch(s, "GraphBuilderPluginOnOff", false);
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.GetInfo(b));
        }
    }

    // A value equal to the last one recorded is skipped (a switch's last value is stored as 100/0); while the
    // on/off switch is off nothing is recorded, and once on again recording goes on.
    [Fact]
    public void GraphBuilder_SkipsTheSameValueAndRecordsNothingWhileOff()
    {
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("GraphBuilder_Base");
            s.Config(b, SqlitePlugins.Json("{'error':0,'description':'GraphBuilder','pluginStatus':'enabled'}"));
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.GetInfo(b));
            Says(s, "set 13 1", "set 13 1", "set 13 0", "set 60 a", "set 60 a", "set 60 b");
            Assert.True(LogicServer.Until(() => Stats(s, b, "13") == "0,100,100,0" && Stats(s, b, "60") == "a,b"));

            SqlitePlugins.Switch(s, "GraphBuilderPluginOnOff", false);
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.GetInfo(b));
            s.Clear();
            s.EdenSays("set 13 1");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"13\"", "state=\"TRUE\""));
            Thread.Sleep(1000);
            Assert.Equal("0,100,100,0", Stats(s, b, "13"));

            SqlitePlugins.Switch(s, "GraphBuilderPluginOnOff", true);
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.GetInfo(b));
            s.EdenSays("set 13 1");
            Assert.True(LogicServer.Until(() => Stats(s, b, "13") == "0,100,100,0,0,100"));
        }
    }

    // Changes inside a component's threshold around the last recorded value are skipped; a change of exactly the
    // threshold is recorded, up or down. chartNumber is saved into the configuration. GraphBuilder, on with a store
    // it cannot open, starts and leaves every change to the others.
    [Fact]
    public void GraphBuilderPro_SkipsChangesInsideTheThresholdAndSavesChartNumber()
    {
        using (var s = SqlitePlugins.Start(x => Directory.CreateDirectory(Path.Combine(x.Dir, "plugins", "graphbuilder", "stats.sqlite"))))
        {
            s.Config(s.PaletteUid("GraphBuilder_Base"), SqlitePlugins.Json("{'error':0,'description':'GraphBuilder','pluginStatus':'enabled'}"));
            string b = s.PaletteUid("GraphBuilderPro_Base");
            s.Config(b, SqlitePlugins.Json("{'error':0,'description':'GraphBuilderPro','pluginStatus':'enabled','chartNumber':'3','componentThresholds':[{'uid':'24','name':'Fan','category':'evebyte','threshold':'5'}]}"));
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.GetInfo(b));
            Says(s, "set 24 10", "set 24 14", "set 24 15", "set 24 11", "set 24 10", "set 60 say \"hi\" c:\\temp", "set 13 1", "set 13 0");
            Assert.True(LogicServer.Until(() => Stats(s, b, "13") == "0,100,100,0"));
            Assert.Equal("10,15,10", Stats(s, b, "24"));
            Assert.Equal("say \"hi\" c:\\temp", Stats(s, b, "60"));
            Assert.DoesNotContain("MessageManager:", s.Output);

            Assert.Contains("\"saveStatus\":\"ok\"", s.GetData(b, "chartNumber|5|x"));
            Assert.Contains("\"chartNumber\":\"5\"", s.GetInfo(b));
            SqlitePlugins.Switch(s, "GraphBuilderProPluginOnOff", false);
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.GetInfo(b));
        }
    }
}
