/*
 * Parameter components that keep one value in step between logic connectors and a remote parameter
 * reached through oEve, plus a base class for components that depend on the EVE Base component.
 * Each parameter component sends its value, either as a syvelinEdenFrame or as a typed value,
 * keyed by parameterID. Each one also applies received frames in parameterChanged. There is a
 * second, split path as well: busChangeValue decodes a frame and hands the result to
 * MessageManager.add, while busChangeEvent applies a plain value to value, content and the first
 * output. specific writes the current value into the component's XML element. EVESuperBase finds
 * the EVE Base after configuration load and then calls EVEConnected, either at once or from the
 * EVEReady event.
 */
using ILogicPlugin;
using ILogicPlugin.Objects.Messages;
using Logic.Components;
using Logic.Components.EVE;
using System;
using System.Xml;

namespace Logic.Components.EVE
{
    /// <summary>
    /// Two-state parameter carried as a single byte, 0 for off and any other byte for on. value
    /// holds either a bool (init, inChanged) or the text TRUE/FALSE (the other paths), depending on
    /// which path last set it.
    /// </summary>
    class EVESwitch : EVEParameter {

        public EVESwitch()
        {
            sendToEditor = true;
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            plugin = p;
            value = false;
            setComponentInitVar();
            name = "EVESwitch";
            // Must follow the assignments of plugin and name, because the UID is built from
            // company, plugin name and name, ending in ".EVESwitch" here.
            setOriginalUID();
            addInput("0", "0", "", "IN1");
            addOutput("0", "0", "", "OUT1");
            return 1;
        }

        public override string setOriginalUID()
        {
            string myUID = company + "." + plugin.name + "." + name;
            originalUID = myUID;
            return myUID;
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector myCon = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = myCon.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + myCon.name);
            // The first input must deliver a boxed bool, because it is cast directly. The same
            // state goes out as byte 1 or 0 with the frame's scope set to all, and is then
            // mirrored to the first output.
            value = (bool)inputs[0].getValue();
            eve.syvelinEdenFrame frame = new eve.syvelinEdenFrame();
            frame.SetParameterID((uint)parameterID);
            frame.SetFrameScope((byte)eve.syvelinEFrameScope.syvelinFrameScope_All);
            frame.SetAsUChar((bool)value ? ((byte)1) : ((byte)0));
            oEve.SendParameterValue(frame);
            outputs[0].setValue(value);
        }

        public override void updateValue(object newValue)
        {
            // Any text whose upper case is TRUE sends byte 1, and every other value, such as "yes"
            // or "1", sends 0. value keeps the upper-cased text, so "true" is stored as "TRUE".
            value = newValue.ToString().ToUpper();
            if (value.ToString() == "TRUE")
                oEve.SendParameterValue((uint)parameterID, ((byte)1));
            else
                oEve.SendParameterValue((uint)parameterID, ((byte)0));
            outputs[0].setValue(value);
            content = value.ToString();
        }

        public override int parameterChanged(eve.syvelinEdenFrame frame)
        {
            // The received byte is compared as text, so only 0 maps to FALSE and 1, 2 or 255 all
            // become TRUE. Nothing is sent back, and the method always reports 1.
            String recValue = frame.GetAsUChar().ToString().ToUpper();
            if (recValue == "0")
                recValue = "FALSE";
            else
                recValue = "TRUE";
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
            return 1;
        }

        public override void specific(XmlDocument xmlLogic, XmlNode comp1)
        {
            // Adds subType and state before the base adds its own attributes. state shows value as
            // stored, for example "False" for a bool or "TRUE" for text.
            XmlAttribute aSubType = xmlLogic.CreateAttribute("subType");
            aSubType.Value = "Switch";
            comp1.Attributes.Append(aSubType);
            XmlAttribute aVal = xmlLogic.CreateAttribute("state");
            aVal.Value = value.ToString();
            comp1.Attributes.Append(aVal);
            base.specific(xmlLogic, comp1);
        }

