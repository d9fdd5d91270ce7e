/*
 * Sends SMS messages when a component value reported by the logic engine meets a configured
 * condition. start reads the JSON config from plugins/conditionalsms/config.cfg under the entry
 * assembly's folder. updateInfo replaces that config wholesale, writes it back to disk and keeps
 * the ConditionalSmsPluginOnOff component in step with pluginStatus. updateComponentFromLogic
 * matches each incoming component against the response rules and compares its value with the
 * rule's operator and threshold; on a match it calls sendSms, which looks up the group's numbers,
 * queues one message per number, logs each to sms.log and flushes the queue. A rule with a nonzero
 * minutes value starts a MyTimer keyed by component uid and condition text, and while that timer
 * sits in runningTimers the same rule sends nothing again.
 */
using System;
using System.Collections.Generic;
using ILogicPlugin;
using Logic.Components.EVE;
using System.Reflection;

using System.IO;

using System.Text.RegularExpressions;
using System.Text;
using System.Timers;
using System.Globalization;
using Newtonsoft.Json;

namespace ConditionalSms_Plugin
{
    /// <summary>
    /// start must run before the other overrides, because it sets configFileFolder and
    /// pluginConfig, which every other method reads.
    /// </summary>
    public class ConditionalSms_Base : EVESuperBase
    {
        public int parameterID = -1;
        public bool firstRequest = true;
        /// <summary>
        /// Null until start sets it, so the log and config helpers depend on start having run
        /// first.
        /// </summary>
        String configFileFolder = null;

        /// <summary>
        /// Timers of rules whose cooldown is still running. Every access is locked because
        /// timerEnded runs on a timer thread, not on the thread delivering component updates.
        /// </summary>
        private List<MyTimer> runningTimers = new List<MyTimer>();
        private PluginConfig pluginConfig;

        /// <summary>
        /// Target of a rule: smsGroupName names an entry in smsGroups whose numbers all receive
        /// smsBody.
        /// </summary>
        private class ComponentLogicToSms
        {
            public String smsGroupName = null;
            public String smsBody = null;
        }

        /// <summary>
        /// One rule from the response list. value holds an operator character followed by the
        /// threshold, e.g. "&gt;25" or "=on". minutes is the cooldown during which the rule does
        /// not resend for the same component.
        /// </summary>
        private class ComponentLogic
        {
            public String uid = null;
            public String name = null;
            public String category = null;
            public String value = null;
            public int minutes = 0;
            public ComponentLogicToSms componentLogicToSms = null;
        }
        private class SmsGroup
        {
            public String name { set; get;}
            public List<String> numbers { set; get; }
        }

        /// <summary>
        /// Connection details for the SMS gateway; port and iChannel are kept as text and parsed to
        /// integers in sendSms.
        /// </summary>
        private class SmsAccountSettings
        {
            public String serverAddress = null;
            public String port = null;
            public String username = null;
            public String password = null;
            public String pppInterface = null;
            public String portName = null;
            public String iChannel = null;
        }
        /// <summary>
        /// Root of the JSON config, filled by Json.NET from the keys of the same names.
        /// </summary>
        private class PluginConfig
        {
            public String error = null;
            public String description = null;
            public String pluginStatus = null;
            public SmsAccountSettings smsAccountSettings = null;
            public List<SmsGroup> smsGroups = null;
            public List<ComponentLogic> response = null;

        }
        public override void setComponentInitVar()
        {
            base.setComponentInitVar();
            type = "Base";
            name = "ConditionalSms_Base";
            company = "JALROVEX";
            originalUID = "ConditionalSms_Base";
        }

        //override method start
        public override int start()
        {
            // basePath is inherited; the config folder is placed beside the host's entry
            // executable.
            basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            configFileFolder = Path.Combine(basePath, "plugins", "conditionalsms");
            // loadPluginConfig falls back to a default disabled config when the file is missing or
            // empty, so pluginConfig normally holds an object after start.
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

            return 0;

        }

        //override method EVEConnected
        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            EVEdebug("Conditional Sms plugin Started", this);
            if (pluginConfig != null) EVEdebug("Configuration loaded", this);
            else EVEdebug("Configuration not found", this);

        }        
        
        //override method addedComponentFromLogic
        public override void addedComponentFromLogic(Component c)
        {
        }

