using System;
using System.Linq;
using ILogicPlugin;

namespace PreventiveMaintenance_Plugin
{
    /// <summary>
    /// Enable switch of the plugin. Setup creates it with uid PreventiveMaintenancePluginOnOff,
    /// which the base component looks up.
    /// </summary>
    class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            plugin = p;
            value = false;
            setComponentInitVar();

            name = "PluginOnOff";
            setOriginalUID();

            addInput("0", "0", "", "IN1");

            addOutput("0", "0", "", "OUT1");

            return 1;
        }
        public override string setOriginalUID()
        {
            string s = plugin.name + "." + name;

            originalUID = s;
            return s;
        }

        public override void updateValue(object newValue)
        {
            // The output gets the raw value while value keeps its string form, which readers
            // compare with "true"/"false".
            outputs[0].setValue(newValue);
            value = newValue.ToString();
        }
    }

    //------------------------ Call Before Constructor ---------------------------
    //When the PlugIn is created, it is created, filled, but not initialised.
    //Interface construtor should only fill the plugin with core plugin properties and utilities
    //               - set name|id|revision|description|help|input and output number{
    //               - set input and output components
    //               - set utilities
    //All the specific plugin initialisation should be done in Init Functions  
    //  ---------------------------- Constructor ---------------------------- 
    // #1 PlugIn Constructor
    public class PreventiveMaintenance_Plugin : PlugIn
    {
        //--------------------------  Virtual functions from PlugIn ------------------------*
        //----- MAIN VIRTUAL FUNCTION - used to create a new component inside the plugin
        // classname - name of the class of the new component (declared in the factory)
        // componentUID - unique identification of each componet (static unique)  
        // componentName - name of the new component
        // par - the list of parameter used to init the component properties
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component c = null;

            // A missing uid gets a new GUID, so the base component's uid differs on every run.
            if (componentUID == null || componentUID == "")
            {
                componentUID = Guid.NewGuid().ToString();
            }

            // Class names match case-insensitively; unknown names return null.
            componentClass = componentClass.ToUpper();
            switch (componentClass)
            {
                case "PREVENTIVEMAINTENANCE_BASE": c = new PreventiveMaintenance_Base(); break;
                case "PLUGIN_ONOFF": c = new PluginOnOff(); break;
            }

            if (c != null)
            {
                // init runs first, so the name, uid and class set below replace anything init
                // assigned, such as PluginOnOff's "PluginOnOff".
                c.init(this);
                c.parameters = par;
                c.plugin = this;
                c.name = componentName;
                c.uid = componentUID;
                c.cclass = componentClass;
            }

            return c;
        }

        // Init Base Pugin Parameters
        public override string Setup(out ComponentList comp)
        {
            UID = "PreventiveMaintenance Plugin";
            name = "PreventiveMaintenance Plugin";

            Component c = newComponent("PreventiveMaintenance_Base", null, "PreventiveMaintenance_Base", "");
            componentList.Add(c);

            Component compOnOff = newComponent("Plugin_OnOff", "PreventiveMaintenancePluginOnOff", "EVESwitch", "");
            compOnOff.parameterName = "PreventiveMaintenancePluginOnOff";
            c.subComponents.Add(compOnOff);

            comp = componentList;

            // Loads the configuration now; the database opens later, when the server connects.
            c.start();
            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }

        // Init Specific Plugin setting
        public override int Init()
        {
            UID = "PreventiveMaintenance Plugin";
            name = "PreventiveMaintenance Plugin";

            return (0);
        }

        // Plugin work
        public override int Execute()
        { return 0; }

        // Plugin close
        public override int Term()
        { return 0; }

        // Plugin XML description
        public override string GetXmlDescription()
        {
            string x = "<plugin title='PreventiveMaintenance Plugin' v='0.0.1'>";
            x += "</plugin>";
            return x;
        }

    }
}
