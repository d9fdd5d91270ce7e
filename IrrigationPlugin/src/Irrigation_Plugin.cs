using ILogicPlugin;
using Logic.Components.EVE;
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Text;

namespace Irrigation_Plugin
{
    public class Irrigation_Base : EVESuperBase
    {
        /**
       * There are some standard member variables that are always available and can be used as needed.
       * All of these are available from the base class, so look there to find the details.
       * 
       * plugin - reference so the owning plugin class. You can call this to send messages to the log window
       *   for debugging. No matter what plugin your component is in, this is always a reference to your owning plugin.
       *
      

      * log is a ref to the system logging interface. log("my message"); Add messages to the log window just like in 
      *   a plugin. 

      Note, avoid GUID's as constants. 

      */

        public int parameterID = -1;
        public bool firstRequest = true;
        private string configFileFolder;
        private List<Component> fictionalZones;
        private PluginConfig pluginConfig;

        private class ZoneSettings
        {
            public string uid = null;
            public string name = null;
            public string startAt = null;
            public string minutes = null;
            public bool included = false;
            public IrrigationDays irrigationDays = null;
        }

        private class IrrigationDays
        {
            public bool monday { get; set; }
            public bool tuesday { get; set; }
            public bool wednesday { get; set; }
            public bool thursday { get; set; }
            public bool friday { get; set; }
            public bool saturday { get; set; }
            public bool sunday { get; set; }
        }

        private class PluginConfig
        {
            public string error = null;
            public string description = null;
            public string pluginStatus = null;
            public List<ZoneSettings> zoneSettings = null;
            public bool autoMode = false;
            public string pressometerUid = null;
            public string rainSensorUid = null;
            public List<String> response = null;
        }

        public override void setComponentInitVar()
        {
            base.setComponentInitVar();

            type = "Base";
            name = "Irrigation_Base";
            company = "JALROVEX";

            /*
             *This has to be initialized to a unique string, but this will get overwritten after 
             *everything is loaded to be a concatenation of plugin name, component name, uid. This
             *string will be used to identify components across projects, so it needs to be unique against 
             * all the other components it will ever be used with.
             */
            originalUID = "Irrigation_Base";
        }

        /*
         * Can be used to initialize things after the component is fully loaded, but before anything else
         * is called.
         * 
         */
        public override int start()
        {
            /*basepath is path of EVE.exe */
            basePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            /*plugin config file folder */
            configFileFolder = Path.Combine(basePath, "plugins", "irrigation");

            /*plugin configuration*/
            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(loadPluginConfig());

            fictionalZones = new List<Component>();



            new Thread(automaticIrrigation) { IsBackground = true }.Start();


            return 0;

        }

        /* This is called from within the plugin's ExecuteCommand. It allows the
        * plugin to do something when EVE gets a connection to the hardware. 
       */
        public override void EVEConnected(object s = null, EventArgs e = null)
        {

            EVEdebug("Irrigation plugin Started", this);
            if (pluginConfig != null)
                EVEdebug("Configuration loaded", this);
            else
                EVEdebug("Configuration not found", this);


        }

        /*
       * This is called when a new component is added (on the fly) so the logic object can
       * know about it. 
      */
        public override void addedComponentFromLogic(Component c)
        {
        }

        /*
      * This is called whenever any component in the logic changes. The id of the component that changed is
      * passed in. If you want to look at the new value, use "c->value". Use this when a component you want to know 
      * about is changed by something else (not your plugin). In this way you can respond to changes made by, for example, 
      * the EVE connection.
      * 
      * You should check to make sure you are interested in this component's value. If not, just ignore it.
     */
        public override void updateComponentFromLogic(Component c)
        {

            if (c.uid == "IrrigationPluginOnOff")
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
        }





