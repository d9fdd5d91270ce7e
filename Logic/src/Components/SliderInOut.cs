/*
 * SliderInOut moves a number both ways: execute copies IN1 to OUT1 whenever inChanged fires, and
 * updateValue sets the value from outside, converted to an int, before writing OUT1.
 */
using ILogicPlugin;
using System;
using System.Linq;

namespace Logic.Components
{
    /*
   ///////////////////////////////////////////////////
   //////Functional parameter slider - Read and write/
   /////////////////////////////////////////////////
   */

    public class SliderInOut : ILogicPlugin.Component
    {
        public override string execute(string info = null)
        {

            // Stored as received, so a float from IN1 stays a float, unlike updateValue, which
            // always stores an int.
            value = inputs[0].getValue();
            outputs[0].setValue(value);
            Console.WriteLine("SliderInOut changed" + value.ToString());
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            this.originalUID = "Slider_InOut";
            this.name = "SLIDERINOUT";
            this.company = "RENDAVO";
            this.version = "1.0";
            this.data = "05/11/2012";

            this.addInput("0", "0", "float", "", "IN1", null);

            this.addOutput("0", "0", "float", "", "OUT1", null);


            return base.init(p);
        }

        public override void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            ILogicPlugin.Connector from = (ILogicPlugin.Connector)sender;
            ILogicPlugin.Component comp = from.component;
            Console.WriteLine("COMPONENT SliderInOut inChanged: " + comp.uid + " " + from.name);
            execute();
        }

        public override int start()
        {
            Console.WriteLine("SliderInOut Start");
            return 0;
        }

        /// <summary>
        /// msDelay and comp are ignored, and the value applies at once.
        /// </summary>
        public override void updateValue(object newValue, Component comp, long msDelay = 0)
        {
            // Numbers are rounded to even, so 2.5 becomes 2 and 3.5 becomes 4. Text must be an
            // integer such as "7"; anything else throws before OUT1 changes.
            value = Convert.ToInt32(newValue);
            outputs[0].setValue(value);

        }

        public override int stop()
        {

            return 0;
        }

    }
}
