using Logic.Components.EVE;
using ILogicPlugin;

namespace ConditionalEmail_Plugin
{
    class PluginOnOff : Component
    {
        public override int init(PlugIn p)
        {
            plugin = p;

            value = false;

            // Nome utilizzato dal programma
            setComponentInitVar();

            name = "PluginOnOff";

            setOriginalUID();

            //EVE SPECIFIC FIELDS
            // Casella di Input Digitale

            addInput("0", "0", "", "IN1", "", null);

            addOutput("0", "0", "", "OUT1", "", null);


            return 1;
        }

        // Nuovo UID basato su plugin+nome componente, mi serve solo per la visualizzazione del messaggio UID
        // Ogni plugin ha UID diversi anche se è lo stesso componente
        public override string setOriginalUID()
        {
            string s = plugin.name + "." + name;

            originalUID = s;

            return s;
        }

        public override void updateValue(object newValue)
        {
            // Impongo un valore al mio componente

            outputs[0].setValue(newValue);

            value = newValue.ToString();
        }
    }
}