        public void automaticIrrigation()
        {

            while (true)
            {
                /*rain sensor*/
                Component primaryPressometerZone = null; //main pressometer pump
                if (pluginConfig.pressometerUid != null && pluginConfig.pressometerUid != "")
                    primaryPressometerZone = PlugIn.globalComponentList.searchUID(pluginConfig.pressometerUid);


                Component rainSensor = null; //rain sensor
                if (pluginConfig.rainSensorUid != null && pluginConfig.rainSensorUid != "")
                    rainSensor = PlugIn.globalComponentList.searchUID(pluginConfig.rainSensorUid);


                /*irrigation zones*/
                List<ZoneSettings> zoneSettings = pluginConfig.zoneSettings;


                if (pluginConfig.pluginStatus == "enabled" && pluginConfig.autoMode == true && zoneSettings != null)
                {

                    /*irrigation test */
                    string now = DateTime.Now.ToString("HH':'mm");
                    string nowDayOfWeek = DateTime.Now.DayOfWeek.ToString().ToLower();


                    foreach (ZoneSettings zone in zoneSettings)
                    {
                        IrrigationDays irrigationDays = zone.irrigationDays;
                        if (irrigationDays == null || zone.startAt == null || zone.startAt.Length < 5)
                            continue;
                        Type myType = irrigationDays.GetType();

                        PropertyInfo prop = myType.GetProperty(nowDayOfWeek);
                        bool irrigationDay = (bool)prop.GetValue(irrigationDays, null);

                        if (zone.included == true && irrigationDay == true)
                        {
                            string zoneStartedAt = zone.startAt.Substring(0, 5);
                            if (zoneStartedAt == now)
                            {
                                Component c_zone = PlugIn.globalComponentList.searchUID(zone.uid);
                                if (c_zone == null)
                                    continue;

                                int zoneDurationMs;
                                if (!tryGetDurationMs(zone.minutes, out zoneDurationMs))
                                    continue;

                                if (primaryPressometerZone != null)
                                {
                                    if (primaryPressometerZone.value.ToString().ToLower() == "false")
                                        primaryPressometerZone.updateValue("true");
                                }

                                c_zone.updateValue("true");
                                c_zone.updateValue("false", this, zoneDurationMs);

                                EVEdebug(c_zone.parameterName + " irrigation started on " + nowDayOfWeek + " at " + zoneStartedAt + ", time length " + zone.minutes + " minutes", this);
                            }
                        }
                    }
                }

                if (primaryPressometerZone != null)
                {
                    List<string> uids = getRunningTimersUidsByComponent(this);

                    if (uids.Count == 0 || (uids.Count == 1 && uids[0] == pluginConfig.pressometerUid))
                        primaryPressometerZone.updateValue("false");
                }

                /*sleep until the next minute starts, so that no minute is skipped*/
                Thread.Sleep(60000 - (int)(DateTime.Now.TimeOfDay.TotalMilliseconds % 60000));
            }
        }


        /**
* This is called to get or set info directly from another Logic or an iPad, that wants information from, or wants
* to configure a plugin.
* 
*/
        public override string updateInfo(string json)
        {

            EVEdebug("Save new configuration", this);

            /*returned string*/
            string retStr = "";

            /*replace quotes, when the whole configuration arrives with escaped quotes*/
            if (json.StartsWith("{\\\""))
                json = json.Replace("\\\"", "\"");

            pluginConfig = JsonConvert.DeserializeObject<PluginConfig>(json);


            /*clear sub components*/
            subComponents.Clear(new string[] { "IrrigationPluginOnOff" });

            /*add zones*/
            foreach (ZoneSettings zoneSettings in pluginConfig.zoneSettings ?? new List<ZoneSettings>())
            {
                Component cZone = PlugIn.globalComponentList.searchUID(zoneSettings.uid);
                if (cZone == null)
                    continue;

                Component fZone = new Zone();
                fZone.plugin = plugin;
                fZone.name = "EVESWitch";
                fZone.uid = "IrrigationPluginZone." + zoneSettings.uid;
                fZone.originalUID = "IrrigationPluginZone." + zoneSettings.uid;
                fZone.cclass = "Zone";
                fZone.parameterName = "IrrigationPluginZone." + zoneSettings.uid;
                fZone.value = cZone.value;

                subComponents.Add(fZone);
                fictionalZones.Add(fZone);
            }


            if (pluginConfig.pluginStatus == "disabled")
            {

                /*stop irrigation*/
                if (pluginConfig.zoneSettings != null)
                {
                    foreach (ZoneSettings zoneSettings in pluginConfig.zoneSettings)
                    {
                        Component cZone = PlugIn.globalComponentList.searchUID(zoneSettings.uid);
                        if (cZone == null)
                            continue;

                        cZone.updateValue("false");
                    }

                    Component primaryPressometerZone = null; //main pressometer pump
                    if (pluginConfig.pressometerUid != null && pluginConfig.pressometerUid != "")
                        primaryPressometerZone = PlugIn.globalComponentList.searchUID(pluginConfig.pressometerUid);

                    if (primaryPressometerZone != null)
                    {
                        primaryPressometerZone.updateValue("false");
                    }
                }

                stopAllTimers(this);


                /*update on off switch*/
                Component onOffSwitch = PlugIn.globalComponentList.searchUID("IrrigationPluginOnOff");
                if (onOffSwitch.value.ToString().ToLower() == "true")
                {
                    onOffSwitch.updateValue("false");
                }
            }
            else
            {
                /*update on off switch*/
                Component onOffSwitch = PlugIn.globalComponentList.searchUID("IrrigationPluginOnOff");
                if (onOffSwitch.value.ToString().ToLower() == "false")
                {
                    onOffSwitch.updateValue("true");
                }
            }

            savePluginConfig(json);


            return retStr;
        }

