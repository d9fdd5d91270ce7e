/*
 * Logical AND component: each change on either bool input recomputes the AND and writes it to
 * OUT1.
 */
using System;

namespace Logic.Components
{
    class Logic
    {    
        /// <summary>
        /// Operazione di AND logico
        /// </summary>
        public class AND : ILogicPlugin.Component
        {
            public override string execute(String info = null)
            {
                // The casts need bool values. Connectors typed "bool" start as false.
                bool in1 = (bool)inputs[0].getValue();
                bool in2 = (bool)inputs[1].getValue();
                value = (in1 && in2);
                // OUT1 notifies its connected inputs only when the result differs from its current
                // value.
                outputs[0].setValue(value);
                Console.WriteLine(in1 + " AND " + in2 + " = " + value);
                return "";
            }

            public override int init(ILogicPlugin.PlugIn p)
            {
                // The connectors are created before base.init, which then stores the plugin.
                addInput("0", "0", "bool", "", "IN1");
                addInput("0", "0", "bool", "", "IN2");
                addOutput("0", "0", "bool", "", "OUT1");
                return base.init(p);
            }

            public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
            {
                ILogicPlugin.Connector cn = (ILogicPlugin.Connector)sender;
                ILogicPlugin.Component cmp = cn.component;
                Console.WriteLine("COMPONENT inChanged: " + cmp.uid + " " + cn.name);
                
                // Recomputes on every notification, including one that came while the input's
                // value stayed the same.
                execute();
            }
            public override int start()
            {
                Console.WriteLine("AND Start");
                return 0;
            }
            public override int stop()
            {
                return 0;
            }
        }
    }
}
