/*
 * On/off component whose state is text compared case-insensitively against TRUE. Text commands
 * (TRUE, FALSE or CHANGE, optionally followed by a number of seconds) and updateInfo XML go
 * through updateValue. updateValue acts only on a real change: it sets the output, sends ON or OFF
 * on it and notifies the client. execute copies the input straight to the output instead. A
 * seconds argument arms lamp_timer, whose Elapsed handler switches the lamp off.
 */
using ILogicPlugin;
using ILogicPlugin.Objects.Messages;
using System;
using System.Text.RegularExpressions;
namespace Logic.Components
{
    public class Lamp : Component
    {
        /// <summary>
        /// Shared by all delayed commands, so only one delay is pending at a time and each new
        /// delay restarts it.
        /// </summary>
        System.Timers.Timer lamp_timer;
        
        public override string execute(string info = null)
        {
            value = inputs[0].getValue();
            outputs[0].setValue(value);
            Console.WriteLine("Switch changed"+value.ToString());
            return "";
        }

        public override int init(PlugIn p)
        {
            originalUID = "Lamp";
            name = "LAMP";
            company = "RENDAVO";
            version = "1.0";
            data = "08/01/2013";
            addInput("0", "0", "", "", "IN1");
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

        /// <summary>
        /// newMessage uses lamp_timer for delays, so start must run before any delayed message.
        /// A later start keeps the same timer, so a pending delay still runs only once.
        /// </summary>
        public override int start()
        {
            if (lamp_timer == null)
                lamp_timer = new System.Timers.Timer();
            // Removing the handler before adding it keeps exactly one subscription however often
            // start runs.
            lamp_timer.Elapsed -= OnTimedEvent;
            lamp_timer.Elapsed += OnTimedEvent;
            return 0;
        }

        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer repeats by default, so stopping first makes each delay fire
            // once. The handler runs on a thread-pool thread.
            lamp_timer.Stop();
            updateValue("FALSE");
        }

        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // value is normalised to upper-case text first, so a bool true compares as TRUE. With
            // value TRUE, "true" changes nothing, while "false" sets the output, sends OFF and
            // updates the client. comp and msDelay are not used.
            value = value.ToString().ToUpper();
            String s = newValue.ToString().ToUpper();
            if (s != value.ToString().ToUpper())
            {
                value = newValue;
                outputs[0].setValue(value);
                // Anything other than TRUE in any case, such as "1", sends OFF.
                if (value.ToString().ToUpper() == "TRUE")
                {
                    outputs[0].sendMessage("ON");
                }
                else
                {
                    outputs[0].sendMessage("OFF");
                }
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

        public void invertState()
        {
            // "TRUE" in any case counts as on here. Any other value switches the lamp to TRUE.
            if (value.ToString().ToUpper() == "TRUE")
            {
                updateValue("FALSE");
            }
            else
            {
                updateValue("TRUE");
            }
        }

        public override void newMessage(string s, Connector con, long msDelay = 0)
        {
            // Splits on single spaces and upper-cases only the first word, so commands are
            // case-insensitive. "CHANGE 5" inverts now and switches off after 5 s, while "TRUE  5"
            // (two spaces) has an empty second word and arms no timer.
            string[] words = Regex.Split(s, " ");
            words[0] = words[0].ToUpper();
            if (words[0] == "TRUE")
            {
                updateValue(words[0]);
                outputs[0].setValue(words[0]);
            }
            if (words[0] == "FALSE")
            {
                updateValue(words[0]);
            }
            if (words[0] == "CHANGE")
            {
                invertState();
            }
            
            //start timer for certain interval if specified
            if (words.Length>=2)
            {
                if (words[1]!="")
                {
                    // The seconds must be a positive integer: non-numeric text makes
                    // Convert.ToInt32 throw FormatException, and 0 gives an interval the timer
                    // rejects.
                    int seconds=Convert.ToInt32(words[1]);
                    lamp_timer.Stop();
                    lamp_timer.Interval = seconds*1000;
                    lamp_timer.Start();
                }
            }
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
