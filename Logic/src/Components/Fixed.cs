/*
 * Fixed is a constant source: its parameters text is parsed as a double and published on its one
 * output, in init and again in start.
 */
using ILogicPlugin;
using System;

namespace Logic.Components
{
    internal class Values
    {
        public class Fixed : ILogicPlugin.Component
        {

            public override int init(ILogicPlugin.PlugIn p)
            {
                this.value = Convert.ToDouble(this.parameters);

                this.addOutput("0", "0", "float", "", "OUT1", null);
                outputs[0].setValue(value);
                return base.init(p);
            }



            public override int start()
            {
                //la costante configurata dall'editor (o da una logica caricata) arriva in parameters dopo init
                outputs[0].setValue(value = Convert.ToDouble(this.parameters));
                Console.WriteLine("Fixed value started with value: " + value);
                return 0;
            }

            public override int stop()
            {

                return 0;
            }
        }
    }

}
