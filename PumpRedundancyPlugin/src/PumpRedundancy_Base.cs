/*
 * Schedules alternating runs of paired pumps from a JSON rule set kept in a config file. start
 * reads that file into pluginConfig, updateInfo replaces and saves it, and
 * updateComponentFromLogic reacts to each incoming component value. When either component of a
 * rule is switched on, it is handed its off value with its own run time, and a MyTimer switches
 * the partner on a short overlap before that run ends. Pending timers live in runningTimers, which
 * the logic thread and timer callbacks share under a lock. Switching the on/off component off, or
 * saving a disabled config, sets every rule's components off and discards pending timers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ILogicPlugin;
using Logic.Components.EVE;
using Newtonsoft.Json;
using System.Reflection;
using System.Timers;

namespace PumpRedundancy_Plugin
{
    public class PumpRedundancy_Base : EVESuperBase
    {
        public int parameterID = -1;
        public bool firstRequest = true;

        /// <summary>
        /// Set by start; loadPluginConfig and savePluginConfig build the config.cfg path from it,
        /// so they need start to have run first.
        /// </summary>
        private string configFileFolder;
        private PluginConfig pluginConfig;
        /// <summary>
        /// Pending switch-on timers. Elapsed handlers run on thread-pool threads, so every access
        /// goes through lock (runningTimers).
        /// </summary>
        private List<MyTimer> runningTimers = new List<MyTimer>();

        private class PrComponent
        {
            public string uid = null;
            public string name = null;
            public string category = null;
            /// <summary>
            /// Run time in hours, as a numeric string parsed with long.Parse; a null or non-numeric
            /// value throws when the rule fires.
            /// </summary>
            public string timer = null;
        }

        private class PrRule
        {
            public PrComponent firstComponent = null;
            public PrComponent secondComponent = null;
            /// <summary>
            /// Overlap in seconds, subtracted from the run time so the partner starts before the
            /// running component stops.
            /// </summary>
            public string bothTimer = null;
        }

        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
            /// <summary>
            /// Stays null if the JSON has no rules key; updateComponentFromLogic then returns early
            /// and turnOffAllPumps iterates an empty list.
            /// </summary>
            public List<PrRule> rules = null;
        }

        public override void setComponentInitVar()
        {
            base.setComponentInitVar();

            type = "Base";
            name = "PumpRedundancy_Base";
            company = "JALROVEX";
            originalUID = "PumpRedundancy_Base";
        }

        public override int start()
        {
            // Places the config under the folder of the host executable, in
            // plugins/pumpsredundancy.
            basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            configFileFolder = Path.Combine(basePath, "plugins", "pumpsredundancy");

            //load configuration
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());
            // Returns 0 whether or not the configuration deserialized.
            return 0;
        }

        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            EVEdebug("PumpRedundancy plugin Started", this);
            if (pluginConfig != null)
                EVEdebug("Configuration loaded", this);
            else
                EVEdebug("Configuration not found", this);
        }

        public override void addedComponentFromLogic(Component c)
        {
        }

        /**
		 * This method is called every time a signal comes in from a component
		 * The component that is updated is c
		 * */
        public override void updateComponentFromLogic(Component c)
        {
            //if it is the PumpRedundancy plugin on/off
            if (c.uid == "PumpRedundancyPluginOnOff")
            {
                // Values are compared as lower-cased strings, so both a bool true and the text
                // "True" match. Any other value leaves the status unchanged but is still saved
                // below.
                if (c.value.ToString().ToLower() == "true")
                {
                    pluginConfig.pluginStatus = "enabled";
                }
                if (c.value.ToString().ToLower() == "false")
                {
                    pluginConfig.pluginStatus = "disabled";
                    turnOffAllPumps();
                    stopAllTimers(this);
                }
                // Round-trips the in-memory config through updateInfo so the new status is
                // persisted and the on/off component stays in sync.
                updateInfo(JsonConvert.SerializeObject(pluginConfig));
            }
			
            //if the plugin is not configured or it is not enabled get out
            if (pluginConfig == null || (pluginConfig.pluginStatus ?? "").ToLower() == "disabled" || c.value.ToString().ToLower().Contains("n.d.") || pluginConfig.rules == null)
                return;

            // A component can match several rules, and both branches below may run for one rule,
            // so one signal can start several timers.
            foreach (PrRule r in pluginConfig.rules)
            {
                //if it is the first component of at least one rule
                if (r.firstComponent.uid == c.uid)
                {
                    //get the second component
                    Component secondComponent = PlugIn.globalComponentList.searchUID(r.secondComponent.uid);
                    if (secondComponent == null)
                        continue;

                    //manage the on/off of the components
                    switch (c.name.ToLower())
                    {
                        // A continue inside this switch continues the foreach, moving to the next
                        // rule. An off value only stops the component's own timer; names other
                        // than eveswitch and evebyte are ignored.
                        case "eveswitch":
                            if (c.value.ToString().ToLower() == "false")
                            {
                                c.stopTimer(this);
                                continue;
                            }
                            break;

                        case "evebyte":
                            if (c.value.ToString().ToLower() == "0")
                            {
                                c.stopTimer(this);
                                continue;
                            }
                            break;

                        default:
                            continue;
                    }

                    // Stay empty if the partner is neither an eveswitch nor an evebyte, in which
                    // case the timer later sets an empty value.
                    string valueToSetOn = "";
                    string valueToSetOff = "";

                    if (secondComponent.name.ToLower() == "eveswitch")
                    {
                        valueToSetOn = "true";
                        valueToSetOff = "false";
                    }
                    if (secondComponent.name.ToLower() == "evebyte")
                    {
                        valueToSetOn = "1";
                        valueToSetOff = "0";
                    }

                    //starts the timer for the first component
                    long firstTimerMilSec = long.Parse(r.firstComponent.timer) * 3600000; // give the hours in miliseconds
                    // Example: timer "8" and bothTimer "60" give 28,800,000 ms and 60,000 ms, so
                    // the partner's timer below runs 28,740,000 ms.
                    long bothTimerMilSec = long.Parse(r.bothTimer) * 1000;
                    long secondTimerMilSec = long.Parse(r.secondComponent.timer) * 3600000; // give the hours in miliseconds

                    // Sends the off value of the component's own type together with its run time;
                    // the log line reports this as the time until the off value applies.
                    c.updateValue(c.name.ToLower() == "evebyte" ? "0" : "false", this, firstTimerMilSec);
                    EVEdebug(c.parameterName + " timer started, component value will be set at FALSE in " + r.firstComponent.timer + " hours", this);
                    // Fires the overlap before the first component's run ends. A bothTimer longer
                    // than the run gives a zero or negative interval, which the Timer constructor
                    // rejects.
                    MyTimer tm = new MyTimer(firstTimerMilSec - bothTimerMilSec);
                    tm.nextComponent = secondComponent;
                    tm.nextValueToSet = valueToSetOn;
                    tm.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                    tm.Start();
                    lock (runningTimers) runningTimers.Add(tm);
                    // Integer division truncates the hours: 28,740,000 / 3,600,000 logs 7, not
                    // 7.98.
                    EVEdebug(tm.nextComponent.parameterName + " timer started, component value will be set at TRUE in " + ((firstTimerMilSec - bothTimerMilSec) / 3600000) + " hours", this);
                }

                //if it is the second component of at least one rule
                if (r.secondComponent.uid == c.uid)
                {
                    //get the first component
                    Component firstComponent = PlugIn.globalComponentList.searchUID(r.firstComponent.uid);
                    if (firstComponent == null)
                        continue;

                    //manage the on/off of the components
                    switch (c.name.ToLower())
                    {
                        case "eveswitch":
                            if (c.value.ToString().ToLower() == "false")
                            {
                                c.stopTimer(this);
                                continue;
                            }
                            break;

                        case "evebyte":
                            if (c.value.ToString().ToLower() == "0")
                            {
                                c.stopTimer(this);
                                continue;
                            }
                            break;

                        default:
                            continue;
                    }

                    string valueToSetOn = "";
                    string valueToSetOff = "";

                    if (firstComponent.name.ToLower() == "eveswitch")
                    {
                        valueToSetOn = "true";
                        valueToSetOff = "false";
                    }
                    if (firstComponent.name.ToLower() == "evebyte")
                    {
                        valueToSetOn = "1";
                        valueToSetOff = "0";
                    }

                    //starts the timer for the second component
                    long firstTimerMilSec = long.Parse(r.firstComponent.timer) * 3600000; // give the hours in miliseconds
                    long bothTimerMilSec = long.Parse(r.bothTimer) * 1000;
                    long secondTimerMilSec = long.Parse(r.secondComponent.timer) * 3600000; // give the hours in miliseconds

                    c.updateValue(c.name.ToLower() == "evebyte" ? "0" : "false", this, secondTimerMilSec);
                    EVEdebug(c.parameterName + " timer started, component value will be set at FALSE in " + r.secondComponent.timer + " hours", this);
                    // With timer "6" and bothTimer "30", the first component is switched on after
                    // 21,600,000 − 30,000 = 21,570,000 ms.
                    MyTimer tm = new MyTimer(secondTimerMilSec - bothTimerMilSec);
                    tm.nextComponent = firstComponent;
                    tm.nextValueToSet = valueToSetOn;
                    tm.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
                    tm.Start();
                    lock (runningTimers) runningTimers.Add(tm);
                    EVEdebug(tm.nextComponent.parameterName + " timer started, component value will be set at TRUE in " + ((secondTimerMilSec - bothTimerMilSec) / 3600000) + " hours", this);
                }
            }
        }

        /// <summary>
        /// System.Timers.Timer repeats by default; disposing it here after the first tick makes
        /// each MyTimer fire once.
        /// </summary>
        private void OnTimedEvent(Object obj, ElapsedEventArgs e)
        {
            MyTimer t = (MyTimer)obj;
            t.nextComponent.updateValue(t.nextValueToSet);
            removeTimer(t);
        }

        private void removeTimer(MyTimer t)
        {
            // Disabled before disposal so no further Elapsed tick is queued for this timer.
            t.Enabled = false;
            t.Dispose();
            // Callers may already hold this lock; C# locks are re-entrant on the same thread, so
            // the nested lock does not block.
            lock (runningTimers) runningTimers.Remove(t);
            eveBase.debug("Removed timer for " + t.nextComponent.parameterName, this);
        }

        /// <summary>
        /// Drops every pending timer aimed at comp. The index only advances when nothing was
        /// removed, because removal shifts the next timer into slot i.
        /// </summary>
        private void removeTimer(Component comp)
        {
            int i = 0;
            lock (runningTimers)
            while (i < runningTimers.Count)
            {
                MyTimer t = runningTimers[i];
                if (t.nextComponent.uid == comp.uid)
                {
                    removeTimer(t);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Sets both components of every rule to the off value matching their type, stops their own
        /// timers, then drops all pending switch-on timers.
        /// </summary>
        private void turnOffAllPumps()
        {
            foreach (PrRule r in pluginConfig.rules ?? new List<PrRule>())
            {
                Component firstComponent = PlugIn.globalComponentList.searchUID(r.firstComponent.uid);
                if (firstComponent != null)
                {
                    switch (firstComponent.name.ToLower())
                    {
                        case "eveswitch":
                            firstComponent.updateValue("false");
                            break;

                        case "evebyte":
                            firstComponent.updateValue("0");
                            break;
                    }
                    stopTimer(firstComponent);
                }

                Component secondComponent = PlugIn.globalComponentList.searchUID(r.secondComponent.uid);
                if (secondComponent != null)
                {
                    switch (secondComponent.name.ToLower())
                    {
                        case "eveswitch":
                            secondComponent.updateValue("false");
                            break;

                        case "evebyte":
                            secondComponent.updateValue("0");
                            break;
                    }
                    stopTimer(secondComponent);
                }
            }

            // Walks backwards because removeTimer deletes from the list being indexed.
            lock (runningTimers)
            for (int i = runningTimers.Count - 1; i >= 0; i--)
            {
                removeTimer(runningTimers[i]);
            }
        }

        public override string updateInfo(string json)
        {
            EVEdebug("Save new configuration", this);
            // Unescapes JSON that arrives with backslash-quoted keys, e.g. {\"error\"... becomes
            // {"error"..., before parsing; the unescaped text is what gets saved.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"", "\"");
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            //if the plugin is disabled make sure every pump is stopped
            if (pluginConfig.pluginStatus == "disabled")
            {
                turnOffAllPumps();
                stopAllTimers(this);
                Component compOnOff = PlugIn.globalComponentList.searchUID("PumpRedundancyPluginOnOff");
                // Only writes when the switch disagrees, so a config already matching the switch
                // causes no update.
                if (compOnOff.value.ToString().ToLower() == "true")
                {
                    compOnOff.updateValue("false");
                }
            }
            else
            {
                Component compOnOff = PlugIn.globalComponentList.searchUID("PumpRedundancyPluginOnOff");
                if (compOnOff.value.ToString().ToLower() == "false")
                {
                    compOnOff.updateValue("true");
                }
            }

            savePluginConfig(json);
            return "";
        }

        public void savePluginConfig(string lConfig)
        {
            if (!Directory.Exists(configFileFolder)) Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }
            // Overwrites the whole file with the given text; no validation is done here.
            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        private String loadPluginConfig()
        {
            // Fallback used when the file is missing or empty: disabled, with no rules.
            string config = "{\"error\":0,\"description\":\"PumpRedundancy_Plugin\",\"pluginStatus\":\"disabled\",\"rules\":[]}";
            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                config = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                if (config == null || config == "")
                    config = "{\"error\":0,\"description\":\"PumpRedundancy_Plugin\",\"pluginStatus\":\"disabled\",\"rules\":[]}";
            }
            else
            {
                // Only a missing file is created with the default; an empty existing file keeps
                // its empty content on disk.
                savePluginConfig(config);
            }
            return config;
        }

        public override string getInfo()
        {
            // Reads from disk each call, so it reflects the last saved text rather than the
            // in-memory pluginConfig.
            return loadPluginConfig();
        }

        public override String getData(String parameters)
        {
            return "";
        }

        /// <summary>
        /// Timer that carries the component to switch and the value to give it, read back in
        /// OnTimedEvent.
        /// </summary>
        public class MyTimer : System.Timers.Timer
        {
            private Component nextC;
            private string valueToSet;

            public MyTimer(double interval) : base(interval)
            {
            }

            public Component nextComponent
            {
                get
                {
                    return nextC;
                }
                set
                {
                    nextC = value;
                }
            }

            public string nextValueToSet
            {
                get
                {
                    return valueToSet;
                }
                set
                {
                    valueToSet = value;
                }
            }
        }
    }
}
