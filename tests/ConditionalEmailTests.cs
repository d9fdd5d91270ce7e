/*
 * Runs the ConditionalEmail plug-in against an SMTP server listening on local port 2525 and checks
 * which mails each rule sends. Params writes the bus parameters to a temporary file and returns
 * the argument that points the bus process at it. Config and Rule build the plug-in's JSON with
 * single quotes, which are swapped for double quotes at the end. To reduces what the SMTP server
 * received to sorted "address subject" lines. Both tests start the SMTP server before the
 * LogicServer, wait for component 14 and only then configure the palette's ConditionalEmail_Base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using netDumbster.smtp;
using Xunit;
using static LogicServer;

// ConditionalEmail: rules on EVE components (changed on the bus stand-in) mail the rule's group; netDumbster is the SMTP server.
public class ConditionalEmailTests
{
    // the bus parameters the tests use: a switch, a thermometer (value in thousandths) and an info text
    public static string Params()
    {
        // Every call rewrites the same file in the temporary folder, so every test that calls it
        // gets the same parameter list.
        string file = Path.Combine(Path.GetTempPath(), "p6-params.txt");
        // One parameter per line: number, type, name and starting value. Thermometer 13 starts at
        // 20, which is 20000 in thousandths, so it lies between the first test's thresholds of
        // 10000 and 25000 and neither thermo rule holds at start.
        File.WriteAllText(file, "12 ParameterSwitch Pump 0\n13 ParameterThermo Boiler 20\n14 ParameterInfo Note ok\n");
        return "--params " + file;
    }

    /// <summary>
    /// The quote swap runs over the whole text. A quote that must stay inside a value is therefore
    /// written as \' and becomes \", an escaped quote in the JSON.
    /// </summary>
    static string Config(string rules) =>
        ("{'error':0,'description':'ConditionalEmail_Plugin','pluginStatus':'enabled','emailAccountSettings':{'serverAddress':'127.0.0.1','port':'2525','username':'logic@home.test','password':'pw','ssl':'disabled'}," +
         "'emailGroups':[{'name':'g1','emails':['a@home.test','b@home.test']},{'name':'g2','emails':['c@home.test']}],'response':[" + rules + "]}").Replace('\'', '"');

    /// <summary>
    /// The subject (emailObject) is "alarm " followed by the rule's value, so Rule("13",
    /// "evethermo", "&gt;25000", 1, "g2") yields mails titled "alarm &gt;25000" to g2. These
    /// subjects are what To reads back.
    /// </summary>
    static string Rule(string uid, string category, string value, int minutes, string group) =>
        "{'uid':'" + uid + "','name':'r" + uid + "','category':'" + category + "','value':'" + value + "','minutes':" + minutes + ",'componentLogicToEmail':{'emailGroupName':'" + group + "','emailObject':'alarm " + value + "','emailBody':'body'}}";

    /// <summary>
    /// Only the first recipient of each message is read, so a group mail appears as one line per
    /// address. Sorting makes the comparison independent of the order of arrival.
    /// </summary>
    static string[] To(SimpleSmtpServer smtp) => smtp.ReceivedEmail.Select(m => m.ToAddresses[0].Address + " " + m.Headers["Subject"]).OrderBy(m => m).ToArray();

    [Fact]
    public void RulesMailEveryAddressOfTheGroup()
    {
        // a host whose locale writes decimals with a comma reads the rules' thresholds all the same
        using (var smtp = SimpleSmtpServer.Start(2525))
        using (var s = new LogicServer(eve: true, edenArgs: Params(), env: new Dictionary<string, string> { { "LANG", "it_IT.UTF-8" } }))
        {
            // Parameter 14 is the last one in the list, so waiting for it means every bus
            // component exists before the rules that name them are set.
            s.WaitForComponent("14");
            string b = s.PaletteUid("ConditionalEmail_Base");
            // SW is a switch of the logic (not a bus one) under a switch rule; its mail body holds quotes
            s.Config(b, Config(string.Join(",", Rule("12", "eveswitch", "=on", 0, "g1"), Rule("13", "evethermo", ">25000", 1, "g2"),
                Rule("13", "evethermo", "<10000", 0, "g2"), Rule("14", "eveinfo", "=21.5", 0, "g1"), Rule("SW", "eveswitch", "=on", 0, "g2").Replace("body", "the \\'sw\\' is on"))));
            // The GET INFO answer echoes the stored configuration, which shows that the rules were
            // taken.
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"serverAddress\":\"127.0.0.1\"", s.WaitFor("<<GET INFO>>"));

            // each change is awaited before the next: an EVE component takes a bus value before the plug-ins see the previous one
            s.Clear();
            // Switch 12 turning on meets "=on" for g1, which has two addresses, so the count
            // becomes 2.
            s.EdenSays("set 12 1");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 2));
            // The value 30 is 30000 thousandths, above 25000, so the rule mails g2's single
            // address.
            s.EdenSays("set 13 30");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 3));
            // A second value above the threshold within the rule's one minute sends no mail.
            // Instead, the output reports that the timer is still running, and the final list
            // holds one ">25000" mail.
            s.EdenSays("set 13 31");
            Assert.True(s.OutputShows("Boiler >25000 timer is still running"));
            // The value 5 is 5000, below 10000, and this rule has no timer, so the count becomes
            // 4.
            s.EdenSays("set 13 5");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 4));
            // The info text "21.5 C" meets "=21.5" even under the Italian locale. It mails g1's
            // two addresses, so the count becomes 6.
            s.EdenSays("set 14 21.5 C");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 6));
            // A non-numeric text reaches the component upper-cased and sends nothing; the exact
            // list below contains no extra mail.
            s.EdenSays("set 14 n.d.");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"14\"", "info=\"N.D.\""));
            s.EdenSays("set 12 0");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"FALSE\""));
            Thread.Sleep(500);
            // The third field of the parameters is a comma-separated list, and each address gets
            // its own test mail, so the count goes from 6 to 8.
            s.Send("<<GET DATA>><c uid=\"" + b + "\" parameters=\"testmail|x|d@home.test,e@home.test\"/>");
            Assert.Contains("test email sent", s.WaitFor("<<GET DATA>>"));
            Assert.True(Until(() => smtp.ReceivedEmailCount == 8));
            Assert.True(s.OutputShows("Mail test, an email sent to: d@home.test,e@home.test"));
            // SW is started as a logic component and clicked, which meets the "=on" rule for g2
            // and brings the count to 9.
            s.StartLogic(Comp("SW", "Switch", 1, 1));
            s.Info("SW", "<x event=\"click\"/>");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 9));
            // The pause lets any unexpected extra mail arrive before the exact list is compared.
            Thread.Sleep(1000);
            Assert.Equal(new[] { "a@home.test alarm =21.5", "a@home.test alarm =on", "b@home.test alarm =21.5", "b@home.test alarm =on", "c@home.test alarm <10000",
                "c@home.test alarm =on", "c@home.test alarm >25000", "d@home.test EVE ConditionalEmail Plugin - Mail Test", "e@home.test EVE ConditionalEmail Plugin - Mail Test" }, To(smtp));
            // The body written as \'sw\' in the rule arrives with plain double quotes.
            Assert.Contains(smtp.ReceivedEmail, m => m.MessageParts[0].BodyData.Contains("the \"sw\" is on"));

            // no address given, or no server to take the mail: the answer says so
            Assert.Contains("no mail addresses found", s.GetData(b, "testmail|x|"));
            // With the SMTP server stopped, the send fails and the answer reports it.
            smtp.Stop();
            Assert.Contains("test email not sent", s.GetData(b, "testmail|x|d@home.test"));
        }
    }

    /// <summary>
    /// Checks that the ConditionalEmailPluginOnOff component stops rules from mailing while off,
    /// and that a change made during that time is not mailed later.
    /// </summary>
    [Fact]
    public void TheOnOffSwitchDisablesTheRules()
    {
        using (var smtp = SimpleSmtpServer.Start(2525))
        using (var s = new LogicServer(eve: true, edenArgs: Params()))
        {
            s.WaitForComponent("14");
            string b = s.PaletteUid("ConditionalEmail_Base");
            s.Config(b, Config(Rule("12", "eveswitch", "=on", 0, "g2")));
            // Setting the switch to false shows up as pluginStatus "disabled" in the
            // configuration.
            s.Send("<<UPDATE COMPONENT>><c uid=\"ConditionalEmailPluginOnOff\" value=\"false\"/>");
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.WaitFor("<<GET INFO>>"));
            s.Clear();
            s.EdenSays("set 12 1");
            // The awaited update proves the change reached component 12 while the rules were off,
            // yet no mail follows.
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"TRUE\""));
            s.EdenSays("set 12 0");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"FALSE\""));
            // Switch 12 is back at 0 before the plug-in is turned on again, so the next "set 12 1"
            // is a new change to on.
            s.Send("<<UPDATE COMPONENT>><c uid=\"ConditionalEmailPluginOnOff\" value=\"true\"/>");
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"pluginStatus\":\"enabled\"", s.WaitFor("<<GET INFO>>"));
            s.EdenSays("set 12 1");
            Assert.True(Until(() => smtp.ReceivedEmailCount == 1));
            // The second wait shows that exactly one mail is sent and nothing from the disabled
            // period follows.
            Thread.Sleep(1000);
            Assert.Equal(1, smtp.ReceivedEmailCount);
        }
    }
}
