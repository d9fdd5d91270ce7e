/*
 * Links one byte-valued bus parameter to the graph, keeping its state in the inherited value
 * field. Outbound, updateValue converts value to a byte for SendParameterValue, and inChanged
 * sends it as a text frame. Inbound, parameterChanged and busChangeEvent take a byte into content
 * and OUT1, while busChangeValue stores the byte and gives it to MessageManager.add. specific
 * records value as an XML attribute.
 */
using System;
using System.Linq;
using System.Xml;
using ILogicPlugin;
using eve;
using ILogicPlugin.Objects.Messages;

namespace Logic.Components.EVE
{
    class EVEThermoChronoWeek: EVEParameter
    {
        private double valueNumber = 0;

        public override string execute(string info = null)
        {

            // IN1 holds a bool: value takes its text.
            value = inputs[0].getValue().ToString();
            outputs[0].setValue(value);

            return "";
        }

        public EVEThermoChronoWeek()
        {
            this.sendToEditor=true;

        }

        public override int init(PlugIn p)
        {
           
            this.plugin=p;
            // value begins as text and becomes a byte only once a bus value arrives.
            this.value="";
            setComponentInitVar();
            this.name = "EVEThermoCronoWeek";
            setOriginalUID();
            this.addInput("0","0", "bool", "IN1", "",null);
            this.addOutput("0", "0", "string", "OUT1", "", null);
            this.addOutput("0", "0", "int", "OUT2", "", null);


            return 1;
        }

        public override void inChanged(object sender, PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = from.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + from.name);

            syvelinEdenFrame frame = new syvelinEdenFrame();
            frame.SetParameterID(((uint)parameterID));
            frame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            frame.SetAsString(value.ToString());

            oEve.SendParameterValue(frame);

            outputs[0].setValue(value);
        }

        

        public override void updateValue(object newValue)
        {
            value = newValue;

            // A value outside 0..255, such as 256, makes Convert.ToByte throw OverflowException
            // after value was replaced but before OUT1 is written.
            oEve.SendParameterValue((uint)parameterID, Convert.ToByte(value));
            this.outputs[0].setValue(value);

            this.content = value.ToString();

            
        }

        public override int parameterChanged(syvelinEdenFrame frame)
        {
            // Casting the char to byte drops its high 8 bits, so 0x0120 is stored as 0x20, which
            // is 32.
            byte new_val = (byte)frame.GetAsChar();
            
                // Applied unconditionally; the method returns 1 for every frame.
                value = new_val;


                this.content = value.ToString();
                this.outputs[0].setValue(value);
                return 1;
        }

        public override void specific(XmlDocument xmlLogic, XmlNode comp)
        {

            XmlAttribute attrs = xmlLogic.CreateAttribute("type");
            attrs.Value = "Info";
            comp.Attributes.Append(attrs);

            attrs = xmlLogic.CreateAttribute("value");
            attrs.Value = value.ToString();
            comp.Attributes.Append(attrs);
            
        }


        public override void busChangeValue(object newVal)
        {
            syvelinEdenFrame frame = (syvelinEdenFrame)newVal;
            // Only value is updated here; content and OUT1 are left untouched.
            value = (byte)frame.GetAsChar();

            MessageManager.add(null, this, value);
        }


        public override void busChangeEvent(object newValue)
        {
            // Convert.ToByte parses numeric text as decimal, so "12" becomes 12, and values beyond
            // 255 throw.
            byte new_val = Convert.ToByte(newValue);
            

            value = new_val;
            content = value.ToString();

            outputs[0].setValue(value);
            
        }


      


    }
}