        public void savePluginConfig(String lConfig)
        {
            /*save config file*/
            if (!Directory.Exists(configFileFolder))
                Directory.CreateDirectory(configFileFolder);
            if (!File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                FileStream fs = File.Create(Path.Combine(configFileFolder, "config.cfg"));
                fs.Dispose();
            }

            File.WriteAllText(Path.Combine(configFileFolder, "config.cfg"), lConfig);
        }

        private String loadPluginConfig()
        {
            /*config file base*/
            string info = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"pluginStatus\":\"disabled\",\"zoneSettings\":[],\"autoMode\":false,\"rainSensorUid\":\"\",\"pressometerUid\":\"\",\"response\":[]}";

            /*configfile check*/
            if (File.Exists(Path.Combine(configFileFolder, "config.cfg")))
            {
                info = System.IO.File.ReadAllText(Path.Combine(configFileFolder, "config.cfg"));
                if (info == null || info == "")
                    info = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"pluginStatus\":\"disabled\",\"zoneSettings\":[],\"autoMode\":false,\"rainSensorUid\":\"\",\"pressometerUid\":\"\",\"response\":[]}";
            }
            else
                savePluginConfig(info);

            return info;
        }

        /*
        * This is called to get  info directly from another Logic or an iPad, that wants information from, or wants
        * to configure a plugin.
        * 
      */
        public override string getInfo()
        {
            return loadPluginConfig();
        }

        public string getManuallyRunningZonesUids()
        {
            /*
            {"running":[{"uid":""},{"uid":""},{"uid":""}]}
            */
            StringBuilder cmd = new StringBuilder("{\"running\":[");
            bool first = true;

            List<string> uids = getRunningTimersUidsByComponent(this);


            foreach (string uid in uids)
            {
                if (first)
                    first = false;
                else
                    cmd.Append(",");

                cmd.Append("{\"uid\":\"" + uid + "\"}");
            }
            cmd.Append("]}");

            return cmd.ToString();
        }

        private static bool tryGetDurationMs(string minutes, out int durationMs)
        {
            durationMs = 0;
            int value;
            if (!int.TryParse(minutes, out value) || value < 0 || value > int.MaxValue / 60000)
                return false;
            durationMs = value * 60000;
            return true;
        }

