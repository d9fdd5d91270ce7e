using System;
using ILogicPlugin;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml;

namespace Logic.Components
{
    public class MessageLab: Component
    {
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
            string[] c = Regex.Split(newValue.ToString(), " ");
            // Rules are separated by carriage returns and their fields by single spaces. Only the
            // first field (the keyword, case-insensitive) and the third (the output number) are
            // read.
            string[] sign = Regex.Split(texts, "\r");
            foreach (string i in sign.ToList())
            {
                string[] x = Regex.Split(i.ToString(), " ");
                if (x[0].ToString().ToUpper() == c[0].ToString().ToUpper())
                {
                    short out1, out2;
                    // The incoming value's third field is parsed as a number, so text such as "01"
                    // is forwarded as "1". A rule or value without a numeric third field sends
                    // nothing.
                    if (x.Length > 2 && c.Length > 2 && Int16.TryParse(x[2], out out1) && Int16.TryParse(c[2], out out2))
                    {
                        Connector con = searchOutputByName("OUT" + out1);
                        if (con != null)
                            con.sendMessage(out2.ToString());
                    }
                    // Only the first matching rule fires.
                    break;
                }
            }
        }

        public override string updateInfo(string newInfo)
        {
            if (newInfo != null)
            {
                this.lastInfoReceived = newInfo;
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(newInfo);
                    foreach (XmlElement nodeList in doc.ChildNodes)
                    {
                        // The rules come from the root element's val attribute. A failed load
                        // leaves the previous rules in place.
                        texts = nodeList.GetAttribute("val");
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
            string[] a = Regex.Split(texts, "\r");
            foreach (string i in a)
            {
                int j = i.IndexOf(s);
                if (j != 0 || i.Length <= s.Length)
                    continue;
                // The text after the keyword must start with an output name such as "OUT2",
                // followed by the message word. Unlike updateValue, every matching rule sends.
                string k = i.Substring(s.Length + 1, i.Length - s.Length - 1);
                if (k.Length < 3 || k.Substring(0, 3) != "OUT")
                    continue;
                string[] z = Regex.Split(k, " ");
                Connector con2 = searchOutputByName(z[0]);
                if (con2 != null && z.Length > 1)
                    con2.sendMessage(z[1]);
            }
        }
    }
}
