using System;



using ILogicPlugin;

using Logic.Components.EVE;




namespace AdvancedLogic_Plugin
{
    public class AdvancedLogic_Plugin : PlugIn
    {
        // return and instance of the specified component
        public override Component newComponent(string componentClass, string componentUID = "", string componentName ="", string par = "")
	    {
		    Component comp = null;

		    // if not specified, then create a new random UID
		    if((componentUID == null) || (componentUID == "")) componentUID = Guid.NewGuid().ToString();

		    componentClass = componentClass.ToUpper();
		    switch(componentClass)
		    {
			    case "ADVANCEDLOGIC_BASE": comp = new AdvancedLogic_Base(); break;
                case "PLUGIN_ONOFF": comp = new PluginOnOff(); break;
		    }

		    // initialize component properties
		    if(comp != null)
		    {
			    comp.init(this); // initialize the list of available inputs and output connectors

			    comp.parameters = par;
			    comp.plugin = this;
			    comp.name = componentName;
			    comp.uid = componentUID;
			    comp.cclass = componentClass;
		    }

		    return comp;

	    }

        // called to let the plugin create its own subcomponents,
        // returns the XML description that describes the plugin
        // to the IDE, like input and output ports
        public override string Setup(out ComponentList comp)
	    {
		    this.UID = "AdvancedLogic Plugin";
		    this.name = "AdvancedLogic Plugin";

            // create subcomponents
            Component mainComponent = newComponent("AdvancedLogic_Base", null, "AdvancedLogic_Base", "");
            this.componentList.Add(mainComponent);

            // base subcomponents
            Component onOff = newComponent("Plugin_OnOff", "AdvancedLogicPluginOnOff", "EVESwitch", "");
            onOff.parameterName = "AdvancedLogicPluginOnOff";
            mainComponent.subComponents.Add(onOff);

            comp = this.componentList;

            // default config save
            mainComponent.start();

		    // describe plugin ports in xml
		    return "\r\n            <Plugin>\r\n              <FirstName status=\"required\">Jim</FirstName>\r\n              <LastName status=\"required\">Smith</LastName>\r\n            </Plugin>\r\n            ";
	    }



        // called when the loopback interface exists
        public override int Init()
        {
            this.UID = "AdvancedLogic Plugin";
            this.name = "AdvancedLogic Plugin";

            return 0;
        }

        // called by clock periodically
        public override int Execute()
	    {
		    return 0;
	    }

        // called to terminate the Plugin
        public override int Term()
        {
            return 0;
        }

        // describe plugin ports in XML
        public override string GetXmlDescription()
        {
            string retXML = "<plugin title='AdvancedLogic Plugin' v='0.0.1'>";
            retXML += "</plugin>";
            return retXML;
        }

    }
}