        /** This is called to get some data from the plugin. Use ASCII and commas to keep it light.
      * Do not use XML
    */
        public override string getData(string parameters)
        {
            /*parameters string, format "zoneUid|operation|parameters"*/
            string dec_parameters = Uri.UnescapeDataString(parameters);
            string[] splited_parameters = dec_parameters.Split('|');

            if (splited_parameters.Length < 2)
                return "";

            string zoneUid = splited_parameters[0];
            string operation = splited_parameters[1].ToLower();
            string operationParameters = splited_parameters.Length > 2 ? splited_parameters[2] : "";


            Component zone = null;
            string stringBuild = "";
            int durationMs;

            Component pressometerZone = null;

            switch (operation)
            {
                case "stop":
                    zone = PlugIn.globalComponentList.searchUID(zoneUid);
                    if (zone == null)
                    {
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"not found\"}";
                        break;
                    }


                    zone.updateValue("false");
                    zone.stopTimer(this);

                    if (pluginConfig.pressometerUid != null && pluginConfig.pressometerUid != "")
                        pressometerZone = PlugIn.globalComponentList.searchUID(pluginConfig.pressometerUid);

                    if (pressometerZone != null && pressometerZone.value.ToString().ToLower() == "true")
                    {
                        List<string> uids = getRunningTimersUidsByComponent(this);

                        if (uids.Count == 0 || (uids.Count == 1 && uids[0] == pluginConfig.pressometerUid))
                            pressometerZone.updateValue("false");
                    }

                    stringBuild = this.getManuallyRunningZonesUids();

                    break;

                case "start":
                    zone = PlugIn.globalComponentList.searchUID(zoneUid);
                    if (zone == null)
                    {
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"not found\"}";
                        break;
                    }
                    else if (zone.value.ToString().Trim().ToLower() == "true")
                    {
                        EVEdebug(zone.parameterName + " irrigation already started for " + operationParameters + " minutes", this);
                        break;
                    }

                    if (!tryGetDurationMs(operationParameters, out durationMs))
                    {
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"invalid minutes\"}";
                        break;
                    }

                    if (pluginConfig.pressometerUid != null && pluginConfig.pressometerUid != "")
                        pressometerZone = PlugIn.globalComponentList.searchUID(pluginConfig.pressometerUid);

                    if (pressometerZone != null)
                    {
                        if (pressometerZone.value.ToString().ToLower() == "false")
                            pressometerZone.updateValue("true");
                    }

                    zone.updateValue("true");
                    zone.updateValue("false", this, durationMs);
                    EVEdebug(zone.parameterName + " irrigation manually started for " + operationParameters + " minutes", this);

                    stringBuild = this.getManuallyRunningZonesUids();


                    break;

                case "running":
                    stringBuild = this.getManuallyRunningZonesUids();
                    break;

                case "rainsensor":
                    if (zoneUid != "")
                    {
                        zone = PlugIn.globalComponentList.searchUID(zoneUid);
                        if (zone == null)
                        {
                            stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"not found\"}";
                            break;
                        }
                    }

                    pluginConfig.rainSensorUid = zoneUid;

                    savePluginConfig(JsonConvert.SerializeObject(pluginConfig));

                    stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"rain sensor saved\"}";
                    break;

                case "pressometer":
                    if (zoneUid != "")
                    {
                        zone = PlugIn.globalComponentList.searchUID(zoneUid);
                        if (zone == null)
                        {
                            stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"not found\"}";
                            break;
                        }
                    }

                    pluginConfig.pressometerUid = zoneUid;

                    savePluginConfig(JsonConvert.SerializeObject(pluginConfig));

                    stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"main pump saved\"}";
                    break;

                case "flush":
                    zone = PlugIn.globalComponentList.searchUID(zoneUid);
                    if (zone == null)
                    {
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"not found\"}";
                        break;
                    }

                    if (!tryGetDurationMs(operationParameters, out durationMs))
                    {
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"invalid minutes\"}";
                        break;
                    }

                    if (zone.name.ToLower() == "eveswitch")
                    {
                        zone.updateValue("true");
                        zone.updateValue("false", this, durationMs);
                        EVEdebug(zone.parameterName + " started flushing for " + operationParameters + " minutes", this);
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"flushing started\"}";
                    }
                    else if (zone.name.ToLower() == "evebyte")
                    {

                        zone.updateValue("1");
                        zone.updateValue("0", this, durationMs);
                        EVEdebug(zone.parameterName + " started flushing for " + operationParameters + " minutes", this);
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"flushing started\"}";
                    }
                    else
                    {
                        EVEdebug(zone.parameterName + " started flushing for " + operationParameters + " minutes", this);
                        stringBuild = "{\"error\":0,\"description\":\"Irrigation_Plugin\",\"uid\":\"" + zoneUid + "\",\"status\":\"" + zone.parameterName + " unknown component type\"}";
                    }
                    break;

            }

            return stringBuild;
        }
    }

