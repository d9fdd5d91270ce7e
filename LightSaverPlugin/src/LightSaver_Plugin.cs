/*
 * Implements a plugin that, while enabled, schedules delayed changes to listed components whenever
 * their values are updated: a switch reading "TRUE" is set to "FALSE" later, and a slider is
 * lowered later to a configured level. The rules are a JSON PageResponse stored in
 * plugins/lightsaver/config.cfg under the entry assembly's folder. Setup creates the base
 * component and its on/off sub-component, then calls start, which loads that file into
 * pageResponse. updateInfo takes new JSON from the configuration page, keeps the on/off switch in
 * step with pluginStatus and writes the file. updateComponentFromLogic applies the rules to each
 * updated component.
 */
using System;
using System.IO;
using System.Reflection;
using ILogicPlugin;
using Logic.Components.EVE;
using Newtonsoft.Json;

namespace LightSaver_Plugin
{
    public class LightSaver_Base: EVESuperBase
    {
        public int parameterID = -1;

        string configFileFolder;

        public bool firstRequest = true;
        string config;

        /// <summary>
        /// Holds the current rules; start replaces this empty instance with the deserialized file
        /// contents.
        /// </summary>
        public LightSaver_Base.PageResponse pageResponse = new LightSaver_Base.PageResponse();

        public override void setComponentInitVar()
        {

            base.setComponentInitVar();
            this.name = "LightSaver_Base";
            this.company = "JALROVEX";
            this.originalUID = "LightSaver_Base";

            
        }
        
       

        public override int start()
        {

           

            // The config folder lives under the entry assembly's directory, not under this plugin
            // assembly's location.
            this.basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ;
            configFileFolder = Path.Combine(this.basePath, "plugins", "lightsaver");

            config = loadPluginConfig();

            // loadPluginConfig supplies a disabled, empty-rule JSON when the file is missing or
            // empty, so a fresh install starts disabled.
            pageResponse = JsonConvert.DeserializeObject<LightSaver_Base.PageResponse>(config);



            return 0;
        }

       
        public override void EVEConnected(object s = null, EventArgs e = null)
        {
            this.EVEdebug("Light Saver plugin Started", this);

            if (pageResponse != null)
                this.EVEdebug("Configuration loaded", this);
            else
                this.EVEdebug("Configuration not found", this);
        }

        public override void addedComponentFromLogic(Component c)
        {
            
        }

        public override void updateComponentFromLogic(Component c)
        {

            // Flipping the on/off component rewrites pluginStatus and routes the result through
            // updateInfo, which also saves it to disk. Values other than "true" or "false" leave
            // the status as it was but still trigger a save.
            if (c.uid == "LightSaverPluginOnOff" && this.pageResponse != null)
            {
                if (c.value.ToString().ToLower() == "true")
                {
                    this.pageResponse.pluginStatus = "enabled";
                }
                if(c.value.ToString().ToLower() == "false")
                {
                    this.pageResponse.pluginStatus = "disabled";
                }
                this.updateInfo(JsonConvert.SerializeObject(this.pageResponse));
            }

            if (this.pageResponse == null)
                return;
 
            // The status check ignores case, so "Enabled" also activates the rules.
            if (pageResponse.pluginStatus != null && pageResponse.pluginStatus.ToLower().Equals("enabled") && pageResponse.response != null)
            {
                foreach (ComponentsToModify item in this.pageResponse.response)
                {
                    // Every rule whose id equals the updated component's uid is applied, so
                    // duplicate ids apply more than once.
                    if(c.uid==item.id)
                    {
                        if (c.name.Equals("EVESwitch"))
                        { 
                            // Any pending timer is cancelled first, so each new update restarts
                            // the countdown instead of stacking timers.
                            c.stopTimer(this);
                            // The comparison is case-sensitive; only the exact string "TRUE"
                            // schedules the switch-off.
                            if (c.value.ToString() == "TRUE")
                            {     
                                // The third argument is the rule's minuti times 60000; for
                                // example, 5 gives 300000.
                                c.updateValue("FALSE", this, item.minuti * 60000);
                                this.EVEdebug(c.parameterName + " Timer Started, it will be turned off in " + item.minuti + " minutes", this);
                            }
                        }
                        if (c.name.Equals("EVESlider"))
                        {
                            c.stopTimer(this);
                            int currentValue = Convert.ToInt32(c.value);
                            int newValue = Convert.ToInt32(item.percentuale);
                            newValue *= 10;
                            // The configured value is scaled by 10 and must sit more than 40 below
                            // the current value. For example, percentuale 30 gives 300: a current
                            // 500 schedules the change (300 < 460), while a current 320 does not
                            // (300 < 280 is false). The timer was still cancelled above.
                            if (newValue < (currentValue - 40))
                            {
                                c.updateValue(newValue.ToString(), this, item.minuti * 60000);
                                this.EVEdebug(c.parameterName + " Timer Started, it will be put at " + item.percentuale + "% in " + item.minuti + " minutes", this);
                            }
                        }

                        
                        
                       
                    }
                }
            }

        }

