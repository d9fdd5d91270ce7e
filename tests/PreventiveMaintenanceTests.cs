/*
 * Each test configures the plug-in through its palette base and drives switches on the bus with
 * `EdenSays`. It then checks the counters kept per uid through `GetData` commands written as
 * `command|argument|argument`, and reads the mails that a local netDumbster SMTP server on port
 * 2525 receives. The mail settings in `Config` point at that same address and port. Every row
 * mails the group `maint`, which has two addresses, so each reached limit yields two mails.
 */
using System.Linq;
using System.Threading;
using netDumbster.smtp;
using Xunit;

// P10 PreventiveMaintenance: per-switch cycle and run-time counters in SQLite; a reached limit mails the row's group
// (netDumbster is the SMTP server).
public class PreventiveMaintenanceTests
{
    /// <summary>
    /// The JSON is written with single quotes and passed through `SqlitePlugins.Json` before it is
    /// sent.
    /// </summary>
    static string Config(params string[] rows) =>
        SqlitePlugins.Json("{'error':0,'description':'PreventiveMaintenance_Plugin','pluginStatus':'enabled','emailAccountSettings':{'serverAddress':'127.0.0.1','port':'2525','ssl':'disabled','username':'logic@home.test','password':'pw'}," +
            "'emailGroups':[{'name':'maint','emails':['a@home.test','b@home.test']}],'response':[" + string.Join(",", rows) + "]}");

    /// <summary>
    /// The `extra` text goes in after `totalHours`, so a test can preset counters. The `mailBody`
    /// holds escaped quotes, whose round trip the first test checks.
    /// </summary>
    static string Row(string uid, int cycles, int hours, string extra = "") =>
        "{'uid':'" + uid + "','name':'Pump " + uid + "','parameterName':'p" + uid + "','totalCycles':" + cycles + ",'totalHours':" + hours + extra + ",'mailTo':'maint','mailObject':'Service " + uid + "','mailBody':'limit \\\"reached\\\"'}";

    /// <summary>
    /// The mails are sorted as "recipient subject" strings, so delivery order does not matter.
    /// </summary>
    static string[] Mails(SimpleSmtpServer smtp) => smtp.ReceivedEmail.Select(m => m.ToAddresses[0].Address + " " + m.Headers["Subject"]).OrderBy(m => m).ToArray();

    static string Counters(LogicServer s, string b, string uid)
    {
        // The `x` fills the unused third argument of the `uid` command.
        string row = s.GetData(b, "uid|" + uid + "|x");
        int at = row.IndexOf("\"currentCycles\"");
        // The result is cut from `currentCycles` up to `lastOn`, leaving the cycles, the limit and
        // the run time. When there is no `currentCycles`, the whole reply is returned.
        return at < 0 ? row : row.Substring(at, row.IndexOf(",\"lastOn\"") - at);
    }

