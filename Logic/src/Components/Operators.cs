/*
 * Comparator reads two float inputs, compares them with the operator held in its parameters text
 * and puts the bool result on OUT1. inChanged re-runs execute when any input fires, and OUT1 is
 * written only when the result differs from the stored value.
 */
using ILogicPlugin;
using System;
using System.Linq;

namespace Logic.Components
{
    internal class Operators
    {
        public class Comparator : ILogicPlugin.Component
        {
            public override string execute(string info = null)
            {
                bool val = false;
                // Convert.ToSingle turns a null input into 0 and parses text with the current
                // culture.
                float v1 = Convert.ToSingle(inputs[0].getValue());
                float v2 = Convert.ToSingle(inputs[1].getValue());

                // Only >, <, <= and >= are recognised, and any other text leaves val false, so
                // "==" with 3 and 3 yields false.
                if (this.parameters == ">") { if (v1 > v2) val = true; }
                if (this.parameters == "<") { if (v1 < v2) val = true; }
                if (this.parameters == "<=") { if (v1 <= v2) val = true; }
                if (this.parameters == ">=") { if (v1 >= v2) val = true; }

                // The unboxing cast needs value to hold a bool. For example, with value true, IN1
                // at 5, IN2 at 2 and ">", nothing is written.
                if ((bool)value != val)
                {
                    value = val;
                    this.outputs[0].setValue(val);
                }


                return "";
            }

            public override int init(ILogicPlugin.PlugIn p)
            {

                this.addInput("0", "0", "float", "", "IN1", null);
                this.addInput("0", "0", "float", "", "IN2", null);
                this.addOutput("0", "0", "bool", "", "OUT1", null);


                return base.init(p);
            }



            public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
            {
                ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
                ILogicPlugin.Component comp = from.component;
                Console.WriteLine("COMPONENT inChanged: " + comp.uid + " " + from.name);

                execute();
            }

            public override int start()
            {
                Console.WriteLine("Operator Start");
                return 0;
            }

            public override int stop()
            {
                return 0;
            }
        }
    }
}
