/*
 * Output-only component holding one reading. Readings arrive through updateInfo, either as XML
 * with val attributes or as plain text, and updateValue parses them. A text starting with
 * TEMPERATURE that has at least three words sets a 16-bit integer, and a single word replaces
 * value on a case-insensitive change. Each accepted reading is set on the output, sent as a
 * message and announced with sendChange, while execute and newMessage do nothing.
 */
using ILogicPlugin;
using System;

namespace Logic.Components
{
    public class Thermometer : Component
    {

        public override string execute(string info = null)
        {
            return "";
        }

        public override int init(PlugIn p)
        {
            originalUID = "Thermometer";
            name = "Thermometer";
            company = "RENDAVO";
            version = "1.0";
            data = "02/01/2013";
            addOutput("0", "0", "float", "", "OUT1");
            return base.init(p);
        }

        public override void inChanged(object sender, PropertyChangeEventArgs ca)
        {
            Connector myCon = (Connector)sender;
            Component comp = myCon.component;
            Console.WriteLine("COMPONENT Switch inChanged: " + comp.uid + " " + myCon.name);
            execute();
        }

        public override int start()
        {
            Console.WriteLine("Thermometer Start");
            return 0;
        }

        public override void testFunction()
        {
            Console.WriteLine("mega bomb ----------------------------------------");
        }

        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            String[] words = System.Text.RegularExpressions.Regex.Split(newValue.ToString(), " ");
            // Two-word texts match neither branch, so "TEMPERATURE 21" is ignored while
            // "temperature room 21" sets 21. A non-integer third word such as 21.5 makes
            // Convert.ToInt16 throw.
            if (words.Length > 1)
            {
                if (words[0].ToUpper() == "TEMPERATURE" && words.Length > 2)
                {
                    value = Convert.ToInt16(words[2]);
                    outputs[0].setValue(value);
                    outputs[0].sendMessage(value.ToString());
                    sendChange("Change");
                }
            }
            else
            {
                Console.WriteLine(name + " " + newValue + " " + value.ToString());
                String s = newValue.ToString().ToUpper();
                // Case-insensitive, so "ok" after "OK" is no change; a new word is stored exactly
                // as given.
                if (s != value.ToString().ToUpper())
                {
                    value = newValue;
                    outputs[0].setValue(value);
                    outputs[0].sendMessage(newValue.ToString());
                    sendChange("Change");
                    
                }
            }
            
        }

        public override string updateInfo(string info)
        {
            // The literal text "null" means no reading.
            if (info == "null")
                return "";
            System.Xml.XmlDocument xmlLogic = new System.Xml.XmlDocument();
            try
            {
                // Empty info makes Substring throw, and like XML errors that is only logged to the
                // console.
                if (info.Substring(0, 1) == "<")
                {
                    xmlLogic.LoadXml(info);
                    foreach (System.Xml.XmlElement comp1 in xmlLogic.ChildNodes)
                    {
                        updateValue(comp1.GetAttribute("val"));
                    }
                }
                else
                {
                    updateValue(info);
                }
            }
            catch (Exception ex) { Console.Write("Thermometer updateInfo:"+ex.Message); }
            return "";
        }

        public override int stop()
        {
            return 0;
        }

        public override void newMessage(string s, Connector con, long msDelay = 0)
        {
        }

        public override void specific(System.Xml.XmlDocument xmlLogic, System.Xml.XmlNode comp1)
        {
            System.Xml.XmlAttribute aInfo = xmlLogic.CreateAttribute("info");
            aInfo.Value = value.ToString();
            comp1.Attributes.Append(aInfo);
            base.specific(xmlLogic, comp1);
        }
    }
}