        public override string updateInfo(string json)
        {

            this.EVEdebug("Save new configuration", this);

            // JSON arriving with escaped quotes, starting {\", is unescaped before parsing; the
            // unescaped text is what gets saved.
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"", "\"");

            pageResponse = JsonConvert.DeserializeObject<LightSaver_Base.PageResponse>(json);


            // Only the exact value "disabled" takes this branch; any other status, including null,
            // counts as enabled and turns the switch on.
            if (pageResponse.pluginStatus == "disabled")
            {
                // Disabling cancels every timer this component started, so no scheduled change
                // fires afterwards.
                this.stopAllTimers(this);

                Component pluginOnOffComponent = PlugIn.globalComponentList.searchUID("LightSaverPluginOnOff");
                // The switch is only written when it differs. This stops its update from
                // re-entering updateComponentFromLogic and calling updateInfo again.
                if (pluginOnOffComponent.value.ToString().ToLower() == "true")
                {
                    pluginOnOffComponent.updateValue("false");
                }
            }
            else
            {
                Component pluginOnOffComponent = PlugIn.globalComponentList.searchUID("LightSaverPluginOnOff");
                if (pluginOnOffComponent.value.ToString().ToLower() == "false")
                {
                    pluginOnOffComponent.updateValue("true");
                }
            }

            
            this.savePluginConfig(json);
            return "";
        }

        /// <summary>
        /// Creates the folder and an empty config.cfg if they are missing, then overwrites the file
        /// with the given text.
        /// </summary>
        public void savePluginConfig(String lConfig)
        {
            if (!System.IO.Directory.Exists(this.configFileFolder))
                Directory.CreateDirectory(this.configFileFolder);

            if (!File.Exists(Path.Combine(this.configFileFolder, "config.cfg")))
            {
                FileStream fs = File.Create(Path.Combine(this.configFileFolder, "config.cfg"));
                fs.Dispose();
            }

            System.IO.File.WriteAllText(Path.Combine(this.configFileFolder, "config.cfg"), lConfig);
        }

        /// <summary>
        /// Returns the file text, or the disabled default when the file is absent or empty. The
        /// text is returned without any parsing.
        /// </summary>
        private String loadPluginConfig()
        {
            String response = "{\"error\":0,\"description\":\"LightSaver_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";
            if (File.Exists(Path.Combine(this.configFileFolder, "config.cfg")))
            {
                response = System.IO.File.ReadAllText(Path.Combine(this.configFileFolder, "config.cfg"));
                if (response == null || response == "")
                    response = "{\"error\":0,\"description\":\"LightSaver_Plugin\",\"pluginStatus\":\"disabled\",\"response\":[]}";
            }
            return response;
        }

