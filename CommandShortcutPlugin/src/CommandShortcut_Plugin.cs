/*
 * Registers the CommandShortcut plugin with the host. newComponent turns a class name into a
 * configured component. Setup uses it to build a base component with one on/off switch beneath it,
 * returns the component list through its out parameter and starts the base. Init, Execute and Term
 * do nothing beyond setting the identity strings and returning 0.
 */
using System;
using Logic.Components.EVE;
using ILogicPlugin;

namespace CommandShortcut_Plugin
{
    public class CommandShortcut_Plugin : PlugIn
    {
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component newcomponent = null;
            if (componentUID == null || componentUID == "")
                componentUID = System.Guid.NewGuid().ToString();
            // Matching ignores case because the name is upper-cased first, and the upper-cased
            // form is what ends up in cclass, so "CommandShortcut_Base" is stored as
            // "COMMANDSHORTCUT_BASE". Any other name leaves the result null.
            componentClass = componentClass.ToUpper();
            switch (componentClass)
            {
                case "COMMANDSHORTCUT_BASE":
                    newcomponent = new CommandShortcut_Base();
                    break;
                case "PLUGIN_ONOFF":
                    newcomponent = new PluginOnOff();
                    break;
            }

            if (newcomponent != null)
            {
                // init runs before parameters, name, uid and cclass are assigned, so it sees those
                // fields unset.
                newcomponent.init(this);
                newcomponent.parameters = par;
                newcomponent.plugin = this;
                newcomponent.name = componentName;
                newcomponent.uid = componentUID;
                newcomponent.cclass = componentClass;
            }
            return newcomponent;
        }

        public override string Setup(out ComponentList comp)
        {
            UID = "CommandShortcut Plugin";
            name = "CommandShortcut Plugin";

            // Passing null as the UID makes newComponent generate a GUID for the base, while the
            // switch below gets the fixed UID "CommandShortcutPluginOnOff".
            Component commandShortcut_Base = newComponent("CommandShortcut_Base", null, "CommandShortcut_Base", "");
            componentList.Add(commandShortcut_Base);

            Component CommandShortcutPluginOnOff = newComponent("Plugin_OnOff", "CommandShortcutPluginOnOff", "EVESwitch", "");
            CommandShortcutPluginOnOff.parameterName = "CommandShortcutPluginOnOff";
            commandShortcut_Base.subComponents.Add(CommandShortcutPluginOnOff);

            comp = componentList;
            commandShortcut_Base.start();
            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }


        public override int Init()
        {
            UID = "CommandShortcut Plugin";
            name = "CommandShortcut Plugin";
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
            string xml = "<plugin title='CommandShortcut Plugin' v='0.0.1'>";
            xml += "</plugin>";
            return xml;
        }

    }
}
