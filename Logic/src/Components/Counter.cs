/*
 * Counts events on a bool input into an int output: init opens a log file and registers both
 * ports, and inChanged runs execute, which increments the output.
 */
using System;

using System.Timers;

namespace Logic.Components
{
    class Counter : ILogicPlugin.Component
    {
        /// <summary>
        /// Input value stored at the previous change event; it starts false, so the first change
        /// always counts.
        /// </summary>
        bool oldIn = false;

        public override string execute(string info = null)
        {
            // The printed and logged value is the count before the increment, e.g. 3 is written
            // while the output becomes 4.
            int value = (int)outputs[0].getValue();
            outputs[0].setValue(value + 1);
            Console.WriteLine(value);
            logOnFile(value.ToString());
            return "";
        }

        public override int init(ILogicPlugin.PlugIn p)
        {
            startLog("log.txt");
            addInput("0", "0", "bool", "", "IN1");
            addOutput("0", "0", "int", "", "OUT1");
            return base.init(p);
        }
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            execute();
        }
        override public void inChanged(object sender, ILogicPlugin.PropertyChangeEventArgs ca)
        {
            // The stored value is tested before it is updated, so a false-to-true change
            // increments but a true-to-false change does not.
            if (!oldIn) execute();
            oldIn = (bool)inputs[0].getValue();
        }
        override public int start()
        {
            Console.WriteLine("Counter Start");
            return 0;
        }
        override public int stop()
        {
            return 0;
        }
    }
}
