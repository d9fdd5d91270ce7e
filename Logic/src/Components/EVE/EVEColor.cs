/*
 * Carries a 32-bit colour parameter between the bus and the graph through one output, OUT1, with
 * no inputs. updateInfo parses editor XML and passes the val attribute to updateValue, which sends
 * the value to the bus as a uint and writes OUT1 and content. parameterChanged applies a bus frame
 * only when its text differs from the current value, and then echoes it back through updateValue.
 * busChangeEvent writes a given value straight to OUT1.
 */
using System;
using System.Timers;
using System.Xml;
using ILogicPlugin;
using ILogicPlugin.Objects.Messages;
using eve;

namespace Logic.Components.EVE
{
    class EVEColor : EVEParameter
    {


        public override string execute(string info = null)
        {
           
            return "";
        }

        public EVEColor()
        {
            this.sendToEditor = true;
        }

        public override int init(PlugIn p)
        {
           
            this.plugin = p;
            // value starts as the bool false, whose text "False" matches no uint, so the first
            // frame in parameterChanged counts as a change unless updateValue ran earlier.
            this.value = false;
            setComponentInitVar();
            this.name = "EVEColor";
            setOriginalUID();
            this.addOutput("0", "0", "", "OUT1", "", null);
            return 1;
        }

        public override void inChanged(object sender, PropertyChangeEventArgs ca)
        {
        }

        public override string updateInfo(string info)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {

                doc.LoadXml(info);

                // SelectNodes("*") on the document yields just the root element. If that element
                // has no val attribute, Convert.ToUInt32 in updateValue throws FormatException,
                // which the catch logs.
                foreach (System.Xml.XmlElement el in doc.SelectNodes("*"))
                {
                    string strval = el.GetAttribute("val");

                    this.updateValue(strval);
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            return "";
        }

        public override void updateValue(object newValue)
        {
            value = newValue;
            // Text is parsed as decimal, so "16711680" works while hex such as "FF0000" throws
            // FormatException.
            oEve.SendParameterValue((uint)parameterID, Convert.ToUInt32(value));
            this.outputs[0].setValue(value);
            this.content = value.ToString();
          

        }



        //EVENT--EDEN
        public override int parameterChanged(syvelinEdenFrame frame)
        {
            uint new_val = frame.GetAsUInt();
            Console.WriteLine("Color: "+new_val.ToString("X8"));
            // Comparing text lets a stored string match a numeric frame; for example, "255" from
            // updateInfo equals frame value 255, so nothing is resent.
            if (value.ToString() != new_val.ToString())
            {
                value = new_val;
                Console.WriteLine("Color " + uid + " " + name + " now: " + new_val.ToString("X8"));
                this.content = value.ToString();
                this.outputs[0].setValue(value);
                updateValue(value);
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


        /// <summary>
        /// newVal must be a syvelinEdenFrame. The value is queued through MessageManager instead of
        /// being pushed to OUT1 here.
        /// </summary>
        public override void busChangeValue(object newVal)
        {
            syvelinEdenFrame frame = (syvelinEdenFrame)newVal;
            value = frame.GetAsUInt();

            MessageManager.add(null, this, value);

        }


        public override void busChangeEvent(object newValue)
        {
            uint new_val = Convert.ToUInt32(newValue);


            value = new_val;
            content = value.ToString();

            this.outputs[0].setValue(value);

        }




    }
}