        public override void busChangeValue(object newValue)
        {
            eve.syvelinEdenFrame frame = (eve.syvelinEdenFrame)newValue;
            // Decodes the frame the same way as parameterChanged but leaves value untouched. The
            // resulting TRUE/FALSE text is passed to MessageManager.add together with this
            // component.
            string recValue = frame.GetAsUChar().ToString().ToUpper();
            if (recValue == "0")
                recValue = "FALSE";
            else
                recValue = "TRUE";
            MessageManager.add(null, this, recValue);
        }

        public override void busChangeEvent(object newValue)
        {
            // Applies any value as upper-cased text without sending anything to the bus.
            String recValue = newValue.ToString().ToUpper();
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
        }
    }

    /// <summary>
    /// Byte-valued parameter whose input is ignored because inChanged is empty. Values arrive
    /// through updateInfo, updateValue or frames and are written only to the first of its two
    /// outputs.
    /// </summary>
    class EVEShutter : EVEParameter
    {

        public EVEShutter()
        {
            sendToEditor = true;
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            plugin = p;
            // Stays an empty string until the first update, so specific exports an empty info
            // attribute before then.
            value = "";
            setComponentInitVar();
            name = "EVEShutter";
            setOriginalUID();
            addInput("0", "0", "bool", "IN1");
            addOutput("0", "0", "string", "OUT1");
            addOutput("0", "0", "int", "OUT2");
            
            return 1;
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
        }

        public override string updateInfo(string info)
        {
            XmlDocument xmlLogic = new XmlDocument();
            try
            {
                // SelectNodes("*") on the document yields its root element, whose val attribute
                // goes to updateValue. Malformed XML, or a val that Convert.ToByte rejects (empty,
                // non-numeric, above 255), only writes the exception message to the console.
                xmlLogic.LoadXml(info);
                foreach (XmlElement comp1 in xmlLogic.SelectNodes("*"))
                {
                    updateValue(comp1.GetAttribute("val"));
                }
            }
            catch (Exception ex) { Console.Write(ex.Message); }
            return "";
        }


        public override void updateValue(object newValue)
        {
            value = newValue;
            // Convert.ToByte accepts 0 to 255, so "40" sends byte 40, while "300" throws
            // OverflowException before the output and content are updated.
            oEve.SendParameterValue((uint)parameterID, Convert.ToByte(value));
            outputs[0].setValue(value);
            content = value.ToString();
        }

        public override int parameterChanged(eve.syvelinEdenFrame frame)
        {
            byte recValue = (byte)frame.GetAsChar();
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
            return 1;
        }

        /// <summary>
        /// Writes only the type and info attributes and, unlike EVESwitch, does not call
        /// base.specific.
        /// </summary>
        public override void specific(XmlDocument xmlLogic, XmlNode comp1)
        {
            XmlAttribute aType = xmlLogic.CreateAttribute("type");
            aType.Value = "info";
            comp1.Attributes.Append(aType);
            XmlAttribute aVal = xmlLogic.CreateAttribute("info");
            aVal.Value = value.ToString();
            comp1.Attributes.Append(aVal);
        }

        public override void busChangeValue(object newVal)
        {
            eve.syvelinEdenFrame frame = (eve.syvelinEdenFrame)newVal;
            // Unlike EVESwitch, value is updated here before the byte is handed to
            // MessageManager.add.
            value = (byte)frame.GetAsChar();
            MessageManager.add(null, this, value);
        }

        public override void busChangeEvent(object newValue)
        {
            byte recValue = Convert.ToByte(newValue);
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
        }

    }

    /// <summary>
    /// Integer parameter kept in thousandths: the bus carries value/1000 as a float, so 100
    /// corresponds to 0.1. It has no input, so execute and inChanged only push or send the stored
    /// value.
    /// </summary>
    class EVETuner : EVEParameter
    {

        public EVETuner()
        {
            sendToEditor = true;
        }

        public override string execute(string info = null)
        {
            outputs[0].setValue(value);
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            plugin = p;
            value = 100;
            setComponentInitVar();
            name = "EVETuner";
            setOriginalUID();
            addOutput("0", "0", "int", "OUT1");
            return 1;
        }

        public override string setOriginalUID()
        {
            string myUID = company + "." + plugin.name + "." + name;
            originalUID = myUID;
            return myUID;
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector myCon = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = myCon.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + myCon.name);
            eve.syvelinEdenFrame frame = new eve.syvelinEdenFrame();
            frame.SetParameterID((uint)parameterID);
            frame.SetFrameScope((byte)eve.syvelinEFrameScope.syvelinFrameScope_All);
            // value must be a boxed int for this cast. For example, 250 becomes 0.25f after the
            // float division.
            frame.SetAsFloat((float)(int)value / 1000);
            oEve.SendParameterValue(frame);
            outputs[0].setValue(value);
        }

        public override void updateValue(object newVal)
        {
            int newValue = Convert.ToInt32(newVal);
            // A 40-unit dead band: with value 100, an input of 141 or 59 is applied, but 140 or 60
            // is ignored, and nothing is sent or output.
            if ((newValue+40<Convert.ToInt32(value)) || (newValue-40>Convert.ToInt32(value)))
            {
                value = newValue;
                float thousandths = (float)Convert.ToDouble(value);
                // For example, 141 is sent as 0.141f.
                float busValue = thousandths / 1000;
                oEve.SendParameterValue((uint)parameterID, busValue);
                outputs[0].setValue(value);
            }
        }

        public override int parameterChanged(eve.syvelinEdenFrame frame)
        {
            // There is no dead band here, so any difference after rounding counts. Convert.ToInt32
            // rounds to the nearest value with ties to even, so 0.1234 becomes 123.4 and then 123.
            // Returns 1 on a change and 0 otherwise, and content is left unchanged.
            float recValue = frame.GetAsFloat()*1000;
            int newValue = Convert.ToInt32(recValue);
            if (newValue != (int)value)
            {
                value = newValue;
                outputs[0].setValue(value);
                return 1;
            }
            else
                return 0;
        }

        public override void specific(XmlDocument xmlLogic, XmlNode comp1)
        {
            XmlAttribute aType = xmlLogic.CreateAttribute("type");
            aType.Value = "Info";
            comp1.Attributes.Append(aType);
            XmlAttribute aVal = xmlLogic.CreateAttribute("value");
            aVal.Value = value.ToString();
            comp1.Attributes.Append(aVal);
        }

        public override void busChangeValue(object newVal)
        {
            eve.syvelinEdenFrame frame = (eve.syvelinEdenFrame)newVal;
            float recValue = frame.GetAsFloat()*1000;
            int newValue = Convert.ToInt32(recValue);
            // Uses the same 40-unit band as updateValue. A frame inside the band is dropped
            // entirely, and one outside it updates value before being handed on.
            if ((newValue + 40 < Convert.ToInt32(value)) || (newValue - 40 > Convert.ToInt32(value)))
            {
                value = newValue;
                MessageManager.add(null, this, value);
            }
        }

        public override void busChangeEvent(object newValue)
        {
            // Applies the value without the dead band and without sending to the bus.
            int recValue = Convert.ToInt32(newValue);
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
        }

    }

    /// <summary>
    /// Scene parameter: execute stores the first input as text and inChanged sends value as a
    /// string frame, while updateValue and frames treat the value as a byte.
    /// </summary>
    class EVEHDScene : EVEParameter
    {

        public EVEHDScene()
        {
            sendToEditor = true;
        }

        public override string execute(string info = null)
        {
            value = inputs[0].getValue().ToString();
            outputs[0].setValue(value);
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            plugin = p;
            value = 0;
            setComponentInitVar();
            name = "EVEHDScene";
            setOriginalUID();
            addInput("0", "0", "bool", "IN1");
            addOutput("0", "0", "string", "OUT1");
            addOutput("0", "0", "int", "OUT2");
            return 1;
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector myCon = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = myCon.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + myCon.name);
            eve.syvelinEdenFrame frame = new eve.syvelinEdenFrame();
            frame.SetParameterID((uint)parameterID);
            frame.SetFrameScope((byte)eve.syvelinEFrameScope.syvelinFrameScope_All);
            frame.SetAsString(value.ToString());
            oEve.SendParameterValue(frame);
            outputs[0].setValue(value);
        }

        public override void updateValue(object newValue)
        {
            value = newValue;
            // Convert.ToByte parses text such as "3". Non-numeric or out-of-range values throw
            // here, after value has been assigned.
            oEve.SendParameterValue((uint)parameterID, Convert.ToByte(value));
            outputs[0].setValue(value);
            content = value.ToString();
        }

        public override int parameterChanged(eve.syvelinEdenFrame frame)
        {
            byte recValue = (byte)frame.GetAsChar();
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
            return 1;
        }

        public override void specific(XmlDocument xmlLogic, XmlNode comp)
        {
            XmlAttribute aType = xmlLogic.CreateAttribute("type");
            aType.Value = "Info";
            comp.Attributes.Append(aType);
            XmlAttribute aVal = xmlLogic.CreateAttribute("value");
            aVal.Value = value.ToString();
            comp.Attributes.Append(aVal);
        }

        public override void busChangeValue(object newVal)
        {
            eve.syvelinEdenFrame frame = (eve.syvelinEdenFrame)newVal;
            value = (byte)frame.GetAsChar();
            MessageManager.add(null, this, value);
        }

        public override void busChangeEvent(object newValue)
        {
            byte recValue = Convert.ToByte(newValue);
            value = recValue;
            content = value.ToString();
            outputs[0].setValue(value);
        }

    }

    /// <summary>
    /// Holds no state or behaviour.
    /// </summary>
    class EVEDebug
    {
        public EVEDebug()
        {
        }
    }

    /// <summary>
    /// Base for components that need the EVE Base; subclasses override EVEConnected to act once the
    /// connection is ready.
    /// </summary>
    public class EVESuperBase : ILogicPlugin.ComponentBase
    {
        /// <summary>
        /// Null until initAfterConfgiLoad runs, which is why EVEdebug checks it.
        /// </summary>
        public EVEBase eveBase;

        public EVESuperBase()
        {
        }

        public override int initAfterConfgiLoad(ILogicPlugin.ComponentList compList)
        {
            // The list must contain a component with original UID "EVE Base" that is an EVEBase,
            // because both the cast and the IsReady call rely on it.
            eveBase = (EVEBase)compList.searchOriginalUID("EVE Base");
            if (eveBase.oEve.IsReady())
                EVEConnected();
            else
                eveBase.EVEReady += new EventHandler(EVEConnected);
            return 0;
        }

        /// <summary>
        /// Empty hook. The defaulted parameters let it be called directly and also match
        /// EventHandler for the EVEReady subscription.
        /// </summary>
        public virtual void EVEConnected(object s=null, EventArgs e=null)
        {
        }

        /// <summary>
        /// Broadcasts on the bus only when it is ready. Otherwise (also before
        /// initAfterConfgiLoad has found the EVE Base) the text goes to the console only.
        /// </summary>
        public void EVEdebug(string s, ILogicPlugin.Component c)
        {
            if (eveBase != null && eveBase.oEve.IsReady())
            {
                Console.WriteLine("Debug: [" + c.getPlugin().name + "] - " + s);
                // The text, prefixed with the component's plugin name, is broadcast at priority
                // level 1 and echoed to the console.
                eveBase.oEve.SendBroadcastMessage(" - [" + c.getPlugin().name + "] - " + s, eve.syvelinEPriorityLevel.syvelinPriorityLevel_1);
            }
            else
                Console.WriteLine("EVE is not ready for debugging: " + s);
        }
    }

}
