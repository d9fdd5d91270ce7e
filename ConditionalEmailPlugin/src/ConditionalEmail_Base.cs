/*
 * Watches component value updates and emails the addresses of a configured group when an update
 * matches a rule. Each rule is a uid, an operator prefix (=, > or <) and a threshold. The
 * configuration is JSON kept in plugins/conditionalemail/config.cfg beside the entry assembly. It
 * is loaded by start, replaced and saved by updateInfo, and read back by getInfo. A switch
 * component with uid ConditionalEmailPluginOnOff turns the plugin status on and off. Rules with a
 * minutes value start a timer keyed by component uid and condition text, and while it runs, repeat
 * matches send nothing. getData serves a "testmail" request.
 */
using ILogicPlugin;
using Logic.Components.EVE;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Timers;
using static ILogicPlugin.PlugIn;

namespace ConditionalEmail_Plugin
{
    /// <summary>
    /// Holds one configuration object at a time, and each updateInfo call replaces it whole.
    /// </summary>
    public class ConditionalEmail_Base : EVESuperBase
    {
        /// <summary>
        /// Set only in start, and both loadPluginConfig and savePluginConfig build the file path
        /// from it, so start has to run before either of them.
        /// </summary>
        private string configFileFolder;
        private PluginConfig pluginConfig = null; //plugin configuration JSON

        public int parameterID = -1;
        public bool firstRequest = true;

        /// <summary>
        /// Timers for rules with minutes above zero. The list is touched by the update path and by
        /// the timers' Elapsed callbacks, which run on pool threads, so every access takes a lock
        /// on the list.
        /// </summary>
        private List<MyTimer> runningTimers = new List<MyTimer>();

        private class ComponentLogicToEmail
        {
            public string emailGroupName = null;
            public string emailObject = null;
            public string emailBody = null;
        }

        private class ComponentLogic
        {
            public string uid = null;
            public string name = null;
            public string category = null;
            /// <summary>
            /// The first character is the operator and the rest is the threshold, e.g. "&gt;25.5",
            /// or "=on" for a switch.
            /// </summary>
            public string value = null; //valore del parametro,riconosce: = < >
            /// <summary>
            /// Zero sends on every matching update; above zero it sets how long repeat matches stay
            /// quiet.
            /// </summary>
            public int minutes = 0;
            public ComponentLogicToEmail componentLogicToEmail = null;
        }

        private class EmailGroup
        {
            public string name = null;
            public List<string> emails = null;//elenco delle email a cui inviare il messaggio
        }

        private class EmailAccountSettings
        {
            public string serverAddress = null;
            /// <summary>
            /// Kept as text and turned into an int with Convert.ToInt32 when mail is sent.
            /// </summary>
            public string port = null;
            public string username = null;
            public string password = null;
            /// <summary>
            /// Only the exact string "enabled" turns SSL on; any other value, including null,
            /// leaves it off.
            /// </summary>
            public string ssl = null;
        }

        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            /// <summary>
            /// The update path compares this lowercased, but updateInfo compares it
            /// case-sensitively against "disabled".
            /// </summary>
            public string pluginStatus = null;//disabled/enabled
            public EmailAccountSettings emailAccountSettings = null; //email account settings
            public List<EmailGroup> emailGroups = null;//email groups
            /// <summary>
            /// The rules, each matched against updated components by uid.
            /// </summary>
            public List<ComponentLogic> response = null;
        }

        //override metodi Component-----------------------------
        public override void setComponentInitVar()
        {
            //setta nome, tipo, azienda di questo componente
            base.setComponentInitVar();

            type = "Base";
            name = "ConditionalEmail_Base";
            company = "JALROVEX";
            originalUID = "ConditionalEmail_Base";
        }

        public override int start()
        {
            // Resolves to the folder of the entry executable, so the config sits in <exe
            // folder>/plugins/conditionalemail.
            basePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            configFileFolder = Path.Combine(basePath, "plugins", "conditionalemail");

            //lettura della configurazione
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

            return 0;
        }

        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            EVEdebug("Conditional Email plugin Started", this);

