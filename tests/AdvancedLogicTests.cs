using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Xunit;
using static IftttTests;

// P1 and B4: AdvancedLogic scripts compiled by RuntimeCodeCompiler (Mono's CodeDom, mcs) against plugins/ILogicPlugin.dll.
public class AdvancedLogicTests
{
    static string Data(LogicServer s, string b, string parameters)
    {
        s.Send("<<GET DATA>><c uid=\"" + b + "\" parameters=\"" + SecurityElement.Escape(parameters) + "\"/>");
        return s.WaitFor(60000, "<<GET DATA>>");
    }

    [Fact]
    public void ScriptsCompileSaveAndRunOnTheNextComponentChange()
    {
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            string b = Configure(s, "AdvancedLogic Plugin", "AdvancedLogic_Base", "{'pluginStatus':'enabled','scripts':[]}");
            Assert.Contains("Compilation Error: ", Data(s, b, "compile|bad|int a = ;"));
            Assert.Equal("<<GET DATA>>{\"result\":\"ok\"}", Data(s, b, "compile|p1|Console.WriteLine(\"ran \" + 6 * 7);"));
            Assert.Equal("<<GET DATA>>{\"result\":\"script saved\"}", Data(s, b, "save|p1|Console.WriteLine(\"ran \" + 6 * 7);"));
            Assert.Contains("\"name\":\"p1\"", File.ReadAllText(Path.Combine(s.Dir, "plugins", "advancedlogic", "config.cfg")));
            Assert.Equal("<<GET DATA>>{\"result\":\"ok\"}", Data(s, b, "run|p1|Console.WriteLine(\"ran \" + 6 * 7);"));
            Assert.DoesNotContain("ran 42", s.Output);

            Change(s, "12", "1");
            Assert.True(s.OutputShows("ran 42"));

            // the switch saves the configuration with its script and stops the scripts
            Switch(s, "AdvancedLogicPluginOnOff", false, "advancedlogic");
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
            Assert.Equal("<<GET DATA>>{\"result\":\"ok\"}", Data(s, b, "run|b4|" + code));
            Change(s, "12", "1");
            Assert.True(s.EdenShows("SET 13 Garden_light = 1"));
        }
    }
}
