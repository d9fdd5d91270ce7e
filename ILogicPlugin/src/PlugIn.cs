/*
 * Base class for plugins. newComponent builds a component from a class name, returning null by
 * default, and Setup hands back the plugin's list. globalComponentList is one static list that all
 * plugins share.
 */
namespace ILogicPlugin
{
    public abstract class PlugIn : ILogicPlugin
    {
        public string UID = "", name = "", path = "";
        public ComponentList componentList = new ComponentList();
        //tutti i componenti del programma
        public static ComponentList globalComponentList = new ComponentList();

        public virtual Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            return null;
        }

        public virtual int Init() { return 0; }
        public abstract string Setup(out ComponentList comp);
        public virtual int Execute() { return 0; }
        public virtual int Term() { return 0; }
        public virtual string GetXmlDescription() { return ""; }
    }
}
