/*
 * Routes messages to named outputs according to rule lines held in texts, which updateInfo loads
 * from the "val" attribute of the XML it receives. Both routing paths split texts on '\r' into
 * rules and split each rule on spaces. updateValue matches the first word case-insensitively and
 * stops at the first match, while newMessage matches by prefix, case-sensitively, and fires every
 * matching rule. Until updateInfo has loaded rules, neither path sends anything.
 */
using System;
using ILogicPlugin;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml;

namespace Logic.Components
{
    public class MessageLab: Component
    {
        /// <summary>
        /// Rule lines separated by '\r'; they are replaced as a whole on each successful
        /// updateInfo.
        /// </summary>
        string texts = "";

        ~MessageLab()
        {
        }

        public override int init(PlugIn p)
        {
            this.originalUID = "MessageLab";
            this.name = "MessageLab";
            this.company = "RENDAVO";
            this.version = "1.0";
            this.data = "22/12/2012";
            return base.init(p);
        }

        public override int start() 
        {
            Console.WriteLine("MessageLab Start");
            return 0;
        }

        public override void updateValue(Object newValue, Component comp, long msDelay = 0)
        {
            string[] fields = Regex.Split(newValue.ToString(), " ");
            string[] rules = Regex.Split(texts, "\r");
            foreach (string rule in rules.ToList())
            {
                string[] ruleFields = Regex.Split(rule, " ");
                // Regex.Split always returns at least one element, so index 0 is safe. Example:
                // rule "alarm x 2" and value "ALARM y 07" send "7" to OUT2.
                if (ruleFields[0].ToUpper() == fields[0].ToUpper())
                {
                    short outputNumber, messageNumber;
                    // The incoming value's third field is parsed as a number, so text such as "01"
                    // is forwarded as "1". A rule or value without a numeric third field sends
                    // nothing.
                    if (ruleFields.Length > 2 && fields.Length > 2 && Int16.TryParse(ruleFields[2], out outputNumber) && Int16.TryParse(fields[2], out messageNumber))
                    {
                        Connector con = searchOutputByName("OUT" + outputNumber);
                        if (con != null)
                            con.sendMessage(messageNumber.ToString());
                    }
                    // Only the first rule whose first word matches is used, even when it sends
                    // nothing.
                    break;
                }
            }
        }

        public override string updateInfo(string newInfo)
        {
            if (newInfo != null)
            {
                // This is recorded before parsing, so it is kept even when the XML is invalid.
                this.lastInfoReceived = newInfo;
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(newInfo);
                    foreach (XmlElement element in doc.ChildNodes)
                    {
                        // If several top-level elements appear, the last one's "val" wins; on a
                        // parse error, the old rules stay.
                        texts = element.GetAttribute("val");
                    }
                }
                catch (Exception ex)
                {
                    Console.Write(ex.Message);
                }
            }

            return "";
        }

        public override void newMessage(string s, Connector con, long msDelay = 0)
        {
            string[] rules = Regex.Split(texts, "\r");
            foreach (string rule in rules)
            {
                int keywordIndex = rule.IndexOf(s);
                // Only rules that start with s and are longer than it qualify.
                if (keywordIndex != 0 || rule.Length <= s.Length)
                    continue;
                // Skips s and the one separator after it. Example: s "door" and rule "door OUT3
                // open" give "OUT3 open", which sends "open" to OUT3.
                string rest = rule.Substring(s.Length + 1, rule.Length - s.Length - 1);
                if (rest.Length < 3 || rest.Substring(0, 3) != "OUT")
                    continue;
                string[] fields = Regex.Split(rest, " ");
                Connector output = searchOutputByName(fields[0]);
                if (output != null && fields.Length > 1)
                    output.sendMessage(fields[1]);
            }
        }
    }
}
