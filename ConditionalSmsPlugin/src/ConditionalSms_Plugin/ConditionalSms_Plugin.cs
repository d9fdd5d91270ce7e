/*
 * Registers the ConditionalSms plugin with the host. newComponent upper-cases a class name, maps
 * it to a new ConditionalSms_Base or PluginOnOff, and fills in its parameters, owner, name, UID
 * and class. Setup builds the base component with one on/off switch as its sub-component, hands
 * back the component list and starts the base. Init only sets the identity strings, and Execute
 * and Term return 0.
 */
using System;

namespace ConditionalSms_Plugin
{
  public class ConditionalSms_Plugin : ILogicPlugin.PlugIn
  {
    public override ILogicPlugin.Component newComponent(string componentClass, string componentUID = "", string componentName = "", string par = "")
    {
      ILogicPlugin.Component component = null;

      // A null or empty UID is replaced by a fresh GUID, which is how the base created in Setup
      // with a null UID gets its identity.
      if (componentUID == null || componentUID == "" )
        componentUID = System.Guid.NewGuid().ToString();

      componentClass = componentClass.ToUpper();
      switch (componentClass)
      {
        case "CONDITIONALSMS_BASE" : component = new ConditionalSms_Base();       break;
        case "PLUGIN_ONOFF"          : component = new PluginOnOff(); break;
      }
      
      // Unrecognised class names leave component null and skip this block, so the method returns
      // null for them.
      if (component != null) 
      {
        component.init(this);
        component.parameters = par;
        component.plugin = this;
        component.name = componentName;
        component.uid = componentUID;
        component.cclass = componentClass;
      }
      return component;
    }

    public override string Setup(out ILogicPlugin.ComponentList comp)
    {
        UID = "ConditionalSms Plugin";
        name = "ConditionalSms Plugin";

        ILogicPlugin.Component conditionalSms_Base;
        conditionalSms_Base                  = newComponent ("ConditionalSms_Base", null, "ConditionalSms_Base");
        componentList.Add(conditionalSms_Base);

      ILogicPlugin.Component switchConditionalSmsPluginOnOff    = newComponent("Plugin_OnOff", "ConditionalSmsPluginOnOff", "EVESwitch");
      switchConditionalSmsPluginOnOff.parameterName = "ConditionalSmsPluginOnOff";
      conditionalSms_Base.subComponents.Add(switchConditionalSmsPluginOnOff);

      // If I return the values directly a serialize issue raised....
      comp = componentList;
      conditionalSms_Base.start();

      // Returns a fixed XML fragment; the concatenated pieces keep its CRLF line breaks and
      // indentation.
      return
                  "\r\n" +
                  "            <Plugin>\r\n" +
                  "              <FirstName status=\"required\">Jim</FirstName>\r\n" +
                  "              <LastName status=\"required\">Smith</LastName>\r\n" +
                  "            </Plugin>\r\n" +
                  "            ";
    }

    public override int Init() { UID = "ConditionalSms Plugin"; name = "ConditionalSms Plugin"; return 0; }
    public override int Execute() { return 0; }
    public override int Term() { return 0; }
    public override string GetXmlDescription()
    {
      string xml = "<plugin title='ConditionalSms Plugin' v='0.0.1'>";
      xml += "</plugin>";
      return xml;
    }
  }
}
