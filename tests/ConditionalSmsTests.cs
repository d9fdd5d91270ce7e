/*
 * Checks the ConditionalSms plug-in, which sends one text per number of a rule's group through a
 * router process. That process is started by beforeStart on port 18728, and its output is
 * collected in a StringBuilder so its "SMS " lines can be compared. The bus parameters come from
 * ConditionalEmailTests.Params. The first test sets a port name and channel and also reads the
 * plug-in's sms.log. The second runs under a German locale with an account that names neither port
 * nor channel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using static ConditionalEmailTests;
using static LogicServer;

// P5: a rule met on the bus texts every number of its group through the router stand-in (stubs/mikrotik_router.py).
public class ConditionalSmsTests
{
    [Fact]
    public void ARuleTextsTheGroupThroughTheRouterAndLogsIt()
    {
        // Collects the router's output, which the assertions below filter for lines starting with
        // "SMS ".
        var router = new StringBuilder();
        // The router is given the modem port usb3, the same portName the account sets below.
        using (var s = new LogicServer(eve: true, edenArgs: Params(), beforeStart: x => x.StartStub("mikrotik_router.py", "--port 18728 --user sms --password pw --modem-port usb3", router)))
        {
            // The plug-in must be listed before its base component is looked up in the palette.
            s.Send("<<GET PLUGINS>>");
            Assert.NotNull(s.WaitFor("<<GET PLUGINS>>", "UID=\"ConditionalSms Plugin\""));
            s.WaitForComponent("14");
            string b = s.PaletteUid("ConditionalSms_Base");
            // The single rule fires when switch 12 is off. Its body holds a non-ASCII letter, and
            // both numbers of group g should receive it.
            s.Config(b, ("{'error':0,'description':'ConditionalSms_Plugin','pluginStatus':'enabled','smsAccountSettings':{'serverAddress':'127.0.0.1','port':'18728','username':'sms','password':'pw','pppInterface':'ppp-out1','portName':'usb3','iChannel':'2'}," +
                "'smsGroups':[{'name':'g','numbers':['+391111','+392222']}],'response':[{'uid':'12','name':'Pump','category':'eveswitch','value':'=off','minutes':0,'componentLogicToSms':{'smsGroupName':'g','smsBody':'Pumpe aus, Temp höher'}}]}").Replace('\'', '"'));
            s.Send("<<GET INFO>><c uid=\"" + b + "\"/>");
            Assert.Contains("\"portName\":\"usb3\"", s.WaitFor("<<GET INFO>>"));

            s.Clear();
            // Switch 12 starts at 0, so it is first turned on. Setting it back to 0 is then a
            // change that meets "=off".
            s.EdenSays("set 12 1");
            Assert.NotNull(s.WaitFor("<<UPDATE COMPONENT>>", "UID=\"12\"", "state=\"TRUE\""));
            Thread.Sleep(500);
            s.EdenSays("set 12 0");
            // The second number in the group is sent last, so seeing it means both texts went out.
            Assert.True(Until(() => router.ToString().Contains("number=+392222"), 30));
            // The pause lets any further router line arrive before the exact comparison.
            Thread.Sleep(500);
            // Port usb3 and channel 2 come from the account settings. The router's lines show the
            // body without its non-ASCII letter.
            Assert.Equal(new[] { "SMS port=usb3 channel=2 number=+391111 text=Pumpe aus, Temp hher", "SMS port=usb3 channel=2 number=+392222 text=Pumpe aus, Temp hher" },
                router.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("SMS ")));
            // The plug-in logs under its own folder, one line per number sent. The first line
            // describes the rule as "Pump is equal to off".
            string[] log = File.ReadAllLines(Path.Combine(s.Dir, "plugins", "conditionalsms", "sms.log"));
            Assert.Equal(2, log.Length);
            Assert.EndsWith("- Pump is equal to off - sms text: Pumpe aus, Temp hher - sent to number: +391111", log[0]);
        }
    }

    // A rule reads its own texts alike under a host culture with a decimal comma: a threshold with a dot, "=on" on a
    // switch not named EVESwitch (the palette's), a body with quotes, and an account without a channel as the default's.
    [Fact]
    public void RulesReadTheirTextsUnderACommaCulture()
    {
        // LC_ALL sets a German locale for the server, which writes decimals with a comma.
        var router = new StringBuilder();
        using (var s = new LogicServer(eve: true, edenArgs: Params(), env: new Dictionary<string, string> { { "LC_ALL", "de_DE.UTF-8" } }, beforeStart: x => x.StartStub("mikrotik_router.py", "--port 18728 --user sms --password pw", router)))
        {
            s.WaitForComponent("14");
            // sw is a plain logic Switch from the palette, not the bus switch named EVESwitch.
            string b = s.PaletteUid("ConditionalSms_Base"), sw = s.PaletteUid("Switch");
            // The account lacks portName and iChannel, and the second rule's body holds \' quotes
            // that become escaped JSON quotes.
            s.Config(b, ("{'error':0,'description':'ConditionalSms_Plugin','pluginStatus':'enabled','smsAccountSettings':{'serverAddress':'127.0.0.1','port':'18728','username':'sms','password':'pw'},'smsGroups':[{'name':'g','numbers':['+391111']}],'response':[" +
                "{'uid':'14','name':'Note','category':'eveinfo','value':'>2.5','minutes':0,'componentLogicToSms':{'smsGroupName':'g','smsBody':'note'}}," +
                "{'uid':'" + sw + "','name':'Sw','category':'eveswitch','value':'=on','minutes':0,'componentLogicToSms':{'smsGroupName':'g','smsBody':'say \\'on\\''}}]}").Replace('\'', '"'));
            // GetInfo returns the body with its quotes still escaped.
            Assert.Contains("say \\\"on\\\"", s.GetInfo(b));

            // Info parameter 14 gets 4.5, above the rule's ">2.5", so the "note" text goes out.
            s.EdenSays("set 14 4.5");
            Assert.True(Until(() => router.ToString().Contains("text=note"), 15));
            // Setting the logic switch to true through the editor message meets its "=on" rule.
            s.Send("<<UPDATE COMPONENT>><c uid=\"" + sw + "\" value=\"true\"/>");
            Assert.True(Until(() => router.ToString().Contains("text=say"), 15));
            // Without a port name the port is empty, and without a channel it is 0.
            Assert.Equal(new[] { "SMS port= channel=0 number=+391111 text=note", "SMS port= channel=0 number=+391111 text=say \"on\"" },
                router.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("SMS ")));
        }
    }
}