        //override method updateComponentFromLogic
        public override void updateComponentFromLogic(Component c)
        {
            // The on/off switch is handled before the disabled check, so it can re-enable a
            // disabled plugin. Its new state is persisted through updateInfo; a value other than
            // true or false leaves the status as it was but still saves.
            if (c.uid == "ConditionalSmsPluginOnOff")
            {

                if (c.value.ToString().ToLower() == "true")
                {
                    pluginConfig.pluginStatus = "enabled";
                }
                if (c.value.ToString().ToLower() == "false")
                {
                    pluginConfig.pluginStatus = "disabled";
                }

                updateInfo(JsonConvert.SerializeObject(pluginConfig));
                return;
            }

            // Ignored when disabled or when the reported value contains "n.d.". The next two
            // checks require at least one SMS group and a non-empty server address and port.
            if (pluginConfig == null || pluginConfig.pluginStatus.ToLower() == "disabled" || c.value.ToString().ToLower().Contains("n.d.")) return;
            if (pluginConfig.smsGroups == null || pluginConfig.smsGroups.Count <1) return;
            if (pluginConfig.smsAccountSettings == null || pluginConfig.smsAccountSettings.serverAddress == null || pluginConfig.smsAccountSettings.serverAddress == "" || pluginConfig.smsAccountSettings.port == null || pluginConfig.smsAccountSettings.port == "") return;

            // Rules are evaluated independently, so one update can fire several rules; a failed
            // comparison uses continue to skip to the next rule.
            foreach (ComponentLogic componentLogic in pluginConfig.response)
            {
                if (c.uid == componentLogic.uid)
                {
                    // Example: rule value ">25.5" gives operator ">" and threshold "25.5". For an
                    // eveswitch rule, "=ON" is lowercased to "on" and then mapped to "true" to
                    // match the switch's boolean text.
                    String comparisonOperator = componentLogic.value.Substring(0, 1);
                    String value = componentLogic.value.Substring(1).ToLower().Trim();
                    if (componentLogic.category.ToLower() == "eveswitch" && value == "on") value = "true";
                    if (componentLogic.category.ToLower() == "eveswitch" && value == "off") value = "false";

                    switch (comparisonOperator)
                    {
                        case "=":
                            // Switch values are compared as lowercase text; everything else is
                            // compared as a number.
                            if (c.name.ToLower() == "eveswitch" || componentLogic.category.ToLower() == "eveswitch")
                            {
                                if (c.value.ToString().ToLower() != value) continue;
                            }
                            else
                            {
                                // Before parsing, every character other than a digit, minus or dot
                                // is stripped from the component value, so "23.4 °C" becomes 23.4.
                                // Both sides use the invariant culture, so a dot is the decimal
                                // separator.
                                if (float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.CultureInfo.InvariantCulture) != float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)) continue;
                            }
                            break;
                        case ">":
                            // Sends only when the current value is strictly greater: 25 against
                            // ">25" does not fire. A first character other than =, > or < matches
                            // no case, so such a rule fires without any comparison.
                            if (float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.CultureInfo.InvariantCulture) <= float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)) continue;
                            break;
                        case "<":
                            if (float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), System.Globalization.CultureInfo.InvariantCulture) >= float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)) continue;
                            break;
                    }

                    EVEdebug(c.parameterName + " initializing conditional sms logic for value " + componentLogic.value, this);

                    // Zero minutes means no cooldown: the SMS is sent on every matching update.
                    if (componentLogic.minutes == 0)
                    {
                        sendSms(componentLogic);
                    }
                    else
                    {
                        // With a cooldown, the SMS goes out only if no timer is running for this
                        // component uid and condition text. The timer then suppresses repeats for
                        // minutes*60000 ms, e.g. 5 minutes gives 300000 ms.
                        if (!checkTimer(c, componentLogic))
                        {
                            sendSms(componentLogic);

                            MyTimer myTimer = new MyTimer(componentLogic.minutes * 60000);
                            myTimer.component = c;
                            myTimer.condition = componentLogic.value;

                            // Although the timer's AutoReset is left at its default, it elapses
                            // only once in effect, because timerEnded disables and disposes it on
                            // the first Elapsed.
                            myTimer.Elapsed += new ElapsedEventHandler(timerEnded);
                            myTimer.Start();
                            lock (runningTimers) runningTimers.Add(myTimer);

                            EVEdebug(c.parameterName + " " + componentLogic.value + ", timer started: " + componentLogic.minutes, this);
                        }
                        else
                        {
                            EVEdebug(c.parameterName + " " + componentLogic.value + " timer is still running, sms already sent to: " + componentLogic.componentLogicToSms.smsGroupName, this);
                        }
                    }

                }


            }


        }


        /// <summary>
        /// Linear scan matching both component uid and the raw condition text, so two rules on one
        /// component with different conditions keep separate cooldowns.
        /// </summary>
        private bool checkTimer(Component comp, ComponentLogic componentLogic)
        {
            bool result = false;
            lock (runningTimers)
            for (int i = 0; i < runningTimers.Count; i++)
            {
                if (runningTimers[i].component.uid == comp.uid && runningTimers[i].condition == componentLogic.value)
                {
                    result = true;
                    break;
                }
            }
            return result;

        }

        /// <summary>
        /// Timer that carries the component and condition it guards, so checkTimer and timerEnded
        /// can identify it.
        /// </summary>
        public class MyTimer : Timer
        {


            private Component _component;
            public Component component
            {
                get { return _component; }
                set { _component = value; }
            }

            private String _condition;
            public String condition
            {
                get { return _condition; }
                set { _condition = value; }
            }


            #region Constructors        
            public MyTimer(double interval)
                : base(interval)
            {
            }
            #endregion

        }

        /// <summary>
        /// Elapsed handler, run on a thread-pool thread. Once the timer is removed from
        /// runningTimers, checkTimer no longer finds it and the rule may send again.
        /// </summary>
        public void timerEnded(Object obj, ElapsedEventArgs e)
        {
            MyTimer ti = ((MyTimer)obj);
            EVEdebug(ti.component.parameterName + " " + ti.condition + ", timer ended", this);
            ti.Enabled = false;
            ti.Dispose();
            lock (runningTimers) runningTimers.RemoveAt(runningTimers.IndexOf(ti));
        }

        /// <summary>
        /// Takes the first group whose name exactly equals the rule's smsGroupName. If no group
        /// matches or it has no numbers, nothing is sent, but the closing debug line is still
        /// written.
        /// </summary>
        private void sendSms(ComponentLogic componentLogic)
        {
            List<string> numbers = null;
            for (int i = 0; i < pluginConfig.smsGroups.Count; i++)
            {
                if (pluginConfig.smsGroups[i].name == componentLogic.componentLogicToSms.smsGroupName)
                {
                    numbers = pluginConfig.smsGroups[i].numbers;
                    break;
                }
            }
            if (numbers != null && numbers.Count > 0)
            {
                if (pluginConfig.smsAccountSettings != null)
                {                   
                    MikrotikNS.MikrotikSms sms = new MikrotikNS.MikrotikSms();
                    sms.m_strAddress = pluginConfig.smsAccountSettings.serverAddress;
                    // port must hold integer text, because int.Parse throws on null or non-numeric
                    // input. Without an iChannel the channel stays 0.
                    sms.m_iAddressPort = int.Parse(pluginConfig.smsAccountSettings.port);
                    sms.m_strUser = pluginConfig.smsAccountSettings.username;
                    sms.m_strPassword = pluginConfig.smsAccountSettings.password;
                    sms.m_strPppInterface = pluginConfig.smsAccountSettings.pppInterface;
                    sms.m_strPortName = pluginConfig.smsAccountSettings.portName;
                    if (!String.IsNullOrEmpty(pluginConfig.smsAccountSettings.iChannel)) sms.m_iChannel = int.Parse(pluginConfig.smsAccountSettings.iChannel);
                    //create and add a new sms message to the buffer
                    foreach (string number in numbers)
                    {
                        // The UTF-8 bytes are converted to ASCII with an empty-string replacement
                        // fallback, so non-ASCII characters are dropped rather than substituted:
                        // "Temp 30°" becomes "Temp 30".
                        string smsBody = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(Encoding.ASCII.EncodingName, new EncoderReplacementFallback(String.Empty), new DecoderExceptionFallback()), Encoding.UTF8.GetBytes(componentLogic.componentLogicToSms.smsBody)));
                        sms.AddMessage(new MikrotikNS.MikrotikSms.sms(number, smsBody, false));
                        //sms has to be converted to ascii format to be sent over mikrotik

                        String comparisonOperator = componentLogic.value.Substring(0, 1);
                        // Stays empty for an operator other than =, > or <.
                        String conditionText = "";
                        switch (comparisonOperator)
                        {
                            case "=":
                                conditionText = "is equal to";
                                break;
                            case ">":
                                conditionText = "is greater than";
                                break;
                            case "<":
                                conditionText = "is less than";
                                break;                            
                        }
                        // Example: a rule named Boiler with value ">80" logs "<local time> -
                        // Boiler is greater than 80 - sms text: ... - sent to number: ...".
                        String logLine = DateTime.Now.ToString() + " - " + componentLogic.name + " " + conditionText+" "+componentLogic.value.Substring(1) + " - sms text: " + smsBody+" - sent to number: "+number;
                        writeToSmsLog(logLine);


                    }
                    // Started once the queue is full; Term waits until the queue is sent.
                    sms.Init();
                    sms.Term();
                }

            }
            EVEdebug(componentLogic.name + " " + componentLogic.value + ", sms sent to: " + componentLogic.componentLogicToSms.smsGroupName, this);
        }

        /// <summary>
        /// Appends one line to sms.log in the config folder, creating the folder and file first
        /// when absent.
        /// </summary>
        public void writeToSmsLog(string logLine)
        {
            if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "sms.log")))
            {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "sms.log"));
                fs.Dispose();
            }
            using (StreamWriter sw = File.AppendText(Path.Combine(configFileFolder, "sms.log")))
            {
                sw.WriteLine(logLine);
            }
        }

        //override method updateInfo
        public override String updateInfo(string json)
        {
            // Replaces the whole in-memory config with the received JSON, syncs the on/off
            // component with pluginStatus, then writes the same text to config.cfg. Any status
            // other than exactly "disabled" counts as enabled.
            EVEdebug("Save new configuration", this);
            // A config sent with its quotes escaped ({\"error\":...}) has every \" turned into a
            // plain quote before parsing, and this unescaped text is what gets saved.
            if (json.StartsWith("{\\\"")) json = json.Replace("\\\"", "\"");
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);
            if (pluginConfig.pluginStatus == "disabled")
            {
                // sendChange is issued only when the component disagrees with the new status, so a
                // config that already matches triggers no component change.
                Component c = PlugIn.globalComponentList.searchUID("ConditionalSmsPluginOnOff");
                if (c.value.ToString().ToLower() == "true")
                {
                    c.updateValue("false");
                    c.sendChange("componentChanged", c);
                }
            }
            else
            {
                Component c = PlugIn.globalComponentList.searchUID("ConditionalSmsPluginOnOff");
                if (c.value.ToString().ToLower() == "false")
                {
                    c.updateValue("true");
                    c.sendChange("componentChanged", c);
                }
            }

            savePluginConfig(json);
            return "";
        }

        /// <summary>
        /// Overwrites config.cfg with the given text exactly as received.
        /// </summary>
        public void savePluginConfig(String lConfig)
        {
            if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }
            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        /// <summary>
        /// Returns the text of config.cfg, or a default config that is disabled, with empty account
        /// settings, no groups and no rules. When the file is missing, the default is also written
        /// to disk; an empty file yields the default but is left empty on disk.
        /// </summary>
        private String loadPluginConfig()
        {
            String result = "{\"error\":0,\"description\":\"ConditionalSms_Plugin\",\"pluginStatus\":\"disabled\",\"smsAccountSettings\":{\"serverAddress\":\"\",\"port\":\"\",\"username\":\"\",\"password\":\"\"},\"smsGroups\":[],\"response\":[]}";
            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {

                result = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));

                if (result == null || result == "") result = "{\"error\":0,\"description\":\"ConditionalSms_Plugin\",\"pluginStatus\":\"disabled\",\"smsAccountSettings\":{\"serverAddress\":\"\",\"port\":\"\",\"username\":\"\",\"password\":\"\"},\"smsGroups\":[],\"response\":[]}";
            }
            else savePluginConfig(result);
            return result;

        }

        //override method getInfo
        public override String getInfo()
        {
            // Reads config.cfg on each call instead of serializing the in-memory pluginConfig.
            return loadPluginConfig();
        }

        //override method getData
        public override String getData(string parameters)
        {
            return "";
        }
    }
}
