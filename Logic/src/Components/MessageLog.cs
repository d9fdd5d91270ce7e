/*
 * Rolling text log. Each incoming message is prefixed with the local time and placed on top, and
 * the text is kept to at most 800 characters. updateValue replaces the whole log text, for example
 * from updateInfo XML, and specific exports it as the info attribute. The client is notified after
 * every new message and after any replacement that changes the text.
 */
using ILogicPlugin;
using System;

namespace Logic.Components
{
    public class MessageLog : Component
    {

        public override string execute(string info = null)
        {
            // Stores the input only in value; the log text is not changed here.
            value = inputs[0].getValue();
            return "";
        }

        public override int init(PlugIn p)
        {
            originalUID = "MessageLog";
            name = "MessageLog";
            company = "RENDAVO";
            version = "1.0";
            data = "08/01/2013";
            return base.init(p);
        }

        public override void inChanged(object sender, PropertyChangeEventArgs ca)
        {
            Connector myCon = (Connector)sender;
            Component comp = myCon.component;
            Console.WriteLine("COMPONENT Log inChanged: " + comp.uid + " " + myCon.name);
            execute();
        }

        public override int start()
        {
            Console.WriteLine("Log Start");
            return 0;
        }

        public override void testFunction()
        {
            Console.WriteLine("mega bomb ----------------------------------------");
        }

        private String logMessages = "";
        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // Skips updateClient when the text is unchanged; comp and msDelay are ignored.
            if (logMessages!= newValue.ToString())
            {
                logMessages = newValue.ToString();
                updateClient();
            }
        }

        public override string updateInfo(string info)
        {
            System.Xml.XmlDocument xmlLogic = new System.Xml.XmlDocument();
            try
            {
                xmlLogic.LoadXml(info);
                foreach (System.Xml.XmlElement comp1 in xmlLogic.ChildNodes)
                {
                    updateValue(comp1.GetAttribute("val"));
                }
            }
            catch (Exception ex) { Console.Write(ex.Message); }
            return "";
        }

        public override int stop()
        {
            return 0;
        }

        public override void specific(System.Xml.XmlDocument xmlLogic, System.Xml.XmlNode comp1)
        {
            System.Xml.XmlAttribute aInfo = xmlLogic.CreateAttribute("info");
            aInfo.Value = logMessages;
            comp1.Attributes.Append(aInfo);
            base.specific(xmlLogic, comp1);
        }

        public override void newMessage(string s, Connector con, long msDelay = 0)
        {
            value = s;
            // Newest entry first. DateTime.Now is formatted with the current culture.
            logMessages= "[" + DateTime.Now + "] " + value + "\n" + logMessages; 
            if (logMessages.Length > 800)
                logMessages = logMessages.Substring(0, 800);
            updateClient();
        }
    }
}
