using ILogicPlugin;
using Logic.Components.EVE;

namespace EVEPlugin
{
    //plugin interno del bus EVE: crea la "EVE Base" e i componenti dei parametri del bus
    public class EVEPlugin : PlugIn
    {
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            return null;
        }

        public override string Setup(out ComponentList comp)
        {
            comp = componentList;
            return "0";
        }

        public override int Init()
        {
            UID = "EVE Plugin";
            name = "EVE Plugin";
            return 0;
        }
    }
}
