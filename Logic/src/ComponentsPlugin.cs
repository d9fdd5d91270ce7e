/*
 * Built-in plugin that turns a component class key into a new component and gives the host one
 * default instance of every listed class at setup. newComponent matches the requested key against
 * the classes table and builds the matching type. It fills the identity fields, runs the
 * component's init with this plugin, and only then applies a caller-supplied uid and name. Init
 * names the plugin, and Setup fills the inherited componentList and returns it through the out
 * parameter.
 */
using System.Linq;
using ILogicPlugin;
using Logic.Components;

namespace Logic
{
    //plugin interno con i componenti di base della logica
    public class ComponentsPlugin : PlugIn
    {
        /// <summary>
        /// Canonical spelling of every key that newComponent accepts. Each entry has a matching
        /// case below, and Setup builds one of each, so a key added here without a case would put
        /// null into the list.
        /// </summary>
        static readonly string[] classes = { "AND", "Comparator", "Counter", "Fixed", "Lamp", "Switch", "Slider_OUT_Only", "Slider_InOut", "Thermometer", "MessageLog", "MessageLab", "MultiTimer", "SunriseSunset", "Dummy" };

        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            //l'editor manda le chiavi in maiuscolo
            componentClass = classes.FirstOrDefault(k => k.ToUpper() == (componentClass ?? "").ToUpper());
            // An unknown or null key became null in the lookup above, so no case matches and null
            // is returned. A match such as "and" becomes "AND".
            Component c = null;
            switch (componentClass)
            {
                case "AND": c = new Components.Logic.AND(); break;
                case "Comparator": c = new Operators.Comparator(); break;
                case "Counter": c = new Counter(); break;
                case "Fixed": c = new Values.Fixed(); break;
                case "Lamp": c = new Lamp(); break;
                case "Switch": c = new Switch(); break;
                case "Slider_OUT_Only": c = new Slider(); break;
                case "Slider_InOut": c = new SliderInOut(); break;
                case "Thermometer": c = new Thermometer(); break;
                case "MessageLog": c = new MessageLog(); break;
                case "MessageLab": c = new MessageLab(); break;
                case "MultiTimer": c = new MultiTimer(); break;
                case "SunriseSunset": c = new SunriseSunset(); break;
                case "Dummy": c = new Utils.Dummy(); break;
            }
            if (c == null) return null;

            c.originalUID = componentClass;
            c.name = componentClass;
            // An empty parameter string is stored as null.
            c.parameters = par == "" ? null : par;
            c.cclass = componentClass;
            // init runs before the uid and name overrides below, so at that point the name is
            // still the class key.
            c.init(this);
            if (componentUID != null && componentUID != "") c.uid = componentUID;
            if (componentName != null && componentName != "") c.name = componentName;
            return c;
        }

        public override string Setup(out ComponentList comp)
        {
            foreach (string cl in classes)
                componentList.Add(newComponent(cl));
            comp = componentList;
            return "0";
        }

        public override int Init()
        {
            UID = "Logic Components";
            name = "Logic Components";
            return 0;
        }
    }
}
