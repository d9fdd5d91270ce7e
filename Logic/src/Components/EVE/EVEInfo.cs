/*
 * Bus parameter component holding a text value. A bus value frame reaches busChangeValue, which
 * stores the text and queues it to MessageManager. The queue's thread calls busChangeEvent, which
 * uppercases the text and writes it to OUT1. A bus response reaches parameterChanged, which writes
 * OUT1 without uppercasing. Editor configuration goes through updateInfo into updateValue, which
 * sends to the bus. Any change on IN1 sends the current value to the bus.
 */
using System;
using System.Linq;
using System.Xml;

using ILogicPlugin.Objects.Messages;

using eve;

namespace Logic.Components.EVE
{
    class EVEInfo : EVEParameter
    {
        public EVEInfo()
        {
            // Because of this, EVEBase calls updateClient after each bus response, since
            // parameterChanged always returns 1.
            sendToEditor = true;
        }

        public override string execute(string info = null)
        {
            // Takes IN1's text: a bool input holding false gives "False".
            value = inputs[0].getValue().ToString();
            outputs[0].setValue(value);
            return "";
        }

        double valueNumber = 0;

        /// <summary>
        /// Does not call base.init. The name is set before setOriginalUID, which gives "EVE
        /// Plugin.EVEInfo". OUT2 is typed int and keeps its starting 0 here.
        /// </summary>
        public override int init(ILogicPlugin.PlugIn p)
        {
            plugin = p;
            value = "";
            
            setComponentInitVar();
            name = "EVEInfo";
            setOriginalUID();
            addInput("0", "0", "bool", "IN1");
            addOutput("0", "0", "string", "OUT1");
            addOutput("0", "0", "int", "OUT2");
            
            return 1;
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector cn = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component cmp = cn.component;
            Console.WriteLine("COMPONENT inChanged: " + cmp.uid + " " + cn.name);
            // IN1 only triggers the send. The frame carries this component's current value, not
            // IN1's value.
            syvelinEdenFrame oFrame = new syvelinEdenFrame();
            oFrame.SetParameterID((uint)parameterID);
            oFrame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            oFrame.SetAsString(value.ToString());

            oEve.SendParameterValue(oFrame);

            outputs[0].setValue(value);
        }

        public override String updateInfo(String info)
        {

            XmlDocument xmlLogic = new XmlDocument();
            xmlLogic.XmlResolver = null;
            try
            {
                xmlLogic.LoadXml(info);

                // From the document node, "*" matches only the root element, so one val attribute
                // is read. A missing attribute gives "".
                foreach (XmlElement element in xmlLogic.SelectNodes("*"))
                {
                    String val = element.GetAttribute("val");
                    updateValue(val);
                }
            }
            catch (Exception e)
            {
                // A parse error is only printed, and "" is returned either way.
                Console.Write(e.Message);
            }

            return "";
        }
        public override int parameterChanged(syvelinEdenFrame frame)
        {
            var text = frame.GetAsString();

            // With "21.5", value and OUT1 get "21.5" while lastInfoReceived gets "21,5". AddToXML
            // saves the latter as containedInfo.
            value = text;
            try
            {
                text = text.Replace(".", ",");

                lastInfoReceived = text;
                outputs[0].setValue(value);
            }
            catch (Exception e)
            {
                Console.WriteLine("----------------");
                Console.WriteLine(parameterID + " " + parameterName + " " + value + "\n");
                Console.WriteLine("");
                Console.WriteLine(e.Message);
                Console.WriteLine("----------------");
            }
            
            return 1;
        }

        public override void specific(XmlDocument xmlLogic, XmlNode comp)
        {
            // Because of this "type" attribute, AddToXML removes TYPE.
            XmlAttribute attrValue = xmlLogic.CreateAttribute("type");
            attrValue.Value = "info";
            comp.Attributes.Append(attrValue);
            attrValue = xmlLogic.CreateAttribute("info");
            attrValue.Value = value.ToString();
            comp.Attributes.Append(attrValue);
        }

        /// <summary>
        /// Overrides the one-argument form, so Component.updateValue's requester path also lands
        /// here. oEve must already be set by EVEBase.
        /// </summary>
        public override void updateValue(object newValue)
        {
            value = newValue.ToString();
            oEve.SendParameterValue((uint)parameterID,value.ToString());
            outputs[0].setValue(value);
            content = value.ToString();
        }

        public override void busChangeValue(object newVal)
        {
            syvelinEdenFrame frame = (syvelinEdenFrame)newVal;
            String text = frame.GetAsString();

            value = text;
            
            // value changes at once, but content and OUT1 change later on the MessageManager
            // thread.
            MessageManager.add(null, this, text);
        }
        
        public override void busChangeEvent(object newValue)
        {
            // Text "on" becomes "ON" in value, content and OUT1, replacing the unchanged text that
            // busChangeValue stored.
            String text = newValue.ToString().ToUpper();
            value = text;
            content = value.ToString();
            outputs[0].setValue(value);
        }

    }
}
