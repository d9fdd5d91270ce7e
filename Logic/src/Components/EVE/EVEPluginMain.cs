/*
 * Provides the EVE components. Setup creates the "EVE Base" component and starts its bus
 * connection. newComponent maps a class name, or an original uid, to an EVE component type and
 * initialises it.
 */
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
            //la classe, o l'original uid (".EVE Plugin.EVESwitch") che l'editor rimanda in maiuscolo
            switch (componentClass.Substring(componentClass.LastIndexOf('.') + 1).ToUpper())
            {
                case "EVESWITCH": c = new EVESwitch(); break;
                case "EVESHUTTER": c = new EVEShutter(); break;
                case "EVETUNER": c = new EVETuner(); break;
                case "EVEHDSCENE": c = new EVEHDScene(); break;
                case "EVEALERT": c = new EVEAlert(); break;
                case "EVEINFO": c = new EVEInfo(); break;
                case "EVEBYTE": c = new EVEByte(); break;
                case "EVECOLOR": c = new EVEColor(); break;
                case "EVESLIDER": c = new EVESlider(); break;
                case "EVETHERMO": c = new EVEThermo(); break;
                case "EVETHERMOCHRONOWEEK":
                // Both spellings build the same class.
                case "EVETHERMOCRONOWEEK": c = new EVEThermoChronoWeek(); break;
                case "EVEVRSCENE": c = new EVEVRScene(); break;
            }
            // An unknown class gives null. EVEBase.addParameter prints a message for that case.
            if (c == null) return null;

            c.cclass = componentClass;
            // An empty par is stored as null, so AddToXML writes containedInfo only from
            // lastInfoReceived.
            c.parameters = par == "" ? null : par;
            // Runs before the uid and name overrides, so setOriginalUID inside init uses the
            // class's own name. The given uid then replaces the GUID.
            c.init(this);
            if (componentUID != null && componentUID != "") c.uid = componentUID;
            if (componentName != null && componentName != "") c.name = componentName;
            return c;
        }

        public override string Setup(out ComponentList comp)
        {
            // The uid, name and originalUID are all the fixed text "EVE Base".
            EVEBase eveBase = new EVEBase { originalUID = "EVE Base", name = "EVE Base", uid = "EVE Base", plugin = this };
            componentList.Add(eveBase);
            //i componenti dei parametri arrivano quando il bus e' pronto
            eveBase.start();
            // At this point the list holds only the base. Parameter components are added to
            // globalComponentList later, by EVEBase.
            comp = componentList;
            return "0";
        }

        public override int Init()
        {
            // This name prefixes each component's originalUID.
            UID = "EVE Plugin";
            name = "EVE Plugin";
            return 0;
        }
    }
}
