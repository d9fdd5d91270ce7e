/*
 * Holds two editor-driven components. Slider has only an output: updateInfo and updateValue set
 * its value, OUT1 is written when the value's text changes, and specific saves the value as an
 * info attribute. Switch copies IN1 to OUT1 in execute. Its three-argument updateValue upper-cases
 * the new text and applies it at once or through a one-shot timer after msDelay milliseconds. Each
 * new update stops any earlier timer, so only the latest value waits to be applied; applied
 * changes are sent to connected components and announced with sendChange.
 */
using ILogicPlugin;
using System;
using System.Linq;
using System.Threading;


namespace Logic.Components
{
    public class Slider : ILogicPlugin.Component
    {
        public override string execute(string info = null)
        {
            // Republishes the stored value, since Slider has no input to read.
            outputs[0].setValue(value);
            Console.WriteLine("Slider changed" + value.ToString());
            return "";
        }
        public override int init(ILogicPlugin.PlugIn p)
        {
            this.originalUID = "Slider_OUT_Only";
            this.name = "SLIDER";
            this.company = "RENDAVO";
            this.version = "1.0";
            this.data = "05/11/2012";
            this.addOutput("0", "0", "", "OUT1", "", null);
            return base.init(p);
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = from.component;
            Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + from.name);
            execute();
        }

        public override int start()
        {
            Console.WriteLine("Slider Start");
            return 0;
        }

        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // Compares text, so 5 and "5" count as equal and OUT1 is not rewritten.
            if (value.ToString() != newValue.ToString())
            {
            
                value = newValue;
              
                outputs[0].setValue(value);
            }
        }

        public override string updateInfo(string info)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {
                doc.LoadXml(info);
                foreach (System.Xml.XmlElement el in doc.ChildNodes)
                {
                   
                    string strval = el.GetAttribute("val");
                    this.updateValue(strval);
                    // Besides the value update, the value's text is also sent as a message from
                    // OUT1.
                    outputs[0].sendMessage(value.ToString());
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            return "";
        }

        public override void specific(System.Xml.XmlDocument xmlLogic, System.Xml.XmlNode comp1)
        {
            // The info attribute is added before the base class writes its own attributes to the
            // node.
            System.Xml.XmlAttribute infoAttr = xmlLogic.CreateAttribute("info");
            infoAttr.Value = value.ToString();
            comp1.Attributes.Append(infoAttr);
            base.specific(xmlLogic, comp1);
        }

        public override int stop()
        {

            return 0;
        }
    }


    public class Switch : ILogicPlugin.Component
    {
        /// <summary>
        /// The pending one-shot timer, if any; each three-argument updateValue call stops and
        /// disposes it before possibly making a new one.
        /// </summary>
        private System.Timers.Timer delay;
        /// <summary>
        /// Upper-cased text that changeValueAfterTimer applies; each update overwrites it, so a
        /// pending timer applies the newest text.
        /// </summary>
        private object valAfterDelay;
        public override string execute(string info = null)
        {

            // Stores IN1's value as is, without upper-casing, and writes OUT1 with setValue rather
            // than by message.
            this.value = inputs[0].getValue();
            outputs[0].setValue(value);
            sendChange("Changed", this);
            Console.WriteLine("Switch changed" + value.ToString());
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            this.originalUID = "Switch";
            this.name = "SWITCH";
            this.company = "RENDAVO";
            this.version = "1.0";
            this.data = "05/11/2012";

            this.addInput("0", "0", "", "IN1", "IN1", null);

            this.addOutput("0", "0", "float", "OUT1", "OUT1", null);


            return base.init(p);
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = from.component;
            Console.WriteLine("COMPONENT Switch inChanged: " + comp.uid + " " + from.name);
            execute();
        }

        public override int start()
        {
            Console.WriteLine("Switch Start");
            return 0;
        }
        public override void testFunction()
        {
            Console.WriteLine("mega bomb ----------------------------------------");
        }

        private void changeValueAfterTimer()
        {
            // Both sides are strings, so Equals compares content: "TRUE" against a stored "TRUE"
            // does nothing, while "FALSE" replaces it and notifies.
            if (!object.Equals(valAfterDelay, value.ToString().ToUpper()))
            {
                value = valAfterDelay;
                outputs[0].sendMessageToConnectedComponents(value.ToString());
                sendChange("Changed", this);
            }
        }
        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // Upper-casing both sides keeps the later comparison case-insensitive, so a stored
            // "true" and an incoming "True" both become "TRUE".
            value = value.ToString().ToUpper();
            newValue = newValue.ToString().ToUpper();
            valAfterDelay = newValue.ToString().ToUpper();

            if (delay != null)
            {
                delay.Stop();
                delay.Enabled = false;
                delay.Dispose();
            }

            if (msDelay != 0)
            {
                // AutoReset false makes the timer fire once. Elapsed is raised on a thread-pool
                // thread, so the delayed apply runs off the caller's thread.
                delay = new System.Timers.Timer { Interval = msDelay, AutoReset = false };
                delay.Elapsed += (sender, e) => changeValueAfterTimer();
                delay.Start();
            }
            else
            {
                // A zero delay applies the value immediately on the calling thread.
                this.changeValueAfterTimer();
            }
            
        }

        /// <summary>
        /// event="click" toggles the state; any other element applies its "val" attribute. Errors
        /// are logged and swallowed.
        /// </summary>
        public override string updateInfo(string info)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {
                doc.LoadXml(info);
                Console.WriteLine("--------\n" + info + "\n-------");
                foreach (System.Xml.XmlElement el in doc.ChildNodes)
                {
                   
                    string evt = el.GetAttribute("event");
                    if (evt == "click")
                        this.invertState();
                    else
                    {
                        string strval = el.GetAttribute("val");
                        this.updateValue(strval);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Write(e.Message);
            }
            return "";
        }

        public override int stop()
        {
            return 0;
        }

        public  void invertState()
        {
            // Compares upper-cased text, so "true" flips to "FALSE", and any other value, even
            // "1", becomes "TRUE".
            if (value.ToString().ToUpper() == "TRUE")
                this.updateValue("FALSE");
            else
                this.updateValue("TRUE");
        }


        public override void newMessage(string s, Connector con, long msDelay = 0)
        {

            Console.WriteLine("New message in Switch: " + s);
            this.updateValue(s);

            // Runs whether or not the value changed.
            sendChange("Changed", this);
        }

        public override void specific(System.Xml.XmlDocument xmlLogic, System.Xml.XmlNode comp1)
        {
            System.Xml.XmlAttribute infoAttr = xmlLogic.CreateAttribute("info");
            // Saves the switch state as an info attribute ahead of the base attributes.
            infoAttr.Value = value.ToString();
            comp1.Attributes.Append(infoAttr);
            base.specific(xmlLogic, comp1);
        }
    }
}
