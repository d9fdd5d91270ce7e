/*
 * A switch component whose value starts as false and is copied to its single output on each
 * update.
 */
using Logic.Components.EVE;


using ILogicPlugin;

namespace AdvancedLogic_Plugin
{
    class PluginOnOff : Component
    {

        public override int init(PlugIn p)
        {
            this.plugin = p;
            this.value = false;
            this.setComponentInitVar();
            this.name = "PluginOnOff";
            this.setOriginalUID();

	        this.addInput("0","0","","IN1","",null);


	        this.addOutput("0","0","","OUT1","",null);

            return 1;
        }


        public override string setOriginalUID()
        {
            string iid = this.plugin.name + "." + this.name;
            this.originalUID = iid;
            return iid;
        }

        public override void updateValue(object newValue)
        {
            // Forwards the raw value to output 0, then stores its string form, so value holds a
            // bool only until the first update.
            this.outputs[0].setValue(newValue);
            this.value = newValue.ToString();
        }
    }
}