    class Zone : Component
    {
        /** Called at startup or when a new zone is created, initializes a new zone
         */
        public override int init(PlugIn p)
        {
            plugin = p;
            value = false;
            setComponentInitVar();

            name = "Zone";

            setOriginalUID();
                       
            base.addInput("0", "0", "", "IN1");
            base.addOutput("0", "0", "", "OUT1");

            return 1;
        }

        public override string setOriginalUID()
        {
            string orUID = plugin.name + "." + name;
            originalUID = orUID;
            return orUID;
        }

        public override void updateValue(object newValue)
        {
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }

    }

    class PluginOnOff : Component
    {
        /** Called at startup or when a new zone is created, initializes a new PluginOnOff
        */
        public override int init(PlugIn p)
        {
            plugin = p;
            value = false;
            setComponentInitVar();

            name = "PluginOnOff";

            setOriginalUID();

            base.addInput("0", "0", "", "IN1");
            base.addOutput("0", "0", "", "OUT1");

            return 1;
        }

        public override string setOriginalUID()
        {
            string orUID = plugin.name + "." + name;
            originalUID = orUID;
            return orUID;
        }

        public override void updateValue(object newValue)
        {
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }

    }

    /**
	  PlugIn class is the main class for your plugin.
       
     This PlugIn class only plugs new components into your logic. They also optionally support 
     interacting with them, but are usually difficult to code for this interaction. The usual
     way of doing UI interaction with a plugin is to create a page that connects to a custom
     plugin using the functions in the "plugin.cs" class. 
	 
    */
    public class Irrigation_Plugin : PlugIn

    {

        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component newComponent = null;
            if (componentUID == null || componentUID == "")
                componentUID = Guid.NewGuid().ToString();

            componentClass = componentClass.ToUpper();

            /*Setup all the components that this plugin creates*/
            switch (componentClass)
            {
                case "IRRIGATION_BASE":
                    newComponent = new Irrigation_Base();
                    break;

                case "PLUGIN_ONOFF":
                    newComponent = new PluginOnOff();
                    break;
            }

            if (newComponent != null)
            {
                newComponent.init(this);
                newComponent.parameters = par;
                newComponent.plugin = this;
                newComponent.name = componentName;
                newComponent.uid = componentUID;
                newComponent.cclass = componentClass;
            }
            return newComponent;
        }

        /**
       * Returns the XML defintion of the plugin. This has some basic stuff about the
       * plugin.  
      */
        public override string Setup(out ComponentList comp)
        {
            UID = "Irrigation Plugin";
            name = "Irrigation Plugin";

           
            //do not specifiy UID to make first constructor create a unique GUID, 
            //otherwise it will behave in a similar way to EVESwitch

            Component irrigationBase = newComponent("Irrigation_Base", null, "Irrigation_Base", "");
            componentList.Add(irrigationBase);


            //create last to avoid weird event trigger conditions, especially the ones that involve
            //updating cross-page widget counters
            Component onOff = newComponent("Plugin_OnOff", "IrrigationPluginOnOff", "EVESwitch", "");
            onOff.parameterName = "IrrigationPluginOnOff";
            irrigationBase.subComponents.Add(onOff);




            comp = componentList;

            irrigationBase.start();

            //your XML goes here. Make sure to escape it properly. If this XML is invalid you will get errors,
            // Visit http://www.freeformatter.com/xml-escape.html to escape your XML
            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }

        /**
       * Called when plugin is first run or loaded. Startup/shutdown items can go here, but if possible put them in the Logger or Manager functions, 
       * which are only called on sfuccess. 
		
      */
        public override int Init()
        {
            UID = "Irrigation Plugin";
            name = "Irrigation Plugin";

            return 0;
        }

        /**
       * Called whenever the plugin can execute something. Called in a loop over and over, so don't do too much here
		
     */
        public override int Execute()
        {


            return 0;
        }

        /*
       * Called when the plugin shuts down or gets unloaded. 
      */

        public override int Term()
        {

            return 0;
        }

        /**
       *You need to override this and return an XML string that defines what this plugin will do.
       * This allows you to specify information that will show up in the plugin management window.
       * Use XML escape sequences for things, such as a quote which would be replaced with &quot;
      */
        public override string GetXmlDescription()
        {
            string xml = "<plugin title='Irrigation Plugin' v='0.0.1'>";
            xml += "</plugin>";
            return xml;

        }
    }
}
