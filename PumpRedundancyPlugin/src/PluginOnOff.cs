using System;
using ILogicPlugin;

namespace PumpRedundancy_Plugin
{
    class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            plugin = p;
            // Set the initial value
            value = false;

            setComponentInitVar();
            name = "PluginOnOff";
            setOriginalUID();

            // Add [count] digital inputs
            addInput("0", "0" , "", "IN1", "", null);
            // Add [count] digital outputs
            addOutput("0", "0", "", "OUT1", "", null);

            return 1;
        }

        public override string setOriginalUID()
        {
            string res = plugin.name + "." + name;
            originalUID = res;

            return res;
        }

        public override void updateValue(Object newValue)
        {
            // Set the output value
            outputs[0].setValue(newValue);
            // Store latest value
            value = newValue.ToString();
        }
    }
}
