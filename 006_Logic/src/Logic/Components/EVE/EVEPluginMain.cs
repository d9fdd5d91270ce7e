using ILogicPlugin;
using Logic.Components.EVE;

namespace EVEPlugin
{
    //plugin interno del bus EVE: crea la "EVE Base" e i componenti dei parametri del bus
    public class EVEPlugin : PlugIn
    {
        public override Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
        {
            Component c = null;
            switch (componentClass)
            {
                case "EVESwitch": c = new EVESwitch(); break;
                case "EVEShutter": c = new EVEShutter(); break;
                case "EVETuner": c = new EVETuner(); break;
                case "EVEHDScene": c = new EVEHDScene(); break;
                case "EVEAlert": c = new EVEAlert(); break;
                case "EVEInfo": c = new EVEInfo(); break;
                case "EVEByte": c = new EVEByte(); break;
                case "EVEColor": c = new EVEColor(); break;
                case "EVESlider": c = new EVESlider(); break;
                case "EVEThermo": c = new EVEThermo(); break;
                case "EVEThermoChronoWeek": c = new EVEThermoChronoWeek(); break;
                case "EVEVRScene": c = new EVEVRScene(); break;
            }
            if (c == null) return null;

            c.cclass = componentClass;
            c.parameters = par == "" ? null : par;
            c.init(this);
            if (componentUID != null && componentUID != "") c.uid = componentUID;
            if (componentName != null && componentName != "") c.name = componentName;
            return c;
        }

        public override string Setup(out ComponentList comp)
        {
            EVEBase eveBase = new EVEBase { originalUID = "EVE Base", name = "EVE Base", uid = "EVE Base", plugin = this };
            componentList.Add(eveBase);
            //i componenti dei parametri arrivano quando il bus e' pronto
            eveBase.start();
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
