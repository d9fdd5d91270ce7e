/*
 * Maps a slider held as an integer in thousandths to a float bus parameter, where 1000 in value is
 * 1.0 on the bus. Local changes arrive through updateValue or inChanged and are divided by 1000
 * before sending. Bus frames in parameterChanged and busChangeValue are multiplied by 1000 and
 * rounded. updateValue and busChangeValue ignore moves of 40 or less, while parameterChanged
 * reacts to any integer difference. busChangeValue queues its result with MessageManager, and
 * busChangeEvent writes the value to content and OUT1.
 */
using System;
using System.Linq;
using System.Xml;
using ILogicPlugin;
using eve;
using ILogicPlugin.Objects.Messages;

namespace Logic.Components.EVE
{
    class EVESlider: EVEParameter
    {

        public override string execute(string info = null)
        {

            
            outputs[0].setValue(value);

            return "";
        }

        public EVESlider()
        {
            this.sendToEditor=true;
           
        }

        public override int init(PlugIn p)
        {
           
            this.plugin=p;
            // 100 thousandths, which is 0.1 on the bus.
            this.value = 100 ;
            setComponentInitVar();
            this.name = "EVESlider";
            setOriginalUID();
            
            this.addOutput("0", "0", "int", "OUT1", "", null);


            return 1;
        }

        public override string setOriginalUID()
        {
            // Joins company, plugin name and component name with dots, so plugin and name must be
            // set first, as init does.
            string s = company + "." + plugin.name + "." + this.name;
            this.originalUID = s;
            return s;
            
        }

        public override void inChanged(object sender, PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = from.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + from.name);

            syvelinEdenFrame frame = new syvelinEdenFrame();
            frame.SetParameterID(((uint)parameterID));
            frame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
            // The unboxing cast needs value to hold an int, which every assignment in this class
            // gives it; for example, 250 goes out as 0.25f.
            frame.SetAsFloat(((int)value) / 1000.0f);

            oEve.SendParameterValue(frame);

            outputs[0].setValue(value);
        }




        public override void updateValue(object newVal)
        {
           int new_val = Convert.ToInt32(newVal);
                               
            // This is a dead band of 40: with value 500, inputs 460 to 540 are dropped, while 459
            // or 541 are stored and sent.
            if (new_val+40 < Convert.ToInt32(value) || new_val-40 > Convert.ToInt32(value) )
            {
                value = new_val;
                float thousandths = (float)Convert.ToDouble(value);
                float busValue = thousandths / 1000;

                oEve.SendParameterValue((uint)parameterID, busValue);

                this.outputs[0].setValue(value);

            }
        }

        public override void updateValue(object newValue, Component comp = null, long msDelay = 0)
        {

            // This overload forwards to the base class, so neither the dead band nor the bus send
            // above applies to its callers.
            base.updateValue(newValue, comp, msDelay);
        }


        public override int parameterChanged(syvelinEdenFrame frame)
        {
            float recValue = frame.GetAsFloat()*1000;
            // Convert.ToInt32 rounds instead of truncating, so 0.4996 arrives as about 499.6 and
            // is stored as 500.
            int newValue = Convert.ToInt32(recValue);
            
            if (newValue != (int)value)
            {
                value = newValue;


                this.outputs[0].setValue(value);
                return 1;
            }
            else return 0;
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

            if (newValue + 40 < Convert.ToInt32(value) || newValue - 40 > Convert.ToInt32(value))
            {
                value = newValue;

                MessageManager.add(null, this, value);
            }
        }


        public override void busChangeEvent(object newValue)
        {
            int new_val = Convert.ToInt32(newValue);


            value = new_val;
            content = value.ToString();

            outputs[0].setValue(value);
            
        }

    }
}
