/*
 * Bridges one byte-sized bus parameter and the logic graph through the shared value field.
 * updateValue sends a local value to the bus and writes OUT1. parameterChanged and busChangeEvent
 * apply a value from the bus to content and OUT1. busChangeValue stores the frame's byte and hands
 * it to MessageManager.add instead of writing OUT1. inChanged sends value to the bus as text, and
 * specific saves it as an XML attribute.
 */
using System;
using System.Linq;
using System.Xml;
using ILogicPlugin;
using eve;
using ILogicPlugin.Objects.Messages;

namespace Logic.Components.EVE
{
    class EVEByte: EVEParameter
    {

        /// <summary>
        /// Copies IN1 into OUT1 only; nothing reaches the bus until inChanged or updateValue runs.
        /// </summary>
        public override string execute(string info = null)
        {

            // IN1 holds a bool: value takes its text.
            value = inputs[0].getValue().ToString();
            outputs[0].setValue(value);

            return "";
        }

        public EVEByte()
        {
            this.sendToEditor=true;

        }

        public override int init(PlugIn p)
        {
           
            this.plugin=p;
            this.value = 0;
            setComponentInitVar();
            this.name = "EVEByte";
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

            // The frame carries value's current text, not the event's connector value, so it
            // repeats whatever execute or a bus update stored last.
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

            // Convert.ToByte throws for numbers outside 0..255 or for non-numeric text. For
            // example, "300" raises OverflowException after value was already replaced but before
            // OUT1 and content change.
            oEve.SendParameterValue((uint)parameterID, Convert.ToByte(value));
            this.outputs[0].setValue(value);

            this.content = value.ToString();

        }


        public override int parameterChanged(syvelinEdenFrame frame)
        {
           // The cast keeps only the char's low 8 bits, so a char of 0x0141 becomes 0x41, which is
           // 65.
           byte new_val = (byte) frame.GetAsChar();
                                                                                                                            
            value = new_val;


                // There is no comparison with the old value: every frame rewrites content and OUT1
                // and returns 1.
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
            value = (byte)frame.GetAsChar();

            MessageManager.add(null, this, value);
        }


        public override void busChangeEvent(object newValue)
        {
            byte new_val = Convert.ToByte(newValue);


            value = new_val;
            content = value.ToString();

            outputs[0].setValue(value);
            
        }

    }
}
