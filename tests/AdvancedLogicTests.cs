/*
 * Drives an AdvancedLogic base component on a LogicServer with EVE enabled. Scripts go in as GET
 * DATA requests of the form action|name|code, and each request waits up to 60 seconds. Compile and
 * run replies are checked as JSON, and a saved script is checked in the plugin's config.cfg. A
 * running script's effect appears only after Change alters a component, either in the server
 * output or as a SET line on the bus side.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static IftttTests;

// AdvancedLogic scripts compiled by RuntimeCodeCompiler (Mono's CodeDom, mcs) against plugins/ILogicPlugin.dll.
public class AdvancedLogicTests
{
    [Fact]
    public void ScriptsCompileSaveAndRunOnTheNextComponentChange()
    {
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            string b = Configure(s, "AdvancedLogic Plugin", "AdvancedLogic_Base", "{'pluginStatus':'enabled','scripts':[]}");
            // An incomplete statement must be answered with the "Compilation Error: " prefix
            // rather than an ok result.
            Assert.Contains("Compilation Error: ", s.GetData(b, "compile|bad|int a = ;", 60000));
            Assert.Equal("{\"result\":\"ok\"}", s.GetData(b, "compile|p1|Console.WriteLine(\"ran \" + 6 * 7);", 60000));
            Assert.Equal("{\"result\":\"script saved\"}", s.GetData(b, "save|p1|Console.WriteLine(\"ran \" + 6 * 7);", 60000));
            Assert.Contains("\"name\":\"p1\"", File.ReadAllText(Path.Combine(s.Dir, "plugins", "advancedlogic", "config.cfg")));
            Assert.Equal("{\"result\":\"ok\"}", s.GetData(b, "run|p1|Console.WriteLine(\"ran \" + 6 * 7);", 60000));
            // Run only registers the script, and nothing prints until a component changes, so the
            // text must not be in the output yet.
            Assert.DoesNotContain("ran 42", s.Output);

            // Changing component 12 triggers the registered script, which prints 6 * 7 as ran 42.
            Change(s, "12", "1");
            Assert.True(s.OutputShows("ran 42"));

            // code keeps its bars, compile errors come back escaped, a saved script with quotes is taken
            Assert.Equal("{\"result\":\"ok\"}", s.GetData(b, "compile|or|if (true || false) Console.WriteLine(\"say hi\");", 60000));
            // The unknown escape \q shows up in the compiler's error message, and the reply must
            // carry its backslash doubled, as JSON needs.
            Assert.Contains("`\\\\q'", s.GetData(b, "compile|esc|string q = \"\\q\";", 60000));
            s.Config(b, "{\"pluginStatus\":\"enabled\",\"scripts\":[{\"name\":\"q\",\"code\":\"Console.WriteLine(\\\"q\\\");\"}]}");
            Assert.True(LogicServer.Until(() => s.GetInfo(b).Contains("\"code\":\"Console.WriteLine(\\\"q\\\");\"")));

            // the switch saves the configuration with its script and stops the scripts
            Switch(s, "AdvancedLogicPluginOnOff", false, "advancedlogic");
            // Counts the ran 42 lines so far. After the switch has turned the plugin off, changing
            // component 12 again must add none.
            int runs = Regex.Matches(s.Output, "ran 42").Count;
            Change(s, "12", "0");
            Assert.Equal(runs, Regex.Matches(s.Output, "ran 42").Count);
        }
    }

    [Fact]
    public void CompiledScriptUsesTheComponentsThroughILogicPlugin()
    {
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            string b = Configure(s, "AdvancedLogic Plugin", "AdvancedLogic_Base", "{'pluginStatus':'enabled','scripts':[]}");
            string code = "Component c = PlugIn.globalComponentList.searchUID(\"13\"); if (c.value.ToString() != \"TRUE\") c.updateValue(\"true\");";
            Assert.Equal("{\"result\":\"ok\"}", s.GetData(b, "run|b4|" + code, 60000));
            Change(s, "12", "1");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
        }
    }
}
