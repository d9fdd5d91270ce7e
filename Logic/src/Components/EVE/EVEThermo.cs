/*
 * Links a float bus parameter to an integer in thousandths in the graph, with one bool input and
 * outputs OUT1 and OUT2. updateValue divides by 1000 before SendParameterValue and writes OUT1.
 * parameterChanged and busChangeValue multiply incoming floats by 1000 and round, without
 * comparing to the previous value. execute and inChanged work with text instead: execute copies
 * IN1's text into value, and inChanged sends value as a string frame.
 */
using System;
using System.Linq;
using System.Xml;
using ILogicPlugin;
using eve;
using ILogicPlugin.Objects.Messages;

namespace Logic.Components.EVE
{
    class EVEThermo: EVEParameter
    {

        public override string execute(string info = null)
        {

            // IN1 holds a bool: value takes its text.
            value = inputs[0].getValue().ToString();
            outputs[0].setValue(value);

            return "";
        }

        public EVEThermo()
        {
            this.sendToEditor=true;

        }

        public override int init(PlugIn p)
        {
           
            this.plugin=p;
            // value is text until a numeric update replaces it with an int.
            this.value="";
            setComponentInitVar();
            this.name = "EVEThermo";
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
            // Sent as text, such as "21500" after a numeric update or "True" after execute copied
            // IN1.
            frame.SetAsString(value.ToString());

            oEve.SendParameterValue(frame);

            outputs[0].setValue(value);
        }

        public override void updateValue(object newVal)
        {
            // There is no dead band, so every call sends: 21500 goes to the bus as 21.5f.
            // Non-numeric text throws before value changes.
            int new_val = Convert.ToInt32(newVal);
            

                value = new_val;
                float thousandths = (float)Convert.ToDouble(value);
                float busValue = thousandths / 1000;
                oEve.SendParameterValue((uint)parameterID, busValue);

                this.outputs[0].setValue(value);
           
        }

        public override int parameterChanged(syvelinEdenFrame frame)
        {
            float recValue = frame.GetAsFloat()*1000;
            // Every frame is applied and returns 1, even when unchanged; 21.5f is stored as 21500.
            int newValue = Convert.ToInt32(recValue);
                value = newValue;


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
            float recValue = frame.GetAsFloat() * 1000;
            int newValue = Convert.ToInt32(recValue);

            // Stored and queued through MessageManager.add on every frame, with no band check.
            value = newValue;

            MessageManager.add(null, this, value);

        }


        public override void busChangeEvent(object newValue)
        {
            int new_val = Convert.ToInt32(newValue);

            // content is refreshed here only, not in parameterChanged or updateValue.
            value = new_val;
            content = value.ToString();

            outputs[0].setValue(value);
            
        }

    }
}