    [Fact]
    public void ASwitchCountsCyclesAndRunTimeAndMailsTheGroupAtItsLimit()
    {
        using (var smtp = SimpleSmtpServer.Start(2525))
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("PreventiveMaintenance_Base");
            s.Config(b, Config(Row("14", 2, 1)));
            Assert.Contains("\"emailGroups\":[{\"name\":\"maint\"", s.GetInfo(b));
            Assert.Contains("\"uid\":\"14\",\"name\":\"Pump 14\"", s.GetData(b, "alluids|x|x"));
            Assert.Contains("\"mailBody\":\"limit \\\"reached\\\"\"", s.GetData(b, "uid|14|x"));

            // With a limit of 2 cycles, the sequence on, off, on counts the second cycle, and that
            // sends the mail. The 200 ms spent on makes `currentHoursMs` non-zero, which the
            // second check requires.
            s.EdenSays("set 14 1");
            Thread.Sleep(200);
            s.EdenSays("set 14 0");
            s.EdenSays("set 14 1");
            Assert.True(LogicServer.Until(() => smtp.ReceivedEmailCount == 2));
            Assert.Equal(new[] { "a@home.test Service 14", "b@home.test Service 14" }, Mails(smtp));
            string counters = Counters(s, b, "14");
            Assert.StartsWith("\"currentCycles\":2,\"totalHours\":1,\"currentHoursMs\":", counters);
            Assert.NotEqual("\"currentCycles\":2,\"totalHours\":1,\"currentHoursMs\":0", counters);

            // The test mail goes to the two addresses given in the command and not to the group,
            // which brings the count from 2 to 4.
            Assert.Contains("test email sent", s.GetData(b, "testmail|x|c@home.test,d@home.test"));
            Assert.True(LogicServer.Until(() => smtp.ReceivedEmailCount == 4));
            Assert.Contains("d@home.test EVE Preventive Maintenance Plugin - Mail Test", Mails(smtp));

            Assert.Equal("{\"cmd\":\"ok\"}", s.GetData(b, "del|x|14"));
            Assert.Equal("{\"componentLogics\":[]}", s.GetData(b, "alluids|x|x"));
            SqlitePlugins.Switch(s, "PreventiveMaintenancePluginOnOff", false);
            Assert.Contains("\"pluginStatus\":\"disabled\"", s.GetInfo(b));
        }
    }

    // The run-time limit (hours, counted in ms) mails too; "res" clears one counter, the next cycle counts from it;
    // unknown uids are not found, and a switch with no row counts nothing.
    [Fact]
    public void RunTimeLimitCounterResetAndUnknownIds()
    {
        using (var smtp = SimpleSmtpServer.Start(2525))
        using (var s = SqlitePlugins.Start())
        {
            string b = s.PaletteUid("PreventiveMaintenance_Base");
            s.Config(b, Config(Row("15", 5, 1)));
            // A second configuration of the same uid presets its counters. 3599999 ms is 1 ms
            // short of the one-hour limit.
            s.Config(b, Config(Row("15", 5, 1, ",'currentCycles':2,'currentHoursMs':3599999")));
            Assert.Equal("\"currentCycles\":2,\"totalHours\":1,\"currentHoursMs\":3599999", Counters(s, b, "15"));

            // Uid 16 has no row, so turning it on counts nothing and sends no mail.
            s.EdenSays("set 16 1");
            s.EdenSays("set 15 1");
            Thread.Sleep(200);
            s.EdenSays("set 15 0");
            // On and off adds a third cycle, still under 5. The 200 ms on time pushes 3599999 ms
            // past one hour, so these mails come from the run-time limit.
            Assert.True(LogicServer.Until(() => smtp.ReceivedEmailCount == 2));
            Assert.Equal(new[] { "a@home.test Service 15", "b@home.test Service 15" }, Mails(smtp));

            Assert.Equal("{\"cmd\":\"ok\"}", s.GetData(b, "res|cycles|15"));
            Assert.Equal("{\"cmd\":\"ok\"}", s.GetData(b, "res|hours|15"));
            s.EdenSays("set 15 1");
            // Both counters were cleared, so a single turn-on counts one cycle, and the switch is
            // still on, so no time has been counted yet.
            Assert.True(LogicServer.Until(() => Counters(s, b, "15") == "\"currentCycles\":1,\"totalHours\":1,\"currentHoursMs\":0"));

            Assert.Equal("{\"cmd\":\"record not found\"}", s.GetData(b, "res|cycles|16"));
            Assert.Equal("{\"cmd\":\"record not found\"}", s.GetData(b, "del|x|16"));
            Assert.Equal("{\"componentLogics\":[]}", s.GetData(b, "uid|16|x"));
            Thread.Sleep(500);
            // After half a second the count is still 2, so neither uid 16 nor the resets sent a
            // mail.
            Assert.Equal(2, smtp.ReceivedEmailCount);
        }
    }
}
