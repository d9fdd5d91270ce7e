/*
 * Defines a parameter component that does nothing on execute or start, and an alert component that
 * keeps one value in step between its logic connectors, the editor text and an EVE device link.
 * The alert value changes through execute, updateValue, parameterChanged and the two bus
 * callbacks. All of these except busChangeValue write it to output 0. init must run first, because
 * the other methods index the connectors it creates.
 */
using System;
using System.Linq;
using System.Xml;

using System.ComponentModel;

using ILogicPlugin;
using eve;


namespace Logic.Components.EVE
{
  public class EVEParameter : EVEBase
  {
    public EVEParameter()
    {
      this.sendToEditor = true;
    }
    
    /// <summary>
    /// Does nothing and returns an empty string, so the component has no logic-side effect unless a
    /// subclass overrides it.
    /// </summary>
    public override string execute(string info = null)
    {
		return "";
	}
	
	public override Int32 start()
	{
		 return 0;
	}
  }
  
  internal class EVEAlert : EVEParameter
  {
    public override string execute(string info = null)
    {
		// Stores input 0 as text, while the other paths store a byte; content is not refreshed
		// here.
		value = this.inputs[0].getValue().ToString();
        outputs[0].setValue(value);
      
			return "";
		}
    
    public EVEAlert()
    {
		
        this.sendToEditor = true;
    }
	
    
    public override Int32 init(ILogicPlugin.PlugIn p)
    {
      this.plugin = p;
      
      // Connector order sets the indexes the rest of the class relies on: IN1 is inputs[0] and
      // OUT1 is outputs[0].
      this.value = 0;
      this.setComponentInitVar();
      this.name = "EVEAlert";
      this.setOriginalUID();
      this.addInput("0", "0", "bool", "IN1", "", null); //notReset
      this.addOutput("0", "0", "string", "OUT1", "", null); //notReset
      this.addOutput("0", "0", "int", "OUT2", "", null); //notReset
      return 1;
    }
    
    
    public override void inChanged(System.Object sender, ILogicPlugin.PropertyChangeEventArgs ca)
    {
      ILogicPlugin.Connector con = (ILogicPlugin.Connector)sender;
      ILogicPlugin.Component comp = con.component;
      Console.WriteLine("COMPONENT inChanged: " +comp.uid + " " + con.name);
      // The frame carries the component's current value, not the changed input's value; sender is
      // used only for the log line.
      eve.syvelinEdenFrame frame = new eve.syvelinEdenFrame();
      frame.SetParameterID((uint)parameterID);
      frame.SetFrameScope((byte)syvelinEFrameScope.EFrame_Set);
      frame.SetAsString(value.ToString());

      oEve.SendParameterValue(frame);
      outputs[0].setValue(value);
    }

    public override void updateValue(object newValue)
    {
      value = newValue;

      // Convert.ToByte throws for values outside 0–255, such as 300, before the output or content
      // changes.
      oEve.SendParameterValue((uint)parameterID, Convert.ToByte(this.value));
      outputs[0].setValue(value); //notreset
      content = string.Format("{0}", value);
    }

   
    public override Int32 parameterChanged(eve.syvelinEdenFrame frame)
    {
        byte byteValue;
        // The cast keeps only the low byte, so a character code of 0x1FF becomes 0xFF.
        byteValue = (Byte)frame.GetAsChar();
        value = byteValue;
        content = string.Format("{0}", value);
        outputs[0].setValue(value); //notreset
        return 1;
    }

    public override void specific(XmlDocument xmlLogic, XmlNode comp)
    {
      XmlAttribute attribute = xmlLogic.CreateAttribute("type");
      attribute.Value = "Info";
      comp.Attributes.Append(attribute);

      attribute = xmlLogic.CreateAttribute("value");
      attribute.Value = String.Format("{0}", 
        value);
      comp.Attributes.Append(attribute);
    }

    public override void busChangeValue(System.Object newVal) //from interface
    {
      eve.syvelinEdenFrame frame = (eve.syvelinEdenFrame)newVal;
      value = (byte)frame.GetAsChar();
      // The value goes to MessageManager with this component as source; outputs and content are
      // left unchanged here.
      ILogicPlugin.Objects.Messages.MessageManager.add(null, this, value);
    }
    
    public override void busChangeEvent(System.Object newValue)
    {
      byte nVal = System.Convert.ToByte(newValue);
      value = nVal;
      content = value.ToString();

      outputs[0].setValue(value); // notresetReady            
    }
  }
  
}
