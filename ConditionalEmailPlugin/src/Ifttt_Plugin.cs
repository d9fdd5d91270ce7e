/*
 * Plugin entry point that builds components by class name and, in Setup, creates the
 * conditional-email component with the on/off switch under it. Setup also calls the base
 * component's start so its configuration is loaded.
 */
using System;
using ILogicPlugin;

namespace ConditionalEmail_Plugin
{
    public class Ifttt_Plugin : PlugIn
    {
        /// <summary>
        /// The class name is matched without regard to case, and an unknown class returns null.
        /// </summary>
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component NewComponent = null;

            // Se componentUID == "" allora genero io un UniqueID altrimenti Logic me lo attribuisce
            if (componentUID == null || componentUID == "")
                componentUID = System.Guid.NewGuid().ToString();

            componentClass = componentClass.ToUpper();

            switch (componentClass)
            {
                case "CONDITIONALEMAIL_BASE":
                    NewComponent = new ConditionalEmail_Base();
                    break;

                case "PLUGIN_ONOFF":
                    NewComponent = new PluginOnOff();
                    break;
            }

            if (NewComponent != null)
            {
                // init runs before the fields are set, so values it sets are then overwritten. For
                // PluginOnOff, the name "PluginOnOff" is replaced by componentName, e.g.
                // "EVESwitch".
                NewComponent.init(this);

                NewComponent.parameters = par;
                NewComponent.plugin = this;
                NewComponent.name = componentName;
                NewComponent.uid = componentUID;
                NewComponent.cclass = componentClass;
            }

            return NewComponent;
        }

        public override string Setup(out ComponentList comp)
        {
            UID = "ConditionalEmail Plugin";

            name = "ConditionalEmail Plugin";

            // A null uid makes newComponent generate a GUID for the base component.
            Component ConditionalEmail_Base_Component = newComponent("ConditionalEmail_Base", null, "ConditionalEmail_Base", "");
            componentList.Add(ConditionalEmail_Base_Component);

            //ON OFF
            Component pluginOnOff_Component = newComponent("Plugin_OnOff", "ConditionalEmailPluginOnOff", "EVESwitch", "");
            // The switch gets the fixed uid ConditionalEmailPluginOnOff, which the base component
            // compares against and looks up in the global component list.
            pluginOnOff_Component.parameterName = "ConditionalEmailPluginOnOff";
            ConditionalEmail_Base_Component.subComponents.Add(pluginOnOff_Component);

            comp = componentList;

            // start runs here so the config folder and configuration exist before any update
            // arrives.
            ConditionalEmail_Base_Component.start();

            return @"
            <Plugin>
              <FirstName status=""required"">Jim</FirstName>
              <LastName status=""required"">Smith</LastName>
            </Plugin>
            ";
        }



        public override int Init()
        {
            UID = "ConditionalEmail Plugin";

            name = "ConditionalEmail Plugin";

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

        /// <summary>
        /// Returns a fixed descriptor with the title and version attributes.
        /// </summary>
        public override string GetXmlDescription()
        {
            string Content = "<plugin title='ConditionalEmail Plugin' v='0.0.1'>";

            Content += "</plugin>";

            return Content;
        }




    }
}
