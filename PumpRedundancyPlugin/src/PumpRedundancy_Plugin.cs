using System;
using ILogicPlugin;

namespace PumpRedundancy_Plugin
{
    public class PumpRedundancy_Plugin : PlugIn
    {
        public override Component newComponent(String componentClass, String componentUID = "", String componentName = "", String par = "")
        {
            Component newComponent = null;

            // Does the component have a UID?
            if (componentUID == null || componentUID == "")
                // If not, generate a new UID
                componentUID = Guid.NewGuid().ToString();

            // Standardise the component class request by making it uppercase
            componentClass = componentClass.ToUpper();

            // Generate the correct type of component
            switch (componentClass)
            {
                case "PUMPREDUNDANCY_BASE":
                    newComponent = new PumpRedundancy_Base();
                    break;
                    
                case "PLUGIN_ONOFF":
                    newComponent = new PluginOnOff();
                    break;
            }

            // Only initialise and apply full setup if a valid component class is found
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

        public override String Setup(out ComponentList comp)
        {
            UID = "PumpRedundancy Plugin";
            name = "PumpRedundancy Plugin";

            Component comp_base = newComponent("PumpRedundancy_Base", null, "PumpRedundancy_Base", "");
            componentList.Add(comp_base);

            //create a subcomponent for the on/off of the plugin
            Component comp_onoff = newComponent("Plugin_OnOff", "PumpRedundancyPluginOnOff", "EVESwitch", "");
            comp_onoff.parameterName = "PumpRedundancyPluginOnOff";
            comp_base.subComponents.Add(comp_onoff);

            comp = componentList;

            comp_base.start();

            // Return a XML string that represents how the component and the plugin relate to each other
            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }

        public override Int32 Init()
        {
            UID = "PumpRedundancy Plugin";
            name = "PumpRedundancy Plugin";

            // All initialisation completed correctly so return success
            return 0;
        }
        public override Int32 Execute()
        {
            return 0;
        }
        public override Int32 Term() { return 0; }
        public override string GetXmlDescription()
        {
            // Start the XML document
            string xml = "<plugin title='PumpRedundancy Plugin' v='0.0.1'>";

            // Close the XML document
            xml += @"</plugin>";

            return xml;
        }
    }
}