            // Reports whether deserialization produced a configuration object.
            if (pluginConfig != null)
                EVEdebug("Configuration loaded", this);
            else
                EVEdebug("Configuration not found", this);
        }

        public override void addedComponentFromLogic(Component c)
        {
        }

        public override void updateComponentFromLogic(Component c)
        {
            // The switch is handled before the guards. Its new status goes through updateInfo,
            // which syncs the switch back and writes the file. A value other than true or false
            // leaves the status as it was but still saves.
            if (c.uid == "ConditionalEmailPluginOnOff")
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
            }

            // The switch update also passes on through these guards, so it is matched against the
            // rules like any other component.
            if (pluginConfig == null || pluginConfig.pluginStatus.ToLower() == "disabled") return;
            // Values containing "n.d." are dropped before any numeric parsing.
            if (c.value.ToString().ToLower().Contains("n.d.")) return;
            if (pluginConfig.emailGroups == null || pluginConfig.emailGroups.Count < 1) return;
            // Mail is only tried when server address and port are both non-empty; username and
            // password may be empty.
            if (pluginConfig.emailAccountSettings == null || pluginConfig.emailAccountSettings.serverAddress == null || pluginConfig.emailAccountSettings.serverAddress == "" || pluginConfig.emailAccountSettings.port == null || pluginConfig.emailAccountSettings.port == "") return;

            String operatore;
            String valore;

            // Every rule whose uid matches is checked on its own, so one update can send several
            // emails to different groups.
            foreach (ComponentLogic componentLogic in pluginConfig.response)
            {
                if (c.uid == componentLogic.uid)
                {
                    //divisione operatore e valore
                    operatore = componentLogic.value.Substring(0, 1);
                    // E.g. "> 25" gives operatore ">" and valore "25", and "=ON" gives "=" and
                    // "on".
                    valore = componentLogic.value.Substring(1).ToLower().Trim();

                    // Switch rules may say on/off, which is mapped to the true/false text that
                    // switch values carry.
                    if (componentLogic.category.ToLower() == "eveswitch" && valore == "on")
                        valore = "true";
                    if (componentLogic.category.ToLower() == "eveswitch" && valore == "off")
                        valore = "false";

                    //controllo se devo inviare il messaggio
                    switch (operatore)
                    {
                        // Each continue skips to the next rule, so only a rule that passes its
                        // comparison goes on to send.
                        case "=":
                            // Switches are compared as lowercase text, and everything else as
                            // numbers.
                            if (c.name.ToLower() == "eveswitch" || componentLogic.category.ToLower() == "eveswitch")
                            {
                                if (c.value.ToString().ToLower() != valore)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                // The regex keeps only digits, minus signs and dots, so "23.5 °C"
                                // becomes "23.5". InvariantCulture makes the dot the decimal
                                // separator whatever the host locale.
                                if (!(float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), CultureInfo.InvariantCulture) == float.Parse(valore, CultureInfo.InvariantCulture)))
                                {
                                    continue;
                                }
                            }
                            break;
                        case ">":
                            if (!(float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), CultureInfo.InvariantCulture) > float.Parse(valore, CultureInfo.InvariantCulture)))
                            {
                                continue;
                            }
                            break;
                        case "<":
                            if (!(float.Parse(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim(), CultureInfo.InvariantCulture) < float.Parse(valore, CultureInfo.InvariantCulture)))
                            {
                                continue;
                            }
                            break;
                        // Any other first character does no comparison and goes straight on to
                        // send.
                        default:
                            break;
                    }

                    EVEdebug(c.parameterName + " initializing conditional email logic for value " + componentLogic.value, this);

                    // With minutes zero there is no suppression, so each matching update sends
                    // mail.
                    if (componentLogic.minutes == 0)
                    {
                        sendEmail(componentLogic);
                    }
                    else
                    {
                        // The first match sends at once and starts a timer. E.g. minutes 15 gives
                        // an interval of 900000 ms, and matches for the same uid and condition
                        // during that time only log.
                        if (!checkTimer(c, componentLogic))
                        {
                            sendEmail(componentLogic);
                            MyTimer myTimer = new MyTimer(componentLogic.minutes * 60000);
                            myTimer.component = c;
                            myTimer.condition = componentLogic.value;

                            myTimer.Elapsed += new ElapsedEventHandler(timerEnded);
                            myTimer.Start();
                            // Registered after Start under the list lock, so checkTimer sees it on
                            // the next matching update.
                            lock (runningTimers) runningTimers.Add(myTimer);

                            EVEdebug(c.parameterName + " " + componentLogic.value + ", timer started: " + componentLogic.minutes, this);
                        }
                        else
                        {
                            EVEdebug(c.parameterName + " " + componentLogic.value + " timer is still running, email already sent to: " + componentLogic.componentLogicToEmail.emailGroupName, this);
                        }

                    }

                }
            }
        }

        /// <summary>
        /// Finds a timer by component uid plus raw condition text. Two rules on one component with
        /// the same value text share a timer even if their email groups differ.
        /// </summary>
        private bool checkTimer(Component comp, ComponentLogic componentLogic)
        {
            bool found = false;

            lock (runningTimers)
            for (int i = 0; i < runningTimers.Count; i++)
            {
                MyTimer myTimer = runningTimers[i];

                if (myTimer.component.uid == comp.uid && myTimer.condition == componentLogic.value)
                {
                    found = true;
                    break;
                }

            }

            return found;
        }

        /// <summary>
        /// timerEnded disables and disposes the timer on its first tick, so each timer fires once.
        /// Removing it from the list lets the next matching update send again.
        /// </summary>
        public void timerEnded(Object obj, ElapsedEventArgs e)
        {
            MyTimer myTimer = (MyTimer)obj;

            EVEdebug(myTimer.component.parameterName + " " + myTimer.condition + ", timer ended", this);

            myTimer.Enabled = false;
            myTimer.Dispose();

            lock (runningTimers) runningTimers.RemoveAt(runningTimers.IndexOf(myTimer));
        }

        /// <summary>
        /// Finds the group by exact, case-sensitive name, and the first match wins. An empty or
        /// missing group is only logged.
        /// </summary>
        private void sendEmail(ComponentLogic componentLogic)
        {
            //ricerca email gruppe
            List<string> emailList = null;

            for (int i = 0; i < pluginConfig.emailGroups.Count; i++)
            {
                if (pluginConfig.emailGroups[i].name == componentLogic.componentLogicToEmail.emailGroupName)
                {
                    emailList = pluginConfig.emailGroups[i].emails;
                    break;
                }
            }

            if (emailList != null && emailList.Count > 0)
            {
                bool ssl = false;

                if (pluginConfig.emailAccountSettings.ssl == "enabled")
                    ssl = true;

                // Setup runs before every send, so changed account settings apply without a
                // restart.
                Email.EmailSetup("Conditional Email Plugin Message", pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.password, pluginConfig.emailAccountSettings.serverAddress, Convert.ToInt32(pluginConfig.emailAccountSettings.port), ssl);

                //invio mail
                foreach (string email in emailList)
                    Email.sendMail(email, componentLogic.componentLogicToEmail.emailObject, componentLogic.componentLogicToEmail.emailBody);

                // All recipients are queued first and then sent in one call, whose result decides
                // which message is logged.
                if (Email.SendPendingEmails())
                    EVEdebug(componentLogic.name + " " + componentLogic.value + ", email sent to: " + componentLogic.componentLogicToEmail.emailGroupName, this);
                else
                    EVEdebug(componentLogic.name + " " + componentLogic.value + ", email was not sent to: " + componentLogic.componentLogicToEmail.emailGroupName, this);
            }
            else
            {
                EVEdebug(componentLogic.name + " " + componentLogic.value + ", email was not sent, " + componentLogic.componentLogicToEmail.emailGroupName + " not found", this);
            }
        }

        /// <summary>
        /// Called with new configuration JSON from outside and also from the switch handler with
        /// the reserialized current config.
        /// </summary>
        public override string updateInfo(string json)
        {
            EVEdebug("Save new configuration", this);

            //modifica \\" in " quando l'intero JSON arriva con le virgolette escaped
            if (json.TrimStart().StartsWith("{\\\"")) json = json.Replace("\\\"", "\"");

            //aggiorno plugin
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            //controllo se posso accendere il componente onoff
            Component c;

            // Only the exact text "disabled" turns the switch off, and any other status turns it
            // on. The change is pushed only when the switch value differs, so no needless change
            // event is sent.
            if (pluginConfig.pluginStatus == "disabled")
            {
                c = globalComponentList.searchUID("ConditionalEmailPluginOnOff");
                if (c.value.ToString().ToLower() == "true")
                {
                    c.updateValue("false");
                    c.sendChange("componentChanged", c);
                }
            }
            else
            {
                c = globalComponentList.searchUID("ConditionalEmailPluginOnOff");
                if (c.value.ToString().ToLower() == "false")
                {
                    c.updateValue("true");
                    c.sendChange("componentChanged", c);
                }
            }


            // The incoming text, after unescaping, is saved as it is and is not reserialized.
            savePluginConfig(json);
            return "";
        }

        /// <summary>
        /// Makes the folder and file if they are missing, then overwrites the whole file.
        /// </summary>
        public void savePluginConfig(string lConfig)
        {
            //salvataggio configurazione
            if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }
            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        /// <summary>
        /// Returns the file contents, or a default disabled configuration with no groups or rules.
        /// A missing file is created with the default, but an empty file gets the default only in
        /// memory.
        /// </summary>
        private string loadPluginConfig()
        {
            //tentativo apertura file di setup
            string jsonPluginConfig = @"{""error"":0,""description"":""ConditionalEmail_Plugin"",""pluginStatus"":""disabled"",""emailAccountSettings"":{""serverAddress"":"""",""port"":"""",""username"":"""",""password"":""""},""emailGroups"":[],""response"":[]}";

            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                jsonPluginConfig = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                if (jsonPluginConfig == null || jsonPluginConfig == "") jsonPluginConfig = @"{""error"":0,""description"":""ConditionalEmail_Plugin"",""pluginStatus"":""disabled"",""emailAccountSettings"":{""serverAddress"":"""",""port"":"""",""username"":"""",""password"":""""},""emailGroups"":[],""response"":[]}";
            }
            else
            {
                //creo il file di salvataggio configurazione
                savePluginConfig(jsonPluginConfig);
            }

            return jsonPluginConfig;
        }

        //-------------------funzioni server-----------------------------

        public override string getInfo()
        {
            // Reads the file again rather than serializing the in-memory config, so it returns
            // what was last saved.
            return loadPluginConfig();
        }

        /// <summary>
        /// The parameters arrive URL-encoded as "request|pass|payload", and three pipe-separated
        /// parts are indexed.
        /// </summary>
        public override string getData(string parameters)
        {
            string par = Uri.UnescapeDataString(parameters);
            string[] parametri = par.Split('|');
            string richiesta = parametri[0];
            string pass = parametri[1];
            string payload = parametri[2];

            string response = "";
            switch (richiesta)
            {
                case "testmail":
                    string emailDestinatario = payload;
                    string[] destinatari = payload.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    if (destinatari.Length > 0)
                    {
                        bool ssl = false;

                        if (pluginConfig.emailAccountSettings.ssl == "enabled")
                            ssl = true;

                        Email.EmailSetup("Conditional Email Plugin Message", pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.username, pluginConfig.emailAccountSettings.password, pluginConfig.emailAccountSettings.serverAddress, Convert.ToInt32(pluginConfig.emailAccountSettings.port), ssl);

                        //invio mail
                        foreach (String email in destinatari)
                            Email.sendMail(email, "EVE ConditionalEmail Plugin - Mail Test", "This email has been sent as a test. Your plugin's email account settings are correct.");

                        if (Email.SendPendingEmails())
                        {
                            EVEdebug("Mail test, an email sent to: " + emailDestinatario, this);
                            // Replies are JSON, with error 1 only when sending failed.
                            response = @"{""error"":0,""description"":""ConditionalEmail_Plugin"",""message"":""test email sent""}";
                        }
                        else
                            response = @"{""error"":1,""description"":""ConditionalEmail_Plugin"",""message"":""test email not sent""}";
                    }
                    else
                        response = @"{""error"":0,""description"":""ConditionalEmail_Plugin"",""message"":""no mail addresses found""}";

                    break;

            }
            // Unknown requests get an empty string.
            return response;
        }
        //---------------------end service----------------------------

        public class MyTimer : Timer
        {
            /// <summary>
            /// The component and condition text identify this timer in runningTimers.
            /// </summary>
            private Component _component;
            private String _condition;

            /// <summary>
            /// The interval is in milliseconds.
            /// </summary>
            public MyTimer(double interval) : base(interval)
            {

            }

            public Component component
            {
                get { return _component; }
                set { _component = value; }
            }

            public String condition
            {
                get{ return _condition;}
                set { _condition = value; }
            }
        }
    }
}
