/*
 * Holds a placeholder component whose execute returns an empty string and whose start and stop
 * return 0; it can pass its inputs and outputs to another component.
 */
using System;
using System.Xml.Serialization;
using ILogicPlugin;

namespace Logic.Components
{
    class Utils
    {
        public Utils()
        {
	}
        public class Dummy : Component
        {
	    public override string execute(string info = null)
	    {
		if(!subComponents.Empty())
		{
		}
		return "";
	    }
	    

	  /// <summary>
	  /// Assigns this component's inputs and outputs to c, then keeps c as a subcomponent.
	  /// </summary>
	  public void replace(Component c)
	    {
	      c.inputs = this.inputs;
	      c.outputs = this.outputs;
	      subComponents.Add(c);
	      return;
	    }
	    public override int init(PlugIn p)
	    {
		return base.init(p);
	    }
	    public override int start()
	    {
		System.Console.WriteLine("Dummy Start");
		return 0;
	    }
	    public override int stop()
	    {
		return 0;
	    }
	    public override void inChanged(Object sender, PropertyChangeEventArgs ca)
	    {
		if(!subComponents.Empty())
		{
		}
	    }
	}

    }
}
