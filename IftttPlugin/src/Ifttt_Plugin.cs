using ILogicPlugin;

namespace Ifttt_Plugin {

	public class Ifttt_Plugin: PlugIn{

		public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "") {
			Component c = null;

			if (componentUID == null || componentUID == "")
				componentUID = System.Guid.NewGuid().ToString();

			componentClass = componentClass.ToUpper();

			switch (componentClass) {
				case "IFTTT_BASE": c = new Ifttt_Base(); break;
				case "PLUGIN_ONOFF": c = new PluginOnOff(); break;
			}

			if (c != null) {
				c.init(this);
				c.parameters = par;
				c.plugin = this;
				c.name = componentName;
				c.uid = componentUID;
				c.cclass = componentClass;
			}

			return c;
		}

		public override string Setup(out ComponentList comp) {

			UID = "Ifttt Plugin";
			name = "Ifttt Plugin";

			//main component
			Component c_base = newComponent("Ifttt_Base",null, "Ifttt_Base");
			componentList.Add(c_base);

			Component c_onoff = newComponent("Plugin_OnOff", "SimpleLogicPluginOnOff", "EVESwitch", "");
			c_onoff.parameterName = "SimpleLogicPluginOnOff";
			c_base.subComponents.Add(c_onoff);


			comp = componentList;
			c_base.start();

			return
			@"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
		}


		public override int Init() {
			// Use this method to initialize the Plug-In
			UID = "Ifttt Plugin";
			name = "Ifttt Plugin";
			return 0;
		}

		public override int Execute() {
			// Use this method for the execution of the Plug-In
			return 0;
		}

		public override int Term() {
			// Use this method to terminate the plugin
			return 0;
		}

		public override string GetXmlDescription() {
			// Optionally use this method to export an XML describing the capabilities of the plug-in
			string xml = "<plugin title='Ifttt Plugin' v='0.0.1'>";

			xml += "</plugin>";

			return xml;

		}

	}

}
