/*
 * Exercises the CommandShortcut plugin on a server started through SqlitePlugins. Shortcuts arrive
 * as configuration JSON. GET DATA requests of the form command|link|id then list them (all,
 * single), trigger one by its link (lnk), list icons (ico) and delete by id (del). Each stored
 * shortcut gets a numeric id and a 32-character lowercase hex link. The tests read that link back
 * with a regular expression and reuse it in later requests.
 */
using System.Text.RegularExpressions;
using Xunit;

// CommandShortcut: shortcuts stored in SQLite with a generated link; GET DATA lnk sets the component's value.
public class CommandShortcutTests
{
    /// <summary>
    /// Builds the envelope with error 0 and status enabled around any number of shortcut objects.
    /// With none given, response is an empty array.
    /// </summary>
    static string Config(params string[] shortcuts) =>
        SqlitePlugins.Json("{'error':0,'description':'CommandShortcut_Plugin','pluginStatus':'enabled','response':[" + string.Join(",", shortcuts) + "]}");

    static string Shortcut(string uid, string value, string icon) =>
        "{'uid':'" + uid + "','name':'Light " + uid + "','parameterName':'p" + uid + "','valueToSet':'" + value + "','icon':'" + icon + "'}";

    [Fact]
    public void ShortcutsAreStoredAndTheirLinkSetsTheComponent()
    {
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("CommandShortcut_Base");
            s.Config(b, Config(Shortcut("12", "true", "img/icons/on.png")));
            SqlitePlugins.Switch(s, "CommandShortcutPluginOnOff", true);
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.GetInfo(b));

            string all = s.GetData(b, "all|x|x");
            // Matching the whole expected record pins the field order and captures the generated
            // link. A non-match leaves Groups[1] empty, which the next assertion catches.
            string link = Regex.Match(all, "\"id\":1,\"uid\":\"12\",\"name\":\"Light 12\",\"parameterName\":\"p12\",\"link\":\"([0-9a-f]{32})\",\"valueToSet\":\"true\",\"icon\":\"img/icons/on.png\"").Groups[1].Value;
            Assert.NotEqual("", link);
            Assert.Contains(link, s.GetData(b, "single|x|1"));

            // A valueToSet of true is reported as On, and it reaches the bus as 1 on component 12.
            Assert.Contains("<P>Light 12 has been set to On</P>", s.GetData(b, "lnk|" + link + "|x"));
            Assert.True(s.EdenShows("SET 12 Kitchen_light = 1"));
            string icons = s.GetData(b, "ico|x|x");
            // Icon paths come back with each slash turned into an asterisk. off.png is listed
            // although no shortcut uses it.
            Assert.Contains("{\"path\":\"img*icons*on.png\"}", icons);
            Assert.Contains("{\"path\":\"img*icons*off.png\"}", icons);

            Assert.Equal("{\"cmd\":\"ok\"}", s.GetData(b, "del|x|1"));
            Assert.Equal("{\"componentLogics\":[]}", s.GetData(b, "all|x|x"));
            SqlitePlugins.Switch(s, "CommandShortcutPluginOnOff", false);
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.GetInfo(b));
        }
    }

    // A shortcut sent again (same uid and value) updates the stored one and keeps its link; unknown links, ids and
    // components are answered as such.
    [Fact]
    public void RepeatedShortcutsUnknownLinksIdsAndComponents()
    {
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("CommandShortcut_Base");
            s.Config(b, Config(Shortcut("13", "false", "img/icons/on.png"), Shortcut("999", "true", "img/icons/on.png")));
            // The link of record 1 is read before the reconfiguration because it must survive it.
            string link = Regex.Match(s.GetData(b, "single|x|1"), "\"link\":\"([0-9a-f]{32})\"").Groups[1].Value;
            s.Config(b, Config(Shortcut("13", "false", "img/icons/off.png")));
            string all = s.GetData(b, "all|x|x");
            // Two records remain. The re-sent uid 13 shortcut was updated in place, and uid 999
            // from the first configuration was kept even though the new one leaves it out.
            Assert.Equal(2, Regex.Matches(all, "\"id\"").Count);
            Assert.Contains("\"link\":\"" + link + "\",\"valueToSet\":\"false\",\"icon\":\"img/icons/off.png\"", all);

            // A 16-character link cannot equal any generated 32-character one.
            Assert.Contains("<P>Cannot find link</P>", s.GetData(b, "lnk|0123456789abcdef|x"));
            string other = Regex.Match(all, "\"uid\":\"999\"[^}]*\"link\":\"([0-9a-f]{32})\"").Groups[1].Value;
            // The link exists for uid 999, but no component has that uid, so the plugin answers
            // with its NOT been set text instead of sending a value.
            Assert.Contains("Light 999 has NOT been set to On, cannot find the corrisponding component", s.GetData(b, "lnk|" + other + "|x"));
            Assert.Equal("{\"cmd\":\"record not found\"}", s.GetData(b, "del|x|99"));
            Assert.Equal("{\"componentLogics\":[]}", s.GetData(b, "single|x|99"));
        }
    }
}
