/*
 * Component with one input and one output; updateValue copies the new value to the output and
 * keeps it as text. Its originalUID is the plugin name and "PluginOnOff" joined by a dot.
 */
using System;
    
using ILogicPlugin;

namespace ConditionalSms_Plugin
{
    class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            plugin = p;

            value = false;
            setComponentInitVar();

            //Component name (simple string)
            //=============================
            name = "PluginOnOff";            
            // Must follow the assignments of plugin and name, because the UID is built from both.
            setOriginalUID();

            //Input (name + default value):
            addInput("0","0", "", "IN1", "", null);

            //Output (name + default value):
            addOutput("0", "0", "", "OUT1", "", null);
            return 1;
        }

        public override string setOriginalUID()
        {
            String uid = plugin.name + "." + name;
            originalUID = uid;

            return uid;
        }

        public override void updateValue(object newValue)
        {
            //Output
            outputs[0].setValue(newValue);

            value = newValue.ToString();
        }
    } 
}