        /// <summary>
        /// Serves the file on disk rather than the in-memory pageResponse.
        /// </summary>
        public override string getInfo()
        {
            return loadPluginConfig();

        }

        /// <summary>
        /// One rule: id is matched against a component uid; percentuale is the slider target and
        /// minuti is the delay.
        /// </summary>
        public class ComponentsToModify
        {
            public String id;
            public int percentuale;
            public int minuti;
            public Component component;
        }

        /// <summary>
        /// The shape of both the stored file and the page JSON; pluginStatus is compared against
        /// "enabled" and "disabled".
        /// </summary>
        public class PageResponse
        {
            public String error;
            public String description;
            public String pluginStatus;
            public ComponentsToModify[] response;
        }


    }
    class PluginOnOff: Component
    {
        /// <summary>
        /// Sets value to false before the setup calls. newComponent later overwrites name, but
        /// originalUID keeps the value built here.
        /// </summary>
        public override int init(PlugIn p)
        {
            this.plugin = p;
            this.value = false;
            this.setComponentInitVar();

            this.name = "PluginOnOff";
            this.setOriginalUID();


            this.addInput("0", "0", "", "IN1");
            this.addOutput("0", "0", "", "OUT1");

            return 1;
        }

        public override String setOriginalUID()
        {
            // For example, with the plugin named "LightSaver Plugin" this gives "LightSaver
            // Plugin.PluginOnOff".
            String retUID = this.plugin.name + "." + this.name;

            this.originalUID = retUID;
            return retUID;
        }

        public override void updateValue(object newValue)
        {
            // Pushes the new value to the first output before storing its string form as the
            // component value.
            this.outputs[0].setValue(newValue);
            this.value = newValue.ToString();
        }
    }
    public class LightSaver_Plugin: PlugIn
    {
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component c = null;

            if (componentUID == null || componentUID == "")
                componentUID = Guid.NewGuid().ToString();

            // Matching ignores case because the class is uppercased; an unknown class returns
            // null.
            componentClass = componentClass.ToUpper();
            switch (componentClass)
            {
                case "LIGHTSAVER_BASE":
                    c = new LightSaver_Base();
                    break;
                case "PLUGIN_ONOFF":
                    c = new PluginOnOff();
                    break;

            }

            if (c != null)
            {
                // init runs before the fields below are assigned, so name and uid set inside init
                // are replaced here.
                c.init(this);
                c.parameters = par;
                c.plugin = this;
                c.name = componentName;
                c.uid = componentUID;
                c.cclass = componentClass;
            }

            return c;
        }

        public override string Setup(out ComponentList comp)
        {
            this.UID = "LightSaver Plugin";
            this.name = "LightSaver Plugin";


            // A null uid makes newComponent generate a GUID for the base component.
            Component lightSaverBase = newComponent("LightSaver_Base", null, "LightSaver_Base","");

            componentList.Add(lightSaverBase);

            // The fixed uid "LightSaverPluginOnOff" is the one that updateComponentFromLogic and
            // updateInfo look up.
            Component pluginOnOff = newComponent("Plugin_OnOff", "LightSaverPluginOnOff", "EVESwitch", "");
            pluginOnOff.parameterName = "LightSaverPluginOnOff";

            lightSaverBase.subComponents.Add(pluginOnOff);


            comp = componentList;



            // start runs last, after both components exist, so the configuration is loaded before
            // any updates are handled.
            lightSaverBase.start();

            return "\r\n            <Plugin>\r\n              <FirstName status=\"required\">Jim</FirstName>\r\n              <LastName status=\"required\">Smith</LastName>\r\n            </Plugin>\r\n            ";

        }

        public override int Init()
        {
            // Sets the same UID and name that Setup assigns.
            this.UID = "LightSaver Plugin";
            this.name = "LightSaver Plugin";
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

        public override string GetXmlDescription()
        {
            String xml = "<plugin title='LightSaver Plugin' v='0.0.1'>";
            xml += "</plugin>";
            return xml;

        }
    }
}
