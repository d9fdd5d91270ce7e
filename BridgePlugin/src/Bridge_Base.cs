/*
 * Links components to each other: when one component reports a new value, the relations in a JSON
 * configuration copy or convert that value onto another component, and onto the first one too when
 * a relation's way is "both". The configuration lives in config.cfg under the entry assembly's
 * folder, in plugins/universalgateway. start loads it, updateInfo replaces and saves it, and
 * getInfo reads it back from disk. An on/off switch component with uid BridgePluginOnOff mirrors
 * pluginStatus in both directions. Setup builds both components and calls start, which must run
 * before any update is handled, because pluginConfig and configFileFolder are set there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ILogicPlugin;
using System.Globalization;
using Logic.Components.EVE;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Bridge_Plugin
{
    #region Bridge structure
    /// <summary>
    /// Core component: holds the relation configuration and forwards value changes between the
    /// components that the relations name.
    /// </summary>
    public class Bridge_Base : EVESuperBase
    {
        // OPTIONAL VARS
        // Test purpose
        public int parameterID = -1;
        public bool firstRequest = true;
        // ----
        private static readonly NumberFormatInfo DecimalSeparatorFormat = new NumberFormatInfo { NumberDecimalSeparator = ".", NumberGroupSeparator = "," };

        /// <summary>
        /// Set in start; loadPluginConfig and savePluginConfig both build their paths from it.
        /// </summary>
        private string configFileFolder ;
        /// <summary>
        /// Null until start runs; updateInfo replaces the whole object rather than editing it.
        /// </summary>
        private PluginConfig pluginConfig;

        /// <summary>
        /// Mirrors the JSON kept in config.cfg; Newtonsoft matches these fields to JSON keys by
        /// name.
        /// </summary>
        private class PluginConfig
        {
            public string error = null;                // error code
            public string description = null;           // description of error
            public string pluginStatus = null;
            public List<Relation> relations = null;
        }
        /// <summary>
        /// Source is leftUid and target is rightUid; way "both" also allows right to left. The
        /// names appear only in "not found" debug messages, and the categories are not read here.
        /// </summary>
        public class Relation
        {
            public string leftUid = null;
            public string leftName = null;
            public string leftCategory = null;
            public string way = null;
            public string rightUid = null;
            public string rightName = null;
            public string rightCategory = null;

        }

        public override void setComponentInitVar()
        {
            base.setComponentInitVar();
            this.name = "Bridge_Base";
            this.company = "JALROVEX";
            this.originalUID = "Bridge_Base";
        }
        /// <summary>
        /// For example, with the entry assembly in /app the folder becomes
        /// /app/plugins/universalgateway. A missing or empty file yields the default JSON, so
        /// status starts as "disabled" with no relations.
        /// </summary>
        public override int start()
        {
            this.basePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            this.configFileFolder = System.IO.Path.Combine(this.basePath, "plugins", "universalgateway");
            this.pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(this.loadPluginConfig());


            return 0;
        }
        /// <summary>
        /// Only logs whether start produced a configuration; it changes nothing.
        /// </summary>
        public override void EVEConnected(object s = null, EventArgs e = null)
        {

            this.EVEdebug("Bridge plugin Started", this);

            if (pluginConfig != null)
                this.EVEdebug("Configuration loaded", this);
            else
                this.EVEdebug("Configuration not found", this);
        }
        public override void addedComponentFromLogic(Component c)
        {
        }
        public override void updateComponentFromLogic(Component c)
        {
            // "true" or "false", in any case, sets the status; any other value keeps it, but the
            // configuration is still re-serialized and saved.
            if (c.uid == "BridgePluginOnOff")
			{
                if (c.value.ToString().ToLower() == "true") {
                    this.pluginConfig.pluginStatus = "enabled";
                }

                if (c.value.ToString().ToLower() == "false") {
                    this.pluginConfig.pluginStatus = "disabled";
                }

                // Round-trips through updateInfo so the change is written to config.cfg and the
                // switch is kept in step.
                this.updateInfo(JsonConvert.SerializeObject(this.pluginConfig));

            }

            // Relations are applied only while the status reads "enabled" in any case.
            if (pluginConfig != null && pluginConfig.pluginStatus != null && pluginConfig.pluginStatus.ToLower().Equals("enabled") && pluginConfig.relations != null)
            {                
                foreach (Relation r in pluginConfig.relations)
                {
                    if (r.leftUid == c.uid)
                    {
                        Component target = PlugIn.globalComponentList.searchUID(r.rightUid);
                        if (target != null)
                        {
                            // Values are compared as lowercase text, so an equal value such as
                            // "True" against "true" causes no update.
                            if (target.value.ToString().ToLower() != c.value.ToString().ToLower())
                            {
                                // right component may be an input that needs a number instead of text
                                if (c.name.ToLower() == "eveinfo")
                                {
                                    // An info source carries free text, so it is converted to the
                                    // form each target type takes.
                                    switch (target.name.ToLower()) {
                                        case "eveinfo":
                                            if (c.value != null && c.value.ToString() != null && c.value.ToString().Trim() != "") {
                                                // Keeps only digits, dots and minus signs, so "-3.5
                                                // kW" becomes "-3.5".
                                                target.updateValue(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim());
                                            }
                                            else {
                                                // Empty or blank text is shown as "n.d." instead.
                                                target.updateValue("n.d.");
                                            }
                                            break;
                                        case "eveswitch":
                                            //digits, periods, '-'
                                            string stringValue = Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim();
                                            float floatValue;
                                            // A failed parse logs and breaks out of the switch,
                                            // leaving the target unchanged.
                                            if (!float.TryParse(stringValue, NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                                            {
                                                // Number format error
                                                this.EVEdebug(c.parameterName + " number format error " + stringValue, this);
                                                break;
                                            }
                                            // Any positive number turns the switch on: "0.5" gives
                                            // true, while "0" and "-2" give false.
                                            if (floatValue > 0)
                                                target.updateValue("true");
                                            else
                                                target.updateValue("false");
                                            break;
                                        case "eveshutter":
                                            //digits, periods, '-'
                                            stringValue = Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim();
                                            if (!float.TryParse(stringValue, NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                                            {
                                                this.EVEdebug(c.parameterName + " number format error " + stringValue, this);
                                                break;
                                            }
                                            // Clamped to the range 1 to 3, so 5 becomes 3, 0
                                            // becomes 1 and 2.4 stays 2.4.
                                            if (floatValue > 3)
                                                target.updateValue(3);
                                            else if (floatValue < 1)
                                                target.updateValue(1);
                                            else
                                                target.updateValue(floatValue);
                                            break;
                                        case "evecolor":
                                            // The minus sign is dropped here, so "-12" parses as
                                            // 12.
                                            stringValue = Regex.Replace(c.value.ToString(), "[^.0-9]", "").Trim();
                                            if (!float.TryParse(stringValue, NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                                            {
                                                this.EVEdebug(c.parameterName + " number format error " + stringValue, this);
                                                break;
                                            }
                                            // Convert.ToInt32 rounds half to even, so 2.5 gives 2
                                            // and 3.5 gives 4.
                                            target.updateValue(Convert.ToInt32(floatValue));
                                            break;
                                        case "eveslider":
                                        case "evetuner":
                                        case "evethermo":
                                            stringValue = Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim();
                                            if (!float.TryParse(stringValue, NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                                            {
                                                this.EVEdebug(c.parameterName + " number format error " + stringValue, this);  
                                                break;
                                            }
                                            // Scaled to thousandths: "0.75" gives 750 and "50"
                                            // gives 50000.
                                            target.updateValue(Convert.ToInt32(floatValue*1000));
                                            break;
                                        default:
                                            // Same as the color case: no minus sign, rounded to an
                                            // integer.
                                            stringValue = Regex.Replace(c.value.ToString(), "[^.0-9]", "").Trim();
                                            if (!float.TryParse(stringValue, NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                                            {
                                                this.EVEdebug(c.parameterName + " number format error " + stringValue, this);
                                                break;
                                            }
                                            target.updateValue(Convert.ToInt32(floatValue));
                                            break;
                                    }
                                    // Moves on to the next relation, which skips this relation's
                                    // reverse check as well.
                                    continue;
                                }
                                // A slider target changes only when it is more than 40 thousandths
                                // off: with current 500, a demand of 520 is ignored and 560 is
                                // applied.
                                if (target.name.ToLower()=="eveslider") {
                                    // The target's current value has to be an integer string for
                                    // this conversion.
                                    int currentBrightness = Convert.ToInt32(target.value.ToString());
                                    int demandedBrightness;
                                    if (!sliderValue(c.value, out demandedBrightness))
                                    {
                                        this.EVEdebug(c.parameterName + " number format error " + c.value, this);
                                        continue;
                                    }
                                    if (currentBrightness < demandedBrightness - 40 || currentBrightness > demandedBrightness + 40)
                                    {
                                        target.updateValue(demandedBrightness, this, 100);
                                    }
                                    continue;
                                }
                                // An info target from any other source gets the same digit
                                // filtering and "n.d." fallback.
                                if (target.name.ToLower() == "eveinfo") {
                                    if (c.value == null || c.value.ToString() == null || c.value.ToString().Trim() == "")
                                    {
                                        target.updateValue("n.d.");
                                    }
                                    else {
                                        target.updateValue(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim());
                                    }
                                    continue;
                                }
                                // Every other pairing passes the raw value through unchanged.
                                target.updateValue(c.value);
                            }
                        }
                        else this.EVEdebug("Component " + r.rightName + " not found", this);
                    }
                    // Reverse direction, only for way "both" in any case; here only slider and
                    // info targets get special handling.
                    if (r.way.ToLower() == "both" && r.rightUid == c.uid)
                    {
                        Component target = PlugIn.globalComponentList.searchUID(r.leftUid);
                        if (target != null)
                        {
                            if (target.value.ToString().ToLower() != c.value.ToString().ToLower())
                            {

                                if (target.name.ToLower() == "eveslider")
                                {
                                    int currentBrightness = Convert.ToInt32(target.value.ToString());
                                    int demandedBrightness;
                                    if (!sliderValue(c.value, out demandedBrightness))
                                    {
                                        this.EVEdebug(c.parameterName + " number format error " + c.value, this);
                                        continue;
                                    }
                                    // Same tolerance of 40 as in the forward direction.
                                    if (currentBrightness < demandedBrightness - 40 || currentBrightness > demandedBrightness + 40)
                                    {
                                        target.updateValue(demandedBrightness, this, 100);
                                    }
                                }
                                else if (target.name.ToLower() == "eveinfo")
                                {
                                    if (c.value == null || c.value.ToString() == null || c.value.ToString().Trim() == "")
                                    {
                                        target.updateValue("n.d.");
                                    }
                                    else {
                                        target.updateValue(Regex.Replace(c.value.ToString(), "[^-.0-9]", "").Trim());
                                    }
                                }
                                else target.updateValue(c.value);
                            }
                        }
                        else this.EVEdebug("Component " + r.leftName + " not found", this);
                    }
                }
            }
        }
        // a slider holds thousandths: a switch's TRUE is full and FALSE is off, other values are read as numbers
        private static bool sliderValue(object value, out int brightness)
        {
            bool on;
            float floatValue;
            brightness = 0;
            // bool.TryParse ignores case, so "TRUE" gives 1000 and "false" gives 0; otherwise a
            // number such as "250.6" rounds to 251 and is not scaled.
            if (bool.TryParse(value.ToString(), out on))
                floatValue = on ? 1000 : 0;
            else if (!float.TryParse(value.ToString(), NumberStyles.Float, DecimalSeparatorFormat, out floatValue))
                return false;
            brightness = Convert.ToInt32(floatValue);
            return true;
        }

        /// <summary>
        /// Accepts a new configuration as JSON, brings the switch into line with it and saves the
        /// text.
        /// </summary>
        public override string updateInfo(string json)
        {

            this.EVEdebug("Save new configuration", this);
            // Input that arrives escaped, as {\"error\":...}, is unescaped before parsing.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"", "\"");
            this.pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);

            // Only the exact lowercase "disabled" turns the switch off; any other status, null
            // included, turns it on.
            if (this.pluginConfig.pluginStatus == "disabled") {
                Component onOff = PlugIn.globalComponentList.searchUID("BridgePluginOnOff");
                if (onOff.value.ToString().ToLower() == "true") {
                    onOff.updateValue("false");
                }
            }
            else {
                Component onOff = PlugIn.globalComponentList.searchUID("BridgePluginOnOff");
                if (onOff.value.ToString().ToLower() == "false") {
                    onOff.updateValue("true");
                }
            }

            // Saves the received text after unescaping, not a re-serialized copy.
            this.savePluginConfig(json);
            return "";
        }

        /// <summary>
        /// Makes sure the folder and file exist, then overwrites the whole file with the given
        /// text.
        /// </summary>
        public void savePluginConfig(string lConfig) {
          
            if (!Directory.Exists(configFileFolder))
                Directory.CreateDirectory(configFileFolder);

            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                FileStream f = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                f.Dispose();
            }

            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        private string loadPluginConfig() {

            // Default used when no file exists: disabled, no relations.
            String config = "{\"error\":0,\"description\":\"Bridge_Plugin\",\"pluginStatus\":\"disabled\",\"relations\":[]}";
            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                config = File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                // An empty file falls back to the same default.
                if (config == null || config == "") config = "{\"error\":0,\"description\":\"Bridge_Plugin\",\"pluginStatus\":\"disabled\",\"relations\":[]}";
            }
    
            return config;
        }

        /// <summary>
        /// Reads from disk, so it returns what updateInfo last saved rather than the object held in
        /// memory.
        /// </summary>
        public override string getInfo()
        {            
            return this.loadPluginConfig();
        }
    }
    #endregion

    #region Classes
    /// <summary>
    /// Switch component with one input and one output; value starts as the bool false and holds a
    /// string after each update.
    /// </summary>
    internal class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            this.plugin = p;
            this.value = false;
            setComponentInitVar();
            this.name = "PluginOnOff";
            setOriginalUID();
            addInput("0", "0", "", "IN1", "");
            addOutput("0", "0", "", "OUT1", "");
            return 1;
        }
        public override string setOriginalUID()
        {
            // For example, once Setup names the plugin this gives "Bridge Plugin.PluginOnOff";
            // newComponent later renames the component, but this uid stays.
            string orgUID = plugin.name + "." + name;
            this.originalUID = orgUID;
            return orgUID;
        }
        public override void updateValue(object newValue)
        {
            // The output is set before the stored value is changed.
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }
    }
    #endregion

    public class Bridge_Plugin : PlugIn
    {
        /// <summary>
        /// Class names are upper-cased, so the match ignores case; an unknown class returns null,
        /// and a null or empty uid is replaced by a new GUID.
        /// </summary>
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component cp = null;

            if (componentUID == null || componentUID == "") componentUID = System.Guid.NewGuid().ToString();
            componentClass = componentClass.ToUpper();
            switch (componentClass) {
                case "BRIDGE_BASE": cp = new Bridge_Base(); break;                
                case "PLUGIN_ONOFF": cp = new PluginOnOff(); break;                
            }

            if (cp != null)
            {
                // init runs first, so the name, uid and class set after it override whatever init
                // assigned.
                cp.init(this);
                cp.parameters = par;
                cp.plugin = this;
                cp.name = componentName;
                cp.uid = componentUID;
                cp.cclass = componentClass;
            }

            return cp;
        }

        /// <summary>
        /// Creates the base component under a generated uid and the switch under the fixed uid
        /// BridgePluginOnOff that the base component looks up. The switch is named "EVESwitch" and
        /// nested as a subcomponent of the base.
        /// </summary>
        public override string Setup(out ComponentList comp)
        {
            this.UID = "Bridge Plugin";
            this.name = "Bridge Plugin";

            Component c = newComponent("Bridge_Base", null, "Bridge_Base", "");
            componentList.Add(c);

            Component cSwitch = newComponent("Plugin_OnOff", "BridgePluginOnOff", "EVESwitch", "");
            cSwitch.parameterName = "BridgePluginOnOff";
            c.subComponents.Add(cSwitch);

            comp = componentList;
            // Called after registration so the configuration is loaded before this returns.
            c.start();

            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }
        /// <summary>
        /// Appends "Bridge" to the path that base.Init leaves.
        /// </summary>
        public override int Init()
        {
            base.Init();

            this.UID = "Bridge Plugin";
            this.name = "Bridge Plugin";
            this.path = System.IO.Path.Combine(this.path, "Bridge");
            return 0;
        }
        public override int Execute()
        {

            return 0;
        }
        public override int Term()
        {
            return 0;
        }
        /// <summary>
        /// Descriptor with just a title and a version attribute.
        /// </summary>
        public override string GetXmlDescription()
        {
            string xml = "<plugin title='Bridge Plugin' v='0.0.1'>";
            xml = xml + "</plugin>";
            return (xml);
        }
    }
}
