using ILogicPlugin;

namespace Ifttt_Plugin {
	class PluginOnOff : Component {


		public override int init(PlugIn p) {
			// This method creates the new Component
			// It take as parameter the plug-in object
			plugin = p;

			// here we initalize the data vaue to a boolean with value false (off)
			this.value = false;

			setComponentInitVar();

			//This is the normal name of our EVESwitch
			this.name = "PluginOnOff";

			// Here we Set a unique UID id for this component
			// Very important otherwise it won't work.
			this.setOriginalUID();

			// Here we build the input buffers for this component.
			// We will always use "0" for the first two parameters.
			// The third field contains the "view.type" information wich makes it possible 
			// for the GUI to re-arrage the inputs depending on the visual type in the GUI.
			// the forth field is the name, in this case "INPUT1", you could rename this to e.g "ONOFF"
			// The fifth field is the description of the buffer
			// the 6th field is not used.
			this.addInput("0", "0", "", "IN1", "", null);


			// these are the output buffers, only one in this case representing the value 
			// of the component. 
			this.addOutput("0", "0", "", "OUT1", "", null);

			return 1;
		}

		public override string setOriginalUID() {
			string uid = plugin.name + "." + name;
			originalUID = uid;
			return uid;
		}

		public override void updateValue(object newValue) {
			this.outputs[0].setValue(newValue);
			value = newValue.ToString();
		}


	}
}
