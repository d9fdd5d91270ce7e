using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using ILogicPlugin;
using eve;

namespace Logic.Components.EVE
{
    //the "EVE Base" component: owns the connection to the EVE bus and makes a component for each bus parameter
    public class EVEBase : ComponentBase
    {
        public eve.syvelinEdenTcpClientEve oEve;
        public int parameterID = -1;
        public bool sendToEditor;
        public event EventHandler EVEReady;

        //componenti dei parametri del bus, per id
        Dictionary<uint, EVEBase> parameterComponents = new Dictionary<uint, EVEBase>();

        //the Eden client, whose events come back to the EVE Base
        class EveClient : syvelinEdenTcpClientEve
        {
            public EVEBase eveBase;

            protected override void OnReady()
            {
                base.OnReady();
                eveBase.eveReady();
            }

            protected override void OnMonitorFrame(ref syvelinEdenFrame oFrame)
            {
                base.OnMonitorFrame(ref oFrame);
                eveBase.monitorFrame(oFrame);
            }
        }

        //connects to the bus named in Logic.exe.config
        public override int start()
        {
            oEve = new EveClient { eveBase = this };
            //the socket stays judged connected: is_connected() would otherwise compare it with the host's own addresses
            oEve.networkIsChangedCallBack = c => false;
            string host = ConfigurationManager.AppSettings["EveHost"];
            ushort port = Convert.ToUInt16(ConfigurationManager.AppSettings["EvePort"]);
            Console.WriteLine("EVE bus: connecting to " + host + ":" + port);
            return oEve.Start(host, port, ConfigurationManager.AppSettings["EveUser"], ConfigurationManager.AppSettings["EvePassword"]);
        }

        public virtual int parameterChanged(eve.syvelinEdenFrame frame)
        {
            return 0;
        }

        public void debug(string s, Component c)
        {
            if (oEve.IsReady())
            {
                Console.WriteLine("Debug: [" + c.getPlugin().name + "] - " + s);
                oEve.SendBroadcastMessage(" - [" + c.getPlugin().name + "] - " + s, eve.syvelinEPriorityLevel.syvelinPriorityLevel_1);
            }
            else
                Console.WriteLine("EVE is not ready for debugging: " + s);
        }

        //a logic component of this bus parameter (the editor keeps its uid; a saved logic names it in PARAMETER)
        //sends through this one's connection, and takes this one's value and output, now and at each change
        public override void addedComponentFromLogic(Component c)
        {
            EVEBase copy = c as EVEBase;
            if (copy == null || copy == this || copy.oEve != null || parameterID < 0 || (c.uid != uid && c.parameterComponent != this)) return;
            copy.oEve = oEve;
            copy.parameterID = parameterID;
            copy.parameterComponent = this;
            if (!isParameterOf.Contains(c)) isParameterOf.Add(c);
            Action take = () =>
            {
                copy.value = value;
                copy.content = content;
                copy.outputs[0].setValue(outputs[0].getValue());
            };
            take();
            outputs[0].Change += (s, e) => take();
        }

        void eveReady()
        {
            oEve.QueryParametersUID();
            if (EVEReady != null) EVEReady(this, EventArgs.Empty);
        }

        void monitorFrame(syvelinEdenFrame frame)
        {
            try
            {
                uint id = frame.GetParameterID();
                bool answer = frame.GetFrameScope() == (byte)syvelinEFrameScope.EFrame_Response;
                EVEBase comp;
                if (answer && id == 1010001u)
                {
                    foreach (uint p in frame.GetDataAsUInt32Array())
                        oEve.QueryParameterConfiguration(p);
                }
                else if (answer && id == 1010002u)
                    addParameter(frame.GetAsString());
                else if (parameterComponents.TryGetValue(id, out comp))
                {
                    if (answer)
                    {
                        if (comp.parameterChanged(frame) == 1 && comp.sendToEditor) comp.updateClient();
                    }
                    else
                        comp.busChangeValue(frame);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("EVE frame " + frame.DumpFrameToString(16) + ": " + e.Message);
            }
        }

        //configuration of a parameter: <parameter uid="12" type="ParameterSwitch" name="..."/>
        void addParameter(string configuration)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(configuration);
            uint id = Convert.ToUInt32(doc.DocumentElement.GetAttribute("uid"));
            string type = doc.DocumentElement.GetAttribute("type");
            if (parameterComponents.ContainsKey(id))
            {
                oEve.QueryParameterValue(id);
                return;
            }
            //ParameterSwitch -> EVESwitch ... ParameterVRScene -> EVEVRScene
            EVEBase comp = plugin.newComponent("EVE" + type.Replace("Parameter", ""), id.ToString()) as EVEBase;
            if (comp == null)
            {
                Console.WriteLine("EVE bus: no component for parameter " + id + " of type " + type);
                return;
            }
            comp.oEve = oEve;
            comp.parameterID = (int)id;
            comp.parameterName = doc.DocumentElement.GetAttribute("name");
            parameterComponents[id] = comp;
            PlugIn.globalComponentList.Add(comp);
            oEve.QueryParameterValue(id);
        }
    }
}
